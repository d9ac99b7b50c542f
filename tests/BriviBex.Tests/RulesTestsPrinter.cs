/*
 * Checks Printer's rules without any network. It covers which subclass CreateNewPrinter picks for
 * a model and UIB pair, that a database row is taken as stored, that the PrinterStatus setter
 * marks a printer updated only on a real change, and the answers given before any printer is
 * asked. FromRow builds each row-based printer with the same fixed fields, so assertions compare
 * against those literals, such as the timestamp 100. The row overload keeps IsUpdated false and
 * the given credentials, while the new-printer overload sets IsUpdated and fresh encrypted
 * defaults.
 */
using System;
using Mivolix.Encryption;
using Mivolix.REST;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // Rules of Printer without network: the class choice, the stored row, the status setter, and
    // the commands answered before any printer is asked.
    public class RulesTestsPrinter
    {
        // A database row in Database.LoadDatabase's order.
        private static Printer FromRow(string status, string model = "TM-T88VI", string uib = "")
        {
            // Arguments follow the row's column order: serial, status hex, model, UIB, ID,
            // friendly name, wired MAC, wireless MAC, Bluetooth, IP, timestamp as text, then the
            // already encrypted user name and password.
            return Printer.CreateNewPrinter("SN1", status, model, uib, "P1", "Front desk", "00:26:AB:01", "00:26:AB:02",
                "BT3", "127.0.0.11", "100", "encUser", "encPassword");
        }

        /// <summary>
        /// Rows that match two classes fix the order of the choice. TM-T88VI with UB-E19 becomes
        /// the iHub class rather than PrinterT88VI, and TM-T88V with UB-E03 becomes PrinterUB_E03
        /// while TM-T88V-i with UB-E03 takes PrinterT88V_i. A null class name means
        /// CreateNewPrinter returns no printer for that pair.
        /// </summary>
        [Theory]
        [InlineData("TM-T88VI", "UB-E19", "PrinterT88VI_iHub")]    // iHub before TM-T88VI
        [InlineData("TM-T88VI-iHub", "", "PrinterT88VI_iHub")]
        [InlineData("TM-T88VI", "UB-E04", "PrinterT88VI")]         // TM-T88VI before UB-E04
        [InlineData("TM-T88V-i", "UB-E03", "PrinterT88V_i")]       // T88V-i before UB-E03
        [InlineData("TM-T88V", "UB-IU-01c", "PrinterT88V_i")]
        [InlineData("TM-T88V", "UB-E03", "PrinterUB_E03")]
        [InlineData("TM-T70", "UB-E04", "PrinterUB_E04")]
        [InlineData("TM-T88V", "UB-R04", null)]
        [InlineData("TM-m30", "", null)]
        public void ClassChoice(string model, string uib, string className)
        {
            Printer printer = FromRow("00000000", model, uib);
            // The null-conditional turns a missing printer into a null name, so unsupported pairs
            // go through the same assertion.
            Assert.Equal(className, printer?.GetType().Name);
            if (printer != null)
            {
                // The chosen subclass keeps model and UIB exactly as given, including an iHub
                // model name with an empty UIB.
                Assert.Equal(model, printer.GeneralInfo.PrinterModel);
                Assert.Equal(uib, printer.GeneralInfo.UIBModel);
            }
        }

        [Fact]
        public void RowIsTakenAsStored()
        {
            Printer printer = FromRow("28000300");
            // The status text comes back unchanged through GetASBStatusHex, the form the database
            // writes back.
            Assert.Equal("28000300", printer.PrinterStatus.GetASBStatusHex());
            Assert.Equal(new[] { "SN1", "P1", "Front desk", "00:26:AB:01", "00:26:AB:02", "BT3", "127.0.0.11" },
                new[] { printer.GeneralInfo.SerialNumber, printer.GeneralInfo.PrinterID, printer.GeneralInfo.FriendlyName,
                    printer.GeneralInfo.MACAddressWired, printer.GeneralInfo.MACAddressWireless, printer.GeneralInfo.BluetoothAddress,
                    printer.GeneralInfo.IPAddress });
            // The timestamp column arrives as the text "100" and is read as a number.
            Assert.Equal(100, printer.StatusTimeStamp);
            // Credentials from a row stay as stored, still encrypted, not decrypted or replaced by
            // defaults.
            Assert.Equal("encUser", printer.UserName);
            Assert.Equal("encPassword", printer.Password);
            // Loading a row is not a change, so the printer is not marked for saving.
            Assert.False(printer.IsUpdated);
            // An empty status column stands for a printer that gave no answer.
            Assert.True(FromRow("").PrinterStatus.IsNoResponse());
        }

        // A new printer (model, UIB and status given: no ENPC query) is updated and has the
        // default credentials, encrypted as the model classes decrypt them.
        [Fact]
        public void NewPrinterHasEncryptedDefaultsAndIsUpdated()
        {
            // Unix seconds taken before creation bound the stamp the constructor sets; the
            // 60-second upper bound allows for a slow run.
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Printer printer = Printer.CreateNewPrinter("127.0.0.12", "P2", new PrinterStatus("00000000"), "TM-T88VI", "");
            Assert.IsType<PrinterT88VI>(printer);
            Assert.True(printer.IsUpdated);
            Assert.InRange(printer.StatusTimeStamp, before, before + 60);
            // The user name uses its own key with default parameters, and the password is
            // decrypted with the pair the model classes pass explicitly; both must give the same
            // default.
            Assert.Equal("mivolix", AESEncryption.Decrypt(printer.UserName, REST.UserNameKey));
            Assert.Equal("mivolix", AESEncryption.Decrypt(printer.Password, REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256));
        }

        /// <summary>
        /// "0x08000000" parses to the same bytes as the stored "08000000", so nothing changes and
        /// the stamp stays 100. "00000000" clears the offline bit and "" has no bytes, so both
        /// count as changes.
        /// </summary>
        [Theory]
        [InlineData("0x08000000", false)]
        [InlineData("00000000", true)]
        [InlineData("", true)]
        public void StatusSetterMarksOnlyAChange(string newAsb, bool changed)
        {
            Printer printer = FromRow("08000000");
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            PrinterStatus status = new PrinterStatus(newAsb);
            printer.PrinterStatus = status;
            // The setter keeps the given object itself, not a copy, even when it marks no change.
            Assert.Same(status, printer.PrinterStatus);
            Assert.Equal(changed, printer.IsUpdated);
            if (changed)
                Assert.InRange(printer.StatusTimeStamp, before, before + 60);
            else
                Assert.Equal(100, printer.StatusTimeStamp);
        }

        // WebServer turns an answer starting with "Error" into its OtherError JSON.
        [Fact]
        public void UnknownGroupIsAnError()
        {
            Assert.StartsWith("Error", FromRow("00000000").ProcessGETCommand("Unknown"));
        }

        [Fact]
        public void PrinterStatusGroupIsJson()
        {
            // "2C400300" traces as: first byte 0x20 cover open, 0x08 offline, 0x04 drawer kick
            // high; second byte 0x40 auto-recoverable; third byte 0x03 near end. The paper field
            // reads PaperLow even though the printer is offline, unlike GetSimpleStatus.
            JObject status = (JObject)JObject.Parse(FromRow("2C400300").ProcessGETCommand("PrinterStatus"))["PrinterStatus"];
            Assert.False((bool)status["NoResponse"]);
            Assert.True((bool)status["PrinterOffline"]);
            Assert.True((bool)status["CoverOpen"]);
            Assert.Equal("High", (string)status["DrawerKickPin"]);
            Assert.False((bool)status["AutoCutterError"]);
            Assert.False((bool)status["UnrecoverableError"]);
            Assert.True((bool)status["AutoRecoverableError"]);
            Assert.Equal("PaperLow", (string)status["ReceiptPaperStatus"]);
        }

        // Commands refused before the printer is asked.
        [Theory]
        [InlineData("TM-T88V", "UB-E03", "fw.rcx", "FirmwareUpdateFailed")]   // model without updates
        [InlineData("TM-T88VI", "", "fw.RCX", "FirmwareUpdateFailed")]       // name must end ".rcx"
        [InlineData("TM-T88VI", "", null, "")]                               // wrong old password
        public void PostRefusals(string model, string uib, string file, string pending)
        {
            Printer printer = FromRow("00000000", model, uib);
            // The stored password is set to the encrypted default, so the password refusal comes
            // only from the wrong old password "other".
            printer.Password = AESEncryption.Encrypt("mivolix", REST.PasswordKey);
            MivolixJSONPICSCommand command = new MivolixJSONPICSCommand();
            if (file != null)
                command.UploadData = new MivolixJSONUploadData { DataType = "FirmwareUpdate", DataDownloadUrl = "https://localhost:8143/files/" + file };
            else
                command.ChangePrinterPassword = new MivolixJSONChangePrinterPassword { OldPassword = "other", NewPassword = "new" };
            Assert.StartsWith("Error", printer.ProcessPOSTCommand(command));
            // A refused firmware upload still leaves FirmwareUpdateFailed pending, while a refused
            // password change leaves the pending operation empty.
            Assert.Equal(pending, printer.PendingOperation);
            // A command with neither an upload nor a password change is answered as an unknown
            // command.
            Assert.StartsWith("Error: CommandUnknown", printer.ProcessPOSTCommand(new MivolixJSONPICSCommand()));
        }
    }
}
