using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // Rules of PrinterStatus: the ASB bits, the simple and paper status, the change test, the hex form.
    public class RulesTestsStatus
    {
        // Online, CoverOpen, PaperNearEnd, PaperOut, AutoCutter, Unrecoverable, AutoRecoverable, DrawerKickHigh
        private static string Flags(PrinterStatus s)
        {
            bool[] flags = { s.IsOnline(), s.IsCoverOpen(), s.IsPaperNearEnd(), s.IsPaperOut(), s.IsErrAutoCutter(),
                s.IsErrUnrecoverable(), s.IsErrAutoRecoverable(), s.IsDrawerKickHigh() };
            string text = "";
            foreach (bool flag in flags)
            {
                text += flag ? "1" : "0";
            }
            return text;
        }

        [Theory]
        [InlineData("00000000", "10000000")]
        [InlineData("08000000", "00000000")]    // byte 1 bit 0x08: offline
        [InlineData("20000000", "11000000")]    // cover open
        [InlineData("04000000", "10000001")]    // drawer kick pin high
        [InlineData("00000300", "10100000")]    // byte 3 0x03: near end
        [InlineData("00000100", "10000000")]    // one near-end bit only
        [InlineData("00000C00", "10010000")]    // byte 3 0x0C: paper out
        [InlineData("00000400", "10000000")]    // one paper-out bit only
        [InlineData("00080000", "10001000")]    // byte 2 0x08: auto cutter
        [InlineData("00200000", "10000100")]    // byte 2 0x20: unrecoverable
        [InlineData("00400000", "10000010")]    // byte 2 0x40: auto recoverable
        [InlineData("0x2C6C0F00", "01111111")]  // every bit, with the ENPC "0x" prefix
        public void EachAsbBitSetsItsPredicate(string asb, string flags)
        {
            Assert.Equal(flags, Flags(new PrinterStatus(asb)));
        }

        [Theory]
        [InlineData("00000000", "Online")]
        [InlineData("00000300", "PaperLow")]
        [InlineData("00080000", "Online")]      // error bits count only when offline
        [InlineData("08000300", "Offline")]     // paper counts only when online
        [InlineData("08080000", "Error")]
        [InlineData("08200000", "Error")]
        [InlineData("08400000", "Error")]
        [InlineData("FFFFFFFF", "No response")]
        [InlineData("", "No response")]
        [InlineData("0800", "No response")]
        public void SimpleStatus(string asb, string expected)
        {
            Assert.Equal(expected, new PrinterStatus(asb).GetSimpleStatus());
        }

        [Theory]
        [InlineData("00000000", "PaperOk")]
        [InlineData("00000300", "PaperLow")]
        [InlineData("00000C00", "PaperOut")]
        [InlineData("00000F00", "PaperOut")]    // out wins over near end
        public void PaperStatus(string asb, string expected)
        {
            Assert.Equal(expected, new PrinterStatus(asb).GetPaperStatus());
        }

        [Theory]
        [InlineData("08000000", "0x08000000", false)]
        [InlineData("08000000", "00000000", true)]
        [InlineData("00000000", "00000001", true)]  // the last byte is compared too
        [InlineData("", "08000000", true)]
        [InlineData("08000000", "", true)]
        [InlineData("FFFFFFFF", "FFFFFFFF", true)]  // no response is never "the same"
        public void StatusDifference(string oldAsb, string newAsb, bool different)
        {
            Assert.Equal(different, new PrinterStatus(oldAsb).IsStatusDifferent(new PrinterStatus(newAsb)));
        }

        // The database stores GetASBStatusHex and reads it back through the string constructor.
        [Theory]
        [InlineData("0x2c6c0f00", "2C6C0F00", false)]
        [InlineData("08000000", "08000000", false)]
        [InlineData("", "", true)]
        [InlineData("FFFFFFFF", "", true)]
        [InlineData("800", "", true)]
        public void HexRoundTripAndNoResponse(string asb, string hex, bool noResponse)
        {
            PrinterStatus status = new PrinterStatus(asb);
            Assert.Equal(noResponse, status.IsNoResponse());
            Assert.Equal(hex, status.GetASBStatusHex());
            Assert.Equal(hex, new PrinterStatus(hex).GetASBStatusHex());
        }

        // GetASBStatus gives the four bytes as one int, the first status byte most significant, as
        // the int constructor takes them.
        [Theory]
        [InlineData("08000000", 0x08000000)]
        [InlineData("0x2C6C0F00", 0x2C6C0F00)]
        [InlineData("FFFFFFFF", -1)]
        public void AsbStatusAsInt(string asb, int value)
        {
            Assert.Equal(value, new PrinterStatus(asb).GetASBStatus());
            Assert.Equal(value, new PrinterStatus(value).GetASBStatus());
        }

        // A status with no bytes (the database keeps "" for a printer with no response) still
        // reports itself.
        [Theory]
        [InlineData("")]
        [InlineData("800")]
        public void StatusWithNoBytesReportsNoResponse(string asb)
        {
            PrinterStatus status = new PrinterStatus(asb);
            Assert.True((bool)JObject.Parse(status.GetJSONText())["PrinterStatus"]["NoResponse"]);
            Assert.StartsWith("StatusValid=0,", status.ToString());
        }

        [Fact]
        public void SetNoResponseHidesAndRestoresTheStatus()
        {
            PrinterStatus status = new PrinterStatus("08000000");
            status.SetNoResponse(true);
            Assert.True(status.IsNoResponse());
            Assert.Equal("No response", status.GetSimpleStatus());
            Assert.Equal("", status.GetASBStatusHex());
            status.SetNoResponse(false);
            Assert.Equal("Offline", status.GetSimpleStatus());
            Assert.Equal("08000000", status.GetASBStatusHex());
        }
    }
}
