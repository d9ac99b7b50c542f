/*
 * Pins the exact output of shared text helpers: KeyValuePair.Parse for header lines, the Tools
 * substring, HTML and log extractors, the MD5 and AES helpers, and the JSON messages JSONTools
 * builds. Each test feeds a literal and compares the full result, including spaces and line ends,
 * so a change in whitespace handling shows here. The AES tests tie the default parameters to the
 * explicit pair so that Printer, REST and the model classes read each other's ciphertext.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using Mivolix.Encryption;
using Mivolix.JSON;
using Mivolix.REST;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using T = Mivolix.Tools.Tools;

namespace BriviBex.Tests
{
    // Rules of KeyValuePair.Parse, the Tools text helpers, the AES pair and the JSONTools shapes.
    public class RulesTestsText
    {
        /// <summary>
        /// An empty key or value still counts as parsed; only a missing '=' returns false.
        /// </summary>
        [Theory]
        [InlineData("7.1.0=1", true, "7.1.0", "1")]
        [InlineData("\"k\"=\"v w\"", true, "k", "v w")]   // quotes dropped
        [InlineData("a=b=c", true, "a", "b=c")]         // first '=' splits
        [InlineData("=x", true, "", "x")]
        [InlineData("k=", true, "k", "")]
        [InlineData("[A]", false, "old", "old")]        // no '=': false, values kept
        public void KeyValuePairParse(string line, bool ok, string key, string value)
        {
            global::KeyValuePair pair = new global::KeyValuePair { Key = "old", Value = "old" };
            Assert.Equal(ok, pair.Parse(line));
            Assert.Equal(key, pair.Key);
            Assert.Equal(value, pair.Value);
        }

        /// <summary>
        /// One page serves both substring tests: a MAC value inside a div, and a Channel select
        /// whose SELECTED option is 6.
        /// </summary>
        private const string Page = "<td>MAC Address</td><div style=\"white-space\">00:26:AB</div>"
            + "<td>>Channel<</td><select><option value=\"1\">1</option><option SELECTED value=\"6\">6</option></select>";

        /// <summary>
        /// GetSubString finds m1, then m2 after it, and returns the text up to m3; when m1 is
        /// missing or m2 does not follow it, the result is empty.
        /// </summary>
        [Theory]
        [InlineData("MAC Address", "white-space\">", "</div>", "00:26:AB")]
        [InlineData("Location", "white-space\">", "</div>", "")]        // first marker missing
        [InlineData("</div>", "white-space\">", "</div>", "")]          // markers out of order
        public void GetSubStringTakesTextBetweenSecondAndThirdMarker(string m1, string m2, string m3, string expected)
        {
            Assert.Equal(expected, T.GetSubString(Page, m1, m2, m3));
        }

        /// <summary>
        /// For Channel the search skips the plain "1" option and returns the SELECTED 6; a label
        /// not on the page and a null page both give an empty string.
        /// </summary>
        [Theory]
        [InlineData(">Channel<", "<option SELECTED", ">", "</option>", "6")]
        [InlineData(">Network Mode<", "<option SELECTED", ">", "</option>", "")]
        public void GetSubString4TakesTextBetweenThirdAndFourthMarker(string m1, string m2, string m3, string m4, string expected)
        {
            Assert.Equal(expected, T.GetSubString4(Page, m1, m2, m3, m4));
            Assert.Equal("", T.GetSubString4(null, m1, m2, m3, m4));
        }

        // Printer.GetErrorMessage: ExtractTextFromHTML, StripNewlines, Trim.
        [Theory]
        [InlineData("<html>\r\n<body><h1 class=\"e\">401 Unauthorized</h1>\n<p>Login</p>\r</body></html>\n", "401 UnauthorizedLogin")]
        [InlineData("  <B>Busy</B> \r\n", "Busy")]
        public void ErrorMessageIsThePageText(string html, string expected)
        {
            // Tags and line breaks are removed and the ends trimmed, so heading and paragraph join
            // with no space: "401 Unauthorized" plus "Login".
            Assert.Equal(expected, Printer.GetErrorMessage(html));
        }

        // WebServer's certificate "failed" branch.
        [Theory]
        [InlineData("<HTML>\n<TITLE>Result</TITLE>\n<BODY>Import failed.\n<A HREF=\"/x\">Back</A></BODY></HTML>", "  Import failed. ")]
        [InlineData("<BODY><A HREF=\"/x\">Back</A> Import failed. <A HREF=\"/y\">Retry</A></BODY>", " Import failed. ")]   // text between two links kept
        public void ExtractTextWithoutLinksFromHTMLDropsTitleLinksAndTags(string html, string expected)
        {
            // Newlines become spaces and are not trimmed: the ones after HTML and after TITLE give
            // the two leading spaces of the first result, while title and link text are dropped.
            Assert.Equal(expected, T.ExtractTextWithoutLinksFromHTML(html));
        }

        [Theory]
        [InlineData("a\nb\nc\n", 2, "b\nc\n")]
        [InlineData("a\nb\nc\n", 3, "a\nb\nc\n")]
        [InlineData("a\r\nb\r\n", 1, "b\r\n")]
        public void GetLastNLinesOfALog(string text, int n, string expected)
        {
            // Lines keep their line ends; asking for as many lines as exist returns the whole
            // text, and CRLF lines are split at LF with the CR kept.
            Assert.Equal(expected, T.GetLastNLines(text, n));
        }

        // FirmwareUpdateT88V_i sends this hash of each section: lower-case hex.
        [Fact]
        public void MD5HashIsLowerCaseHex()
        {
            // The expected value is the standard MD5 of "abc", written in lower case.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", REST.GetMD5Hash(Encoding.ASCII.GetBytes("abc")));
        }

        // Printer and REST use the defaults, the model classes pass the pair explicitly.
        [Theory]
        [InlineData("mivolix")]
        [InlineData("pässwörd €")]
        [InlineData("a password long enough for three AES blocks, 48")]
        public void AesRoundTripWithTheOnePair(string plain)
        {
            // Equal output from both calls shows that encryption here gives the same text for the
            // same input, and that the defaults are the explicit pair. The inputs cover ASCII,
            // non-ASCII characters and a text spanning several blocks.
            string byDefaults = AESEncryption.Encrypt(plain, REST.PasswordKey);
            string byPair = AESEncryption.Encrypt(plain, REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            Assert.NotEqual(plain, byDefaults);
            Assert.Equal(byDefaults, byPair);
            Assert.Equal(plain, AESEncryption.Decrypt(byDefaults, REST.PasswordKey));
            Assert.Equal(plain, AESEncryption.Decrypt(byDefaults, REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256));
        }

        [Fact]
        public void UB_E04PairDecryptsWhatThePrinterBaseEncrypts()
        {
            // The UB-E04 salt and vector are private constants, read by reflection as raw constant
            // values because const fields have no instance.
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            string salt = (string)typeof(PrinterUB_E04).GetField("PasswordSalt", flags).GetRawConstantValue();
            string vector = (string)typeof(PrinterUB_E04).GetField("InitialVector", flags).GetRawConstantValue();
            Printer printer = Printer.CreateNewPrinter("127.0.0.11", "P1", new PrinterStatus("00000000"), "TM-T70", "UB-E04");
            // Decrypting the base class's defaults with these constants shows the UB-E04 pair
            // matches what CreateNewPrinter wrote.
            Assert.Equal(Configuration.DefaultPrinterPassword, AESEncryption.Decrypt(printer.Password, REST.PasswordKey, salt, "SHA1", 2, vector, 256));
            Assert.Equal(Configuration.DefaultPrinterUserName, AESEncryption.Decrypt(printer.UserName, REST.UserNameKey, salt, "SHA1", 2, vector, 256));
        }

        [Fact]
        public void ErrorMessageShapeIsReadByPICServer()
        {
            // Quotes in the description must survive as JSON escapes.
            string json = JSONTools.CreateErrorMessage("ERR_UNKNOWN_AGENT", "Agent \"A1\" unknown");
            JObject error = (JObject)JObject.Parse(json)["Error"];
            // The root holds only Error, with ErrorType before Description.
            Assert.Single(JObject.Parse(json).Properties());
            Assert.Equal(new[] { "ErrorType", "Description" }, error.Properties().Select(p => p.Name));
            Assert.Equal("Agent \"A1\" unknown", (string)error["Description"]);

            // The field name is checked ignoring case, then read through the response class, which
            // must fill both fields and leave AgentCommand null.
            Assert.Contains("ERRORTYPE", json.ToUpper());
            MivolixJSONPICSResponse response = JsonConvert.DeserializeObject<MivolixJSONPICSResponse>(json);
            Assert.Equal("ERR_UNKNOWN_AGENT", response.Error.ErrorType);
            Assert.Equal("Agent \"A1\" unknown", response.Error.Description);
            Assert.Null(response.AgentCommand);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SuccessMessageShape(bool completed)
        {
            // A newline and quotes test the escaping; Completed must come out as a JSON boolean,
            // not as text.
            JObject root = JObject.Parse(JSONTools.CreateSuccessMessage(completed, "done \n\"x\""));
            JObject success = (JObject)root["Success"];
            Assert.Single(root.Properties());
            Assert.Equal(new[] { "Completed", "Description" }, success.Properties().Select(p => p.Name));
            Assert.Equal(JTokenType.Boolean, success["Completed"].Type);
            Assert.Equal(completed, (bool)success["Completed"]);
            Assert.Equal("done \n\"x\"", (string)success["Description"]);
        }

        [Theory]
        [InlineData("Completion")]
        [InlineData("Alert")]
        public void EventMessageShape(string name)
        {
            // Eight distinct values, one with quotes, let the positional comparison catch any
            // argument written to the wrong field.
            string[] values = { "E1", "S2", "A3", "SN4", "TM-T88VI_", "PaperOut", "Error", "Paper \"out\"" };
            string json = name == "Alert"
                ? JSONTools.CreateAlertMessageSOTI(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7])
                : JSONTools.CreateCompletionMessageSOTI(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
            JObject root = JObject.Parse(json);
            Assert.Equal(new[] { name }, root.Properties().Select(p => p.Name));
            JObject body = (JObject)root[name];
            Assert.Equal(new[] { "EventUUID", "SubscriberUUID", "PICAgentID", "SerialNumber", "PrinterModel", "EventType", "Severity", "Description" },
                body.Properties().Select(p => p.Name));
            // Values are compared in field order, so swapped parameters fail.
            Assert.Equal(values, body.Properties().Select(p => (string)p.Value));
        }
    }
}
