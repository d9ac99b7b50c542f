/*
 * Parses a firmware container held in memory and keeps its header values and 11 data sections for
 * the updater. LoadRCXFileFromMemory checks a 3-byte signature and a model marker in the first 100
 * bytes. It reads the text header up to the first 0xFF byte as LF-separated lines grouped under
 * bracketed category names, and from category E fills each section's name, action, status and
 * size. It then cuts each section's bytes out of the data after 0xFF, checking that the delimiter
 * text follows each one. The order of use is: construct, load, then read sections. A TM-T88VI file
 * only has its raw bytes kept, and CleanUp nulls every section.
 */
using System;
using System.IO;
using System.Text;

namespace Mivolix.FirmwareUpdate
{
    public class RCXFile
    {
        public enum PrinterModels
        {
            Unknown,
            TM_T88V,
            TM_T88VI
        }

        public static readonly byte[] RCXFileID = new Byte[] { 0x52, 0x43, 0x58 }; //RCX

        /*****************************************************************************/
        // RCXFile - Header strings
        /*****************************************************************************/

        public String FileName;
        private const string RCXFileSubID = "IXVOMEX MIVOLIX MivolixNet Form";      // SubID of RCX file
        /// <summary>
        /// Compared as text after UTF-8 decoding, with its character count used as its byte length;
        /// the two agree because the text is plain ASCII.
        /// </summary>
        private const string RCXDataDelimiter = "IXVOMEX MIVOLIX MivolixNet Data";  // Data segments are delimited by this string

        /// <summary>
        /// Set only when parsing throws; early rejections return -1 and leave it unchanged.
        /// </summary>
        private String m_LastError = "";
        /// <summary>
        /// Stays Unknown unless the first 100 bytes name a supported model.
        /// </summary>
        public PrinterModels PrinterModel = PrinterModels.Unknown;

        // [A] Categoryname
        public String A_RCXHeaderVersion;
        public String A_BSProducts;
        public String A_ProductName;
        public String A_PointOfDetermination;


        // [E] Categoryname
        public String E_RevisionNumber;
        public String E_GenreNumber;
        public String E_NormalUpdate;
        public String E_VersionNumber;


        // [Z_1] Categoryname
        const Int32 NUMBER_OF_SECTIONS = 11;                    // Number of FW data sections
        /// <summary>
        /// Indices 0 to 10 correspond to header keys 7.1 to 7.11. The constructor fills every slot,
        /// so before CleanUp a valid index never gives null.
        /// </summary>
        RCXFileSection[] m_RCXFileSections;                     // array of sections
        public String Z1_Firmware;
        public String Z1_VersionNumber;
        public String Z1_UIVersionNumber;
        public Int64 Z1_TotalDataSize;


        // Misc
        private Byte[] RCXFileData = null;                      // Byte array of the whole file



        /*****************************************************************************/
        // RCX File - Public functions
        /*****************************************************************************/


        //Constructor
        public RCXFile()
        {
            m_RCXFileSections = new RCXFileSection[RCXFile.NUMBER_OF_SECTIONS];
            for(Int32 i = 0; i < RCXFile.NUMBER_OF_SECTIONS; i++)
            {
                m_RCXFileSections[i] = new RCXFileSection();
            }
        }

        // Returns last error, if any
        public String GetLastError()
        {
            return m_LastError;
        }

        // Returns RCX file data
        public Byte[] GetRCXFileData()
        {
            // RCXFileData is assigned only on the TM-T88VI path, so after loading a TM-T88V file
            // this returns null.
            return RCXFileData;
        }

        // Returs size of raw RCX file data
        public Int32 GetRCXFileSize()
        {
            // Needs raw data stored by a TM-T88VI load; otherwise RCXFileData is null and reading
            // Length throws.
            return RCXFileData.Length;
        }

        // Returns a RCXFileSection at given index
        public RCXFileSection GetRCXFileSection(Int32 index)
        {
            // An index outside the range gives null instead of throwing; after CleanUp every index
            // gives null.
            if ((index >= 0) && (index < RCXFile.NUMBER_OF_SECTIONS))
            {
                return m_RCXFileSections[index];
            }
            return null;
        }

        // Returns number of FW data sections
        public Int32 GetRCXFileSectionCount()
        {
            // Reports the fixed count of 11 whether or not a file loaded successfully.
            return RCXFile.NUMBER_OF_SECTIONS;
        }

        // Reads a firmware file from memory
        public Int32 LoadRCXFileFromMemory(Byte[] fileData)
        {
            // One instance is reused for every header line; its Key and Value are read right after
            // each Parse.
            KeyValuePair fileKeyValue = new KeyValuePair();
            Int32 i = 0;

            // Files shorter than 100 bytes are rejected, because the model check copies exactly
            // the first 100.
            if (fileData == null || fileData.Length < 100)
            {
                return -1;
            }
            if (fileData[0] != RCXFileID[0] || fileData[1] != RCXFileID[1] || fileData[2] != RCXFileID[2]) // ('R', 'C', 'X')
            {
                return -1;
            }

            Byte[] firstLine = new Byte[100];
            Array.Copy(fileData, firstLine, 100);

            String classID = Encoding.UTF8.GetString(firstLine);
            // TM-T88VI is checked first, so a first line naming both models counts as TM-T88VI.
            // For that model only the raw bytes are kept and the method returns success without
            // parsing sections.
            if (classID.Contains("TM-T88VI"))
            {
                this.PrinterModel = PrinterModels.TM_T88VI;
                RCXFileData = fileData;
                return 0;
            }
            else if (classID.Contains("TMiBasic"))
            {
                this.PrinterModel = PrinterModels.TM_T88V;
            }
            else
            {
                return -1;
            }

            // The whole array is searched, so the first 0xFF byte anywhere ends the header, and
            // its index equals the header length in bytes.
            Int32 SubIDSize = Array.IndexOf(fileData, (Byte)0xFF); // 0xFF is the delimiter (chr #255)
            if (SubIDSize < 0)
            {
                return -1;
            }

            Byte[] subid = new Byte[SubIDSize];
            Array.Copy(fileData, subid, SubIDSize);
            String[] subIDData = Mivolix.Tools.Tools.SplitByteArrayIntoStrings(subid, 10);  // 10= chr #10 = LF is the delimiter when splitting string array into several strings

            try
            {
                String categoryName = "";
                for (i = 2; i < subIDData.Length; i++)
                {
                    // Is this a new categoryname?
                    if (subIDData[i] == "[A]") { categoryName = "A"; continue; }
                    if (subIDData[i] == "[C]") { categoryName = "C"; continue; }
                    if (subIDData[i] == "[E]") { categoryName = "E"; continue; }
                    if (subIDData[i] == "[Z_1]") { categoryName = "Z1"; continue; }

                    // Not a new categoryname, seems to be key/value pair
                    fileKeyValue.Parse(subIDData[i]);
                    switch (categoryName)
                    {
                        case "A":
                            if (fileKeyValue.Key == "1") this.A_RCXHeaderVersion = fileKeyValue.Value;
                            if (fileKeyValue.Key == "2") this.A_BSProducts = fileKeyValue.Value;
                            if (fileKeyValue.Key == "3") this.A_ProductName = fileKeyValue.Value;
                            if (fileKeyValue.Key == "5") this.A_PointOfDetermination = fileKeyValue.Value;
                            break;

                        case "C":
                            // Not implemented
                            break;

                        case "E":
                            if (fileKeyValue.Key == "1") this.E_RevisionNumber = fileKeyValue.Value;
                            if (fileKeyValue.Key == "2") this.E_GenreNumber = fileKeyValue.Value;
                            if (fileKeyValue.Key == "3") this.E_NormalUpdate = fileKeyValue.Value;
                            if (fileKeyValue.Key == "7") this.E_VersionNumber = fileKeyValue.Value;

                            // Key pattern: "7.n" sets the name and action of index n-1, "7.n.0"
                            // its status and "7.n.1" its size in bytes. Keys 7.1, 7.2 and 7.6 get
                            // ChangeMode, the others Update. A non-numeric status or size throws
                            // and ends the load in the catch below.
                            if (fileKeyValue.Key == "7.1") { m_RCXFileSections[0].Name = fileKeyValue.Value; m_RCXFileSections[0].Action = "ChangeMode"; }
                            if (fileKeyValue.Key == "7.1.0") m_RCXFileSections[0].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.1.1") m_RCXFileSections[0].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.2") { m_RCXFileSections[1].Name = fileKeyValue.Value; m_RCXFileSections[1].Action = "ChangeMode"; }
                            if (fileKeyValue.Key == "7.2.0") m_RCXFileSections[1].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.2.1") m_RCXFileSections[1].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.3") { m_RCXFileSections[2].Name = fileKeyValue.Value; m_RCXFileSections[2].Action = "Update"; }
                            if (fileKeyValue.Key == "7.3.0") m_RCXFileSections[2].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.3.1") m_RCXFileSections[2].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.4") { m_RCXFileSections[3].Name = fileKeyValue.Value; m_RCXFileSections[3].Action = "Update"; }
                            if (fileKeyValue.Key == "7.4.0") m_RCXFileSections[3].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.4.1") m_RCXFileSections[3].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.5") { m_RCXFileSections[4].Name = fileKeyValue.Value; m_RCXFileSections[4].Action = "Update"; }
                            if (fileKeyValue.Key == "7.5.0") m_RCXFileSections[4].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.5.1") m_RCXFileSections[4].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.6") { m_RCXFileSections[5].Name = fileKeyValue.Value; m_RCXFileSections[5].Action = "ChangeMode"; }
                            if (fileKeyValue.Key == "7.6.0") m_RCXFileSections[5].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.6.1") m_RCXFileSections[5].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.7") { m_RCXFileSections[6].Name = fileKeyValue.Value; m_RCXFileSections[6].Action = "Update"; }
                            if (fileKeyValue.Key == "7.7.0") m_RCXFileSections[6].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.7.1") m_RCXFileSections[6].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.8") { m_RCXFileSections[7].Name = fileKeyValue.Value; m_RCXFileSections[7].Action = "Update"; }
                            if (fileKeyValue.Key == "7.8.0") m_RCXFileSections[7].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.8.1") m_RCXFileSections[7].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.9") { m_RCXFileSections[8].Name = fileKeyValue.Value; m_RCXFileSections[8].Action = "Update"; }
                            if (fileKeyValue.Key == "7.9.0") m_RCXFileSections[8].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.9.1") m_RCXFileSections[8].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.10") { m_RCXFileSections[9].Name = fileKeyValue.Value; m_RCXFileSections[9].Action = "Update"; }
                            if (fileKeyValue.Key == "7.10.0") m_RCXFileSections[9].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.10.1") m_RCXFileSections[9].Size = Int64.Parse(fileKeyValue.Value);

                            if (fileKeyValue.Key == "7.11") { m_RCXFileSections[10].Name = fileKeyValue.Value; m_RCXFileSections[10].Action = "Update"; }
                            if (fileKeyValue.Key == "7.11.0") m_RCXFileSections[10].Status = Int32.Parse(fileKeyValue.Value);
                            if (fileKeyValue.Key == "7.11.1") m_RCXFileSections[10].Size = Int64.Parse(fileKeyValue.Value);

                            break;

                        case "Z1":
                            if (fileKeyValue.Key == "1") Z1_Firmware = fileKeyValue.Value;
                            if (fileKeyValue.Key == "3") Z1_VersionNumber = fileKeyValue.Value;
                            if (fileKeyValue.Key == "4") Z1_UIVersionNumber = fileKeyValue.Value;
                            if (fileKeyValue.Key == "5") Z1_TotalDataSize = Int64.Parse(fileKeyValue.Value);
                            break;

                        default:
                            break;
                    }

                }

                // Sized by the delimiter's character count and reused to read the bytes that must
                // follow each section.
                Byte[] dataDelimiter = new Byte[RCXDataDelimiter.Length];
                // Example: a 500-byte header puts 0xFF at index 500, so section 0 starts at 501.
                // With section 0 at 1000 bytes, its delimiter starts at 1501, and with the
                // 31-character delimiter section 1 starts at 1532.
                Int64 dataSectionPos = SubIDSize + 1; //Skip 0xFF character
                for (Int32 sectionIndex = 0; sectionIndex < RCXFile.NUMBER_OF_SECTIONS; sectionIndex++)
                {
                    if(sectionIndex > 0)
                    {
                        // Each section starts right after the previous section's bytes and its
                        // delimiter.
                        Int64 skipLength = m_RCXFileSections[sectionIndex - 1].Size + RCXDataDelimiter.Length;
                        dataSectionPos += skipLength;
                    }

                    m_RCXFileSections[sectionIndex].Data = new Byte[m_RCXFileSections[sectionIndex].Size];
                    // Array.Copy throws when a size runs past the end of the file, and the catch
                    // turns that into -1.
                    Array.Copy(fileData, dataSectionPos, m_RCXFileSections[sectionIndex].Data, 0, m_RCXFileSections[sectionIndex].Size);

                    Int64 delimiterPos = dataSectionPos + m_RCXFileSections[sectionIndex].Size;
                    Array.Copy(fileData, delimiterPos, dataDelimiter, 0, RCXDataDelimiter.Length);

                    String delimiterText = Encoding.UTF8.GetString(dataDelimiter);
                    // Every section, the last one included, must be followed by the delimiter
                    // text.
                    if(delimiterText != RCXDataDelimiter)
                    {
                        throw new Exception("Error in RCX data format (data delimiter)");
                    }
                }

                dataDelimiter = null;
            }
            catch (Exception ex)
            {
                // Once the header loop has finished, i equals the number of header lines, so
                // errors raised while cutting sections report that count rather than a real line.
                m_LastError = ex.Message + ", Line:" + i.ToString();
                return -1;
            }

            return 0;
        }

        // Frees all memory used by this class
        public void CleanUp()
        {
            // Nulls the text fields, the raw data and every section, while PrinterModel and
            // Z1_TotalDataSize keep their values. Afterwards GetRCXFileSection returns null for
            // every index, so the object must not be used for an update again.
            FileName = null;
            m_LastError = null;
            RCXFileData = null;
            A_RCXHeaderVersion = null;
            A_BSProducts = null;
            A_ProductName = null;
            A_PointOfDetermination = null;
            E_RevisionNumber = null;
            E_GenreNumber = null;
            E_NormalUpdate = null;
            E_VersionNumber = null;

            if (m_RCXFileSections != null)
            {
                for (Int32 i = 0; i < RCXFile.NUMBER_OF_SECTIONS; i++)
                {
                    if (m_RCXFileSections[i] != null)
                    {
                        m_RCXFileSections[i].Name = null;
                        m_RCXFileSections[i].Action = null;
                        m_RCXFileSections[i].Data = null;
                        m_RCXFileSections[i] = null;
                    }
                }
            }

            Z1_Firmware = null;
            Z1_VersionNumber = null;
            Z1_UIVersionNumber = null;
            GC.Collect();
        }
    }
}
