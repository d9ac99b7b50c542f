/*
 * Manages a file the agent downloads, stores on disk under FileName and serves back either as raw
 * bytes through Data or parsed into an RCXFile. Content is cached in two static dictionaries keyed
 * by FileName and shared by every instance. Data and RCXFile fill them from disk on a miss,
 * DownloadFile rewrites the disk file and drops both entries so the next read reloads, and
 * ClearAllFiles empties both. Both readers check FileIsValid first, which refuses a file that is
 * downloading, missing, or past the expiry window counted from FileDate. A per-instance mutex
 * allows only one download at a time on each object.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Mivolix.REST;
using System.Collections.Generic;
using Mivolix.FirmwareUpdate;
using Mivolix.Logging;

namespace BriviBex
{
    public class PICAgentFile
    {
        /// <summary>
        /// Age limit in days used by FileIsValid, counted from FileDate.
        /// </summary>
        private const int EXPIRY_DAYS = 1;
        public enum FileTypes { Unknown = 0, RCX = 1, Image = 2 };

        /// <summary>
        /// Keyed by FileName and shared by all instances, so two objects with the same name read
        /// the same cached bytes; DownloadFile drops one key, ClearAllFiles drops all.
        /// </summary>
        private static Dictionary<string, byte[]> s_FileDictionary = new Dictionary<string,byte[]>();      // file cache
        /// <summary>
        /// Parsed counterpart of the byte cache, with the same keys and the same invalidation; it
        /// is filled on its own, so RCXFile reads the disk even when Data has already cached the
        /// bytes.
        /// </summary>
        private static Dictionary<string, RCXFile> s_RCXFileDictionary = new Dictionary<string, RCXFile>();      // RCX file cache

        /// <summary>
        /// Used both as the path for the file APIs and as the cache key; an empty name makes Data
        /// and RCXFile return null.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Set at construction and reset after each successful download, which restarts the expiry
        /// window.
        /// </summary>
        public DateTime FileDate;
        public FileTypes FileType;
        /// <summary>
        /// Belongs to this instance only, so it keeps downloads on one object apart but not
        /// downloads on two objects that share a FileName.
        /// </summary>
        private Mutex m_DownloadMutex = new Mutex();

        /// <summary>
        /// While true, FileIsValid returns false, so Data and RCXFile give null during a download.
        /// </summary>
        private bool m_FileIsDownloading;    // true if the file is currently being downloaded
        private bool m_FileIsOnDisk;         // true if the file is stored on the file system

        public PICAgentFile()
        {
            FileName = "";
            FileDate = DateTime.Now;
            m_FileIsOnDisk = false;
            m_FileIsDownloading = false;
            FileType = FileTypes.Unknown;
        }

        /// <summary>
        /// The type comes from a case-sensitive extension match: 'a.rcx' is RCX, 'a.png' and
        /// 'a.bmp' are Image, 'a.RCX' is Unknown, and only RCX lets the RCXFile property return a
        /// value.
        /// </summary>
        public PICAgentFile(string fileName)
        {
            FileName = fileName;
            FileDate = DateTime.Now;
            m_FileIsOnDisk = false;
            m_FileIsDownloading = false;

            if (fileName.EndsWith(".rcx"))
            {
                FileType = PICAgentFile.FileTypes.RCX;
            }
            else if (fileName.EndsWith(".png") || fileName.EndsWith(".bmp"))
            {
                FileType = PICAgentFile.FileTypes.Image;
            }
            else
            {
                FileType = PICAgentFile.FileTypes.Unknown;
            }
        }

        /// <summary>
        /// Returns 0 when the file is on disk, -1 when another download holds the mutex or the
        /// download or write fails. The disk file is overwritten, and after a successful download
        /// the entries in the static caches under the same name are dropped, so Data and RCXFile
        /// read the new content.
        /// </summary>
        public int DownloadFile(string downloadURL, string username, string password)
        {
            int ret = 0;
            // only allow one download at a time
            if (!m_DownloadMutex.WaitOne(0))
            {
                WriteToLogFile("This file is currently downloading...");
                return -1;
            }

            // Set before the network call so FileIsValid refuses the file for the whole download.
            m_FileIsDownloading = true;
            m_FileIsOnDisk = false;

            Configuration config = Configuration.Instance;

            WriteToLogFile("Receiving file from download server...");
            byte[] data = REST.DownloadFromPICS(downloadURL, username, password, 60000);
            if (data != null)
            {
                try
                {
                    // FileMode.Create truncates an existing file, so the earlier content is gone
                    // once writing starts, even if the write then fails.
                    using (FileStream fs = File.Open(FileName, FileMode.Create))
                    {
                        BinaryWriter writer = new BinaryWriter(fs);
                        if (writer != null)
                        {
                            writer.Write(data);
                            writer.Close();
                            fs.Close();
                            ret = 0;
                            WriteToLogFile("Downloading the file successfully completed. Bytes downloaded: " + data.GetLength(0));
                            data = null;
                        }
                        else
                        {
                            WriteToLogFile("Error writing file to disk: BinaryWriter returned null.");
                            fs.Close();
                            ret = -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToLogFile("Error writing file to disk: " + ex.ToString());
                    ret = -1;
                }
            }
            else
            {
                WriteToLogFile("Receiving file from the specified download server was not successful. Data is Null.");
                ret = -1;
            }
            // On success, the cache entries for this name are dropped for every instance that
            // shares it, and FileDate is reset so the expiry window starts now.
            if (ret == 0)
            {
                m_FileIsOnDisk = true;
                s_FileDictionary.Remove(FileName);
                s_RCXFileDictionary.Remove(FileName);
                FileDate = DateTime.Now;
            }
            else
            {
                m_FileIsOnDisk = false;
            }
            // Reached after both the success and failure results above, so the flag is cleared and
            // the mutex released in either case.
            m_FileIsDownloading = false;
            m_DownloadMutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// Empties both static caches for all instances, not only this one, calling CleanUp on each
        /// cached RCXFile before dropping it, then forces a garbage collection; always returns 0.
        /// </summary>
        public int ClearAllFiles()
        {
            WriteToLogFile("Clearing all file data from memory...");
            for (int i = 0; i < s_FileDictionary.Count; ++i)
            {
                var pair = s_FileDictionary.ElementAt(i);
                s_FileDictionary[pair.Key] = null;
            }
            s_FileDictionary.Clear();

            for (int i = 0; i < s_RCXFileDictionary.Count; ++i)
            {
                var pair = s_RCXFileDictionary.ElementAt(i);
                s_RCXFileDictionary[pair.Key].CleanUp();
                s_RCXFileDictionary[pair.Key] = null;
            }
            s_RCXFileDictionary.Clear();
            GC.Collect();
            return 0;
        }

        /// <summary>
        /// Returns the cached bytes for FileName or, on a miss, reads the whole disk file and
        /// caches it; gives null when the name is empty, FileIsValid is false or loading fails.
        /// </summary>
        public byte[] Data
        {
            get
            {
                byte[] fileData;
                // Checked before FileIsValid because constructing a FileInfo with an empty path
                // throws.
                if ((FileName != ""))
                {
                    if (FileIsValid)
                    {
                        // A hit does not look at the disk, so the bytes stay those of the last
                        // load until DownloadFile or ClearAllFiles drops the entry.
                        if (s_FileDictionary.ContainsKey(FileName))
                        {
                            WriteToLogFile("Getting previously stored file data...");
                            fileData = s_FileDictionary[FileName];
                        }
                        else
                        {
                            try
                            {
                                WriteToLogFile("Loading file from disk...");
                                FileInfo info = new FileInfo(FileName);
                                // The length is cast to int, so a 3,000,000,000-byte file becomes
                                // -1,294,967,296, the array allocation throws and the catch below
                                // returns null.
                                int filelength = (int)info.Length;
                                byte[] data = new byte[filelength];
                                using (BinaryReader br = new BinaryReader(File.OpenRead(FileName)))
                                {
                                    br.Read(data, 0, filelength);
                                }

                                // WriteToLogFile moves the leading '@' in front of its class
                                // prefix.
                                WriteToLogFile("@Adding new file dictionary entry with key '" + FileName + "'");
                                // add to the file dictionary
                                s_FileDictionary.Add(FileName, data);
                                // return
                                fileData = s_FileDictionary[FileName];
                            }
                            catch (Exception ex)
                            {
                                WriteToLogFile("Error loading file from disk: " + ex.ToString());
                                fileData = null;
                            }
                        }
                    }
                    else
                    {
                        fileData = null;
                    }
                }
                else
                {
                    fileData = null;
                }
                return fileData;
            }
        }

        /// <summary>
        /// True only when no download is running on this instance, the file exists and FileDate is
        /// less than EXPIRY_DAYS old; with one day, a FileDate 23 hours ago passes and one 25 hours
        /// ago fails.
        /// </summary>
        public bool FileIsValid
        {
            get
            {
                if (!m_FileIsDownloading)
                {
                    FileInfo fileInfo = new FileInfo(FileName);
                    if (fileInfo == null) return false;
                    if (!fileInfo.Exists) return false;
                    if (FileDate > DateTime.Now.Subtract(TimeSpan.FromDays(EXPIRY_DAYS)))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same lookup as Data, but caches a parsed RCXFile and accepts only RCX-typed files. A
        /// parse that returns nonzero is logged and gives null without caching, so the next call
        /// parses again.
        /// </summary>
        public RCXFile RCXFile
        {
            get
            {
                RCXFile fileData;
                if ((FileName != ""))
                {
                    if (FileType == FileTypes.RCX)
                    {
                        if (FileIsValid)
                        {
                            if (s_RCXFileDictionary.ContainsKey(FileName))
                            {
                                WriteToLogFile("Getting previously stored RCX file...");
                                fileData = s_RCXFileDictionary[FileName];
                            }
                            else
                            {
                                try
                                {
                                    WriteToLogFile("Loading RCX file from disk...");
                                    FileInfo info = new FileInfo(FileName);
                                    int filelength = (int)info.Length;
                                    byte[] data = new byte[filelength];
                                    using (BinaryReader br = new BinaryReader(File.OpenRead(FileName)))
                                    {
                                        br.Read(data, 0, filelength);
                                    }
                                    RCXFile f = new RCXFile();
                                    if (f.LoadRCXFileFromMemory(data) != 0)
                                    {
                                        WriteToLogFile("Error parsing data into RCX object from file '" + FileName + "'");
                                        fileData = null;
                                    }
                                    else
                                    {
                                        data = null;
                                        WriteToLogFile("Adding new RCX file dictionary entry with key '" + FileName + "'");
                                        // add to the file dictionary
                                        s_RCXFileDictionary.Add(FileName, f);
                                        // return
                                        fileData = s_RCXFileDictionary[FileName];
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToLogFile("Error loading/parsing RCX file from disk: " + ex.ToString());
                                    fileData = null;
                                }
                            }
                        }
                        else
                        {
                            fileData = null;
                        }
                    }
                    else
                    {
                        fileData = null;
                    }
                }
                else
                {
                    fileData = null;
                }
                return fileData;
            }
        }

        private void WriteToLogFile(string message)
        {
            string s;
            // Substring(0,1) throws on an empty message; every call in this class passes text. A
            // leading '@' is moved ahead of the prefix, e.g. '@Adding…' becomes '@PrintServerFile
            // name: Adding…'.
            if (message.Substring(0,1) != "@")
            {
                s = "PrintServerFile " + FileName + ": " + message;
            }
            else
            {
                s = "@PrintServerFile " + FileName + ": " + message.Substring(1);
            }
            // The level depends on the wording: a message containing 'error' or 'exception' in any
            // case goes out as Error, e.g. 'Error loading file from disk: …', and all others as
            // Info.
            if ((message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1)
                || (message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                )
            {
                LogFile.WriteToLogFile(s, "Error");
            }
            else
            {
                LogFile.WriteToLogFile(s, "Info");
            }
        }
    }
}
