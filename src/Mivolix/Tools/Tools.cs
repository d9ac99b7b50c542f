/*
 * Static helpers for hex and byte conversion, marker-based substring extraction, newline and HTML
 * stripping, web page reading, IP address discovery and byte pattern search. GetMyOwnIPAddress is
 * the only method that chains others: it fetches pages with ReadWebPage and cuts the address out
 * with GetSubString. A failed fetch is logged and yields an empty string, so GetSubString also
 * returns empty and that source adds no address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;

namespace Mivolix.Tools
{
    public class Tools
    {
        public Tools()
        {
        }

        /// <summary>
        /// Dashes are removed first, so both "0A-FF" and "0AFF" give { 0x0A, 0xFF }. Each even
        /// index starts a two-character hex pair. With an odd number of digits, the last Substring
        /// runs past the end and throws.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            hex = hex.Replace("-", "");
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter gives uppercase pairs joined by dashes, such as "0A-FF", so this
            // returns "0AFF".
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        public static string ByteArrayToStringLowerCase(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // Lowercasing the dashed form first turns "0A-FF" into "0aff".
            hex = hex.ToLower();
            return hex.Replace("-", "");
        }
        
        /// <summary>
        /// Extracts a substring between two value given in string parameter.
        /// </summary>
        /// <param name="data">input string</param>
        /// <param name="SearchString1">First string.</param>
        /// <param name="SearchString2">Second string.</param>
        /// <param name="SearchString3">Third string.</param>
        public static string GetSubString(string data, string SearchString1, string SearchString2, string SearchString3)
        {
            // Returns "" when data is empty, when any marker is not found, or when a lookup throws
            // (for example on a null search string). The exception is caught and discarded.
            string result = "";
            try
            {
                if(!string.IsNullOrEmpty(data))
                {
                    int index1 = data.IndexOf(SearchString1);
                    if (index1 > -1)
                    {
                        int index2 = data.IndexOf(SearchString2, index1 + SearchString1.Length);
                        if(index2 > -1)
                        {
                            int index3 = data.IndexOf(SearchString3, index2 + SearchString2.Length);
                            if(index3 > -1)
                            {
                                result = data.Substring(index2 + SearchString2.Length, (index3 - (index2 + SearchString2.Length)));
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Same as GetSubString but with four instead of three search strings
        /// </summary>
        public static string GetSubString4(string data, string SearchString1, string SearchString2, string SearchString3, string SearchString4)
        {
            string result = "";
            try
            {
                if(!string.IsNullOrEmpty(data))
                {
                    int index1 = data.IndexOf(SearchString1);
                    if (index1 > -1)
                    {
                        int index2 = data.IndexOf(SearchString2, index1 + SearchString1.Length);
                        if(index2 > -1)
                        {
                            int index3 = data.IndexOf(SearchString3, index2 + SearchString2.Length);
                            if(index3 > -1)
                            {
                                int index4 = data.IndexOf(SearchString4, index3 + SearchString3.Length);
                                if(index4 > -1)
                                {
                                    // Markers 1 and 2 only anchor the search; the text between the
                                    // third and fourth markers is returned.
                                    result = data.Substring(index3 + SearchString3.Length, (index4 - (index3 + SearchString3.Length)));
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Removes any kind of newline constructs from text.
        /// </summary>
        /// <param name="text">Text to be stripped.</param>
        /// <returns>Stripped text.</returns>
        public static string StripNewlines(string text)
        {
            return text.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
        }
        
        /// <summary>
        /// Removes any html content from a text and returns only the text.
        /// </summary>
        /// <param name="html">Text with HTML tags.</param>
        /// <returns>Text without HTML tags.</returns>
        public static string ExtractTextFromHTML(string html)
        {
            // Removes each tag from "<" to the next ">", but keeps entities such as "&amp;" as
            // they are.
            Regex objRegExp = new Regex("<[^>]+>", RegexOptions.IgnoreCase);
            return objRegExp.Replace(html, "");
        }
        
        public static string ExtractTextWithoutLinksFromHTML(string html)
        {
            // Newlines become spaces so words on adjacent lines stay separated once tags are gone;
            // "\r" characters are kept.
            Regex objRegExp = new Regex("\n", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string simple = objRegExp.Replace(html, " ");
            // The lazy ".*?" with Singleline removes each link, title and script with its text, from
            // its opening tag to the nearest closing tag, keeping the text between separate pairs.
            objRegExp = new Regex("(<A .*?\\/A>)|(<TITLE.*?\\/TITLE>)|(<script.*?\\/script>)|(<[^>]+>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return objRegExp.Replace(simple, "");
        }

        public static string StripInvalidFileNameCharacters(string text)
        {
            Regex objRegExp = new Regex("\n", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string strOutput = objRegExp.Replace(text, "");
            // Anything but ASCII letters, digits and underscore is dropped, so "my file-1.txt"
            // becomes "myfile1txt". This pass would also remove the newlines handled just above.
            objRegExp = new Regex("[^a-zA-Z0-9_]");
            return objRegExp.Replace(strOutput, "");
        }

        public static string GetLastNLines(string text, int n)
        {
            int newlines = 0;
            int countNL = text.Count(x => x == '\n');

            // With n or fewer '\n' characters the whole text is returned unchanged.
            if(countNL > n)
            {
                for(int i = text.Length - 1; i >= 0; i--)
                {
                    if(text[i] == '\n')
                    {
                        newlines++;
                        // The (n+1)th newline from the end marks the cut. For "a\nb\nc\n" with n =
                        // 1, newlines are found at indexes 5 and 3, so Substring(4) returns "c\n".
                        // A trailing newline therefore ends the last counted line.
                        if(newlines == (n + 1))
                        {
                            return text.Substring(i + 1);
                        }
                    }
                }
            }

            return text;
        }

        public static string[] SplitByteArrayIntoStrings(byte[] data, byte delimiter)
        {
            List<string> retList = new List<string>(100);
            int start = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == delimiter)
                {
                    // Each segment between delimiters is decoded as UTF-8 and stripped of CR and
                    // LF. Two delimiters in a row give an empty string. Bytes after the last
                    // delimiter are never added, so { 'a', 0, 'b' } with delimiter 0 gives only
                    // "a".
                    retList.Add(StripString(Encoding.UTF8.GetString(data, start, i - start)));
                    start = i + 1;
                }
            }
            return retList.ToArray();
        }

        public static string StripString(string s)
        {
            s = s.Replace("\n", "");
            s = s.Replace("\r", "");
            return s;
        }

        public static string ReadWebPage(string url)
        {
            string result = "";

            try
            {
                var request = WebRequest.Create(url);
                // The timeout is 6000 milliseconds. Any failure is logged under "Info" and leaves
                // result as "".
                request.Timeout = 6000;
                using (var response = request.GetResponse())
                {
                    using(var sr = new StreamReader(response.GetResponseStream()))
                    {
                        result = sr.ReadToEnd();
                    }
                }
            }
            catch(Exception ex)
            {
                Mivolix.Logging.LogFile.WriteToLogFile(DateTime.Now.ToString() + " - Exception '" + ex.Message + "' reading url '" + url + "'\n", "Info");
            }
            return result;
        }

        /// <summary>
        /// Tries to get own local IP addresses and own public IP
        /// </summary>
        /// <returns>Own IP addresses</returns>
        public static string[] GetMyOwnIPAddress()
        {
            List<string> result = new List<string>();
            string ip = "";
            
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach(var ipaddr in host.AddressList)
            {
                // Only IPv4 addresses of the local host are kept; IPv6 entries are skipped.
                if(ipaddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    result.Add(ipaddr.ToString());
                }
            }

            // Public addresses are added after the local ones and only if not already listed. If
            // both pages fail, the result holds only the local addresses.
            string htmlstr = ReadWebPage("http://checkip.dyndns.org/");
            ip = GetSubString(htmlstr, "<body>", "Address: ", "</body>");
            if(!string.IsNullOrEmpty(ip))
            {
                if(!result.Contains(ip))
                {
                    result.Add(ip);
                }
            }

            htmlstr = ReadWebPage("http://whatsmyip.net/");
            ip = GetSubString(htmlstr, "> Address is <", "value=\"", "\" />");
            if(!string.IsNullOrEmpty(ip))
            {
                if(!result.Contains(ip))
                {
                    result.Add(ip);
                }
            }

            return result.ToArray();
        }

        public static int FindPattern(byte[] source, byte[] pattern)
        {
            for (int i = 0; i < source.Length; i++)
            {
                // This naive scan compares up to pattern.Length bytes at each offset and returns
                // the first match. Near the end, Take yields fewer bytes, so SequenceEqual fails.
                // An empty pattern matches at 0 unless source is empty, in which case the result
                // is -1.
                if (source.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int FindPatternFromEnd(byte[] source, byte[] pattern)
        {
            // Scanning starts at the last offset where the whole pattern fits, so the last
            // occurrence is returned. If the pattern is longer than the source, the loop never
            // runs and the result is -1.
            for (int i = source.Length - pattern.Length; i >= 0; i--)
            {
                if (source.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
