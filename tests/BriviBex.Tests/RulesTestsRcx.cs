/*
 * Builds RCX files in memory and checks how LoadRCXFileFromMemory treats them. A TM-T88VI file is
 * kept as the given array with only its model read, and a sectioned file is split into named
 * sections with action, status and bytes. Each malformed form returns -1. Sectioned produces the
 * valid file, and its optional from/to pair replaces one piece of header text so that one rule can
 * be broken at a time. The rejection test counts a thrown exception as -1 too, matching how the
 * caller drops such files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mivolix.FirmwareUpdate;
using Xunit;

namespace BriviBex.Tests
{
    // Rules of RCXFile: the TM-T88VI file kept whole, the sectioned (TMiBasic) file parsed, and each
    // rejected form.
    public class RulesTestsRcx
    {
        /// <summary>
        /// Written after each section's bytes; a file whose last byte no longer matches it is
        /// rejected with the data-delimiter error.
        /// </summary>
        private const string Delimiter = "IXVOMEX MIVOLIX MivolixNet Data";

        // Header lines (LF), 0xFF, then section k (k bytes of value k) and the delimiter, for k = 1..11.
        private static byte[] Sectioned(string from = null, string to = null)
        {
            // [A] key 3 carries the model TM-T88V that PrinterModel reports, [E] key 7 the
            // version, and [Z_1] key 5 the total 66, the sum of 1 through 11 section bytes.
            StringBuilder header = new StringBuilder("RCX\nIXVOMEX MIVOLIX MivolixNet Form TMiBasic\n[A]\n1=0100\n3=TM-T88V\n[E]\n7=30.01\n");
            for (int k = 1; k <= 11; k++)
            {
                // For section k, key 7.k is its name, 7.k.0 its status k % 3 and 7.k.1 its size k;
                // section 3, for example, has status 0 and size 3.
                header.Append("7." + k + "=SEC" + k + "\n7." + k + ".0=" + (k % 3) + "\n7." + k + ".1=" + k + "\n");
            }
            header.Append("[Z_1]\n1=FW\n3=30.01\n5=66\n");
            // The replacement runs over the whole header, so a from string has to occur once in it
            // to break a single entry.
            string text = from == null ? header.ToString() : header.ToString().Replace(from, to);

            // Section bytes run from 1 to 11 and the delimiter is ASCII, so this is the only 0xFF
            // and the noFF case removes just it.
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(text)) { 0xFF };
            for (int k = 1; k <= 11; k++)
            {
                bytes.AddRange(Enumerable.Repeat((byte)k, k));
                bytes.AddRange(Encoding.ASCII.GetBytes(Delimiter));
            }
            return bytes.ToArray();
        }

        private static byte[] T88VI()
        {
            byte[] data = new byte[150];
            // Only the leading text is read; the remaining bytes stay zero.
            Encoding.ASCII.GetBytes("RCX\nTM-T88VI firmware\n").CopyTo(data, 0);
            return data;
        }

        [Fact]
        public void SectionedFileIsParsed()
        {
            RCXFile rcx = new RCXFile();
            Assert.Equal(0, rcx.LoadRCXFileFromMemory(Sectioned()));
            Assert.Equal("", rcx.GetLastError());
            Assert.Equal(RCXFile.PrinterModels.TM_T88V, rcx.PrinterModel);
            Assert.Equal("30.01", rcx.E_VersionNumber);
            Assert.Equal(66, rcx.Z1_TotalDataSize);
            for (int i = 0; i < 11; i++)
            {
                RCXFileSection section = rcx.GetRCXFileSection(i);
                Assert.Equal("SEC" + (i + 1), section.Name);
                // Sections 1, 2 and 6, at indexes 0, 1 and 5, are expected as ChangeMode and the
                // rest as Update, whatever their status.
                Assert.Equal(i == 0 || i == 1 || i == 5 ? "ChangeMode" : "Update", section.Action);
                Assert.Equal((i + 1) % 3, section.Status);
                Assert.Equal(i + 1, section.Size);
                Assert.Equal(Enumerable.Repeat((byte)(i + 1), i + 1), section.Data);
            }
        }

        // The T88VI updaters send the whole file; only the model is read.
        [Fact]
        public void T88VIFileIsKeptWhole()
        {
            byte[] data = T88VI();
            RCXFile rcx = new RCXFile();
            Assert.Equal(0, rcx.LoadRCXFileFromMemory(data));
            Assert.Equal(RCXFile.PrinterModels.TM_T88VI, rcx.PrinterModel);
            // Assert.Same shows the loader keeps the caller's array, which the T88VI updaters send
            // whole.
            Assert.Same(data, rcx.GetRCXFileData());
            // No sections are split out, so section 0 exists but holds no data.
            Assert.Null(rcx.GetRCXFileSection(0).Data);
            Assert.True(new FirmwareUpdateT88VI("fw.rcx", rcx, null).IsDataValid());

            RCXFile other = new RCXFile();
            other.LoadRCXFileFromMemory(Sectioned());
            // A sectioned TM-T88V file loads but does not pass the T88VI updater's check.
            Assert.False(new FirmwareUpdateT88VI("fw.rcx", other, null).IsDataValid());
        }

        // error "" means no error text; otherwise the text it must contain.
        [Theory]
        [InlineData("null", "")]
        [InlineData("short", "")]
        [InlineData("magic", "")]
        [InlineData("model", "")]
        [InlineData("noFF", "")]
        [InlineData("number", ", Line:")]
        [InlineData("missingSize", "Error in RCX data format (data delimiter)")]
        [InlineData("delimiter", "Error in RCX data format (data delimiter)")]
        [InlineData("truncated", ", Line:")]
        public void RejectedForms(string form, string error)
        {
            // Most cases change the valid sectioned file in one place, so each rejection has a
            // single cause.
            byte[] data = Sectioned();
            switch (form)
            {
                case "null": data = null; break;
                case "short": data = Encoding.ASCII.GetBytes("RCX TM-T88VI"); break;
                case "magic": data[0] = (byte)'X'; break;
                // The magic stays intact, but the form line no longer names a known form, and the
                // file is refused without error text.
                case "model": data = Sectioned("TMiBasic", "TMxBasic"); break;
                case "noFF": data = data.Where(b => b != 0xFF).ToArray(); break;
                case "number": data = Sectioned("7.3.1=3\n", "7.3.1=three\n"); break;
                // Removing section 5's size line ends in the data-delimiter error, not in a line
                // error.
                case "missingSize": data = Sectioned("7.5.1=5\n", ""); break;
                case "delimiter": data[data.Length - 1] = (byte)'!'; break;
                // Cutting five bytes shortens the last delimiter, and the error names a line.
                case "truncated": data = data.Take(data.Length - 5).ToArray(); break;
            }

            // PICAgentFile drops a file whose parse fails or throws.
            RCXFile rcx = new RCXFile();
            int result;
            try
            {
                result = rcx.LoadRCXFileFromMemory(data);
            }
            catch (Exception)
            {
                result = -1;
            }
            Assert.Equal(-1, result);
            // Early rejections leave GetLastError empty; only failures while parsing keys and
            // sections carry text.
            if (error == "")
                Assert.Equal("", rcx.GetLastError());
            else
                Assert.Contains(error, rcx.GetLastError());
        }
    }
}
