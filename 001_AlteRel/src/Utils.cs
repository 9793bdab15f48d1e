/*
 * Static helpers for a program that talks to serial devices and writes its own logs: hex, binary
 * and ASCII conversions, check bytes, tolerant parsers, timezone-stamped log lines, log rotation,
 * directory moves, password-based AES encryption and fixed-width field formatting. Most helpers
 * are independent pure functions. Logging is the exception: LogMsg only queues a LogMsgStruct on a
 * shared queue, and one background thread drains it in order through WriteMessageToLog. That
 * method takes a per-file semaphore, rotates the file if it is too large, builds the line with
 * BuildLogLine and appends it. The log directory comes from static fields that are set on first
 * use of the class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Data.Sqlite;
using Dapper;
using System.Xml.Serialization;
using Newtonsoft.Json;



namespace AlteRel
{
    /// <summary>
    /// Every member is static; the readonly path fields below are set once, in textual order, when
    /// the class is first touched.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Runs GetApplicationDataDirectory in the static initializer, so on an OS other than
        /// Windows or Linux the first use of any Utils member throws a TypeInitializationException
        /// rather than the NotSupportedException itself.
        /// </summary>
        public static readonly string BASE_DIRECTORY = GetApplicationDataDirectory();
        /// <summary>
        /// Must stay below BASE_DIRECTORY: static field initializers run top to bottom, and moving
        /// this line above would combine with a still-null base path.
        /// </summary>
        public static readonly string PIE_DATA_DIRECTORY_NAME = Path.Combine(BASE_DIRECTORY, "PIE_Data");
        /// <summary>
        /// Log file names given to the logging methods are resolved relative to this folder.
        /// </summary>
        public static readonly string LOG_DIRECTORY_NAME = PIE_DATA_DIRECTORY_NAME + Path.DirectorySeparatorChar + "LOGS";

        /// <summary>
        /// Returns a new one-character string holding the ASCII ACK control code each time it is
        /// read.
        /// </summary>
        public static string ACK
        {
            get { return Convert.ToChar(0x06).ToString(); }
        }

        /// <summary>
        /// Returns a new one-character string holding the ASCII NAK control code, the negative
        /// counterpart of ACK.
        /// </summary>
        public static string NAK
        {
            get { return Convert.ToChar(0x15).ToString(); }
        }
        /// <summary>
        /// Expands each hex digit to exactly four bits, keeping leading zeros, so "A3" gives
        /// "10100011"; any non-hex character makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public static string HexStringToBinaryString(string hexstring)
        {
            string binaryval = string.Empty;
            foreach (char c in hexstring)
            {
                binaryval += Convert.ToString(Convert.ToInt32(c.ToString(), 16), 2).PadLeft(4, '0');
            }
            return binaryval;
        }

        /// <summary>
        /// Writes each UTF-16 code unit as at least two uppercase hex digits, so "AB" gives "4142";
        /// code units above 0xFF produce more than two digits and break the two-per-character
        /// layout.
        /// </summary>
        public static string CharStringToHexString(string chars)
        {
            string strCHAR = string.Empty;
            foreach (char ch in chars)
            {
                int diff = Convert.ToInt32(ch);
                strCHAR += string.Format("{0:X2}", diff);
            }
            return strCHAR;
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest as 32 uppercase hex characters.
        /// </summary>
        public static string MD5(string input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ASCII encoding replaces every non-ASCII character with '?', so strings that differ
            // only in such characters hash the same.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty list rather than throwing when the port names cannot be enumerated.
        /// </summary>
        public static List<string> getSerialPorts()
        {
            try
            {
                string[] strarr = SerialPort.GetPortNames();
                List<string> strlist = strarr.ToList();
                return strlist;
            }
            catch (Exception)
            {

                return new List<string>();
            }
        }
        /// <summary>
        /// Return codes let callers tell outcomes apart without exceptions: 0-255 is a received
        /// byte, -1 a read timeout, -2 any other failure such as a closed port.
        /// </summary>
        public static int GetSerialByte(SerialPort SP)
        {
            try
            {
                int readbyte = SP.ReadByte();
                return (readbyte);
            }
            catch (TimeoutException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -2;
            }
        }
        /// <summary>
        /// Writes the first size bytes to the console, printing 32-126 as characters and every
        /// other byte as its decimal value in brackets; size larger than buff.Length throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static void PrintBuffer(byte[] buff, string header, int size)
        {
            Console.Write("\n{0}: ", header);
            for (int i = 0; i < size; i++)
            {
                if ((buff[i] > 126) || (buff[i] < 32))
                {
                    Console.Write(" [{0}] ", buff[i]);
                }
                else
                {
                    Console.Write((char)buff[i]);
                }
            }
        }

        public static string XMLFromObject(object o)
        {
            try
            {
                // Indented output is only an intermediate form; the XmlDocument re-serializes it
                // without that layout.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented);

                // Replacements run longest first so a four-underscore run becomes "#" before the
                // shorter patterns can split it, for example "____text" to "#text" and "__id" to
                // "@id"; in the reverse order "____" would become "@@".
                json = json.Replace("____", "#");
                json = json.Replace("___", ":");
                json = json.Replace("__", "@");

                // DeserializeXmlNode needs the JSON to have a single root property; anything else
                // throws and the method returns an empty string.
                XmlDocument xmlDocument = (XmlDocument)JsonConvert.DeserializeXmlNode(json);
                string xml = string.Empty;
                if (xmlDocument != null)
                {
                    xml = xmlDocument.OuterXml;
                }
                // The declaration is prepended by hand because OuterXml does not include one; a
                // null document therefore yields the declaration alone.
                xml = ("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml);
                return xml;

            }
            catch
            {
                // Any serialization or XML conversion failure is reported only as an empty string.
                return string.Empty;
            }



        }



        /// <summary>
        /// Parses base-16 text with an optional "0x" or "0X" prefix, so "0x1F" gives 31; null,
        /// empty or whitespace gives 0, other invalid text throws FormatException.
        /// </summary>
        public static int HexStringToInt(string hexString)
        {
            // Trim any leading "0x" if present
            if (string.IsNullOrWhiteSpace(hexString))
                return 0;

            if (hexString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hexString = hexString.Substring(2);

            // Convert.ToInt32 with base 16 treats eight digits as a two's-complement pattern, so
            // "FFFFFFFF" gives -1 rather than throwing.
            return Convert.ToInt32(hexString, 16);
        }

        /// <summary>
        /// Reads a base-2 string as a character code, so "1000001" gives 'A'.
        /// </summary>
        public static char BinaryStringToChar(string binary)
        {
            int i = Convert.ToInt32(binary, 2);
            return Convert.ToChar(i);
        }
        /// <summary>
        /// Parse string to integer, 0 if it is not a valid integer
        /// </summary>
        /// <param name="sval"></param>
        /// <returns></returns>
        public static int ParseInt(string sval)
        {
            int val = 0;
            if (!int.TryParse(sval, out val))
            {
                val = 0;
            }
            return (val);
        }

        /// <summary>
        /// Same zero-on-failure rule as ParseInt, using the current culture; null or out-of-range
        /// text also gives 0.
        /// </summary>
        public static long ParseLong(string sval)
        {
            long val = 0L;
            if (!long.TryParse(sval, out val))
            {
                val = 0L;
            }
            return (val);
        }


        /// <summary>
        /// Culture-sensitive: the decimal separator follows the current culture, so "1.5" can parse
        /// differently on hosts with other settings; failure gives 0.
        /// </summary>
        public static decimal ParseDecimal(string sval)
        {
            decimal val = 0;
            if (!decimal.TryParse(sval, out val))
            {
                val = 0;
            }
            return (val);
        }


        /// <summary>
        /// Accepts any object: null gives 0, a boxed bool gives 1 or 0, and anything else is parsed
        /// from its ToString, so 3.5 gives 0 because "3.5" is not an integer.
        /// </summary>
        public static int ParseInt(object sval)
        {
            if (sval == null)
            {
                return (0);
            }
            if (sval is bool)
            {
                bool bval = (bool)sval;
                return bval ? 1 : 0; // return 1 for true else 0 for false
            }
            string nsval = sval.ToString();

            int val = 0;
            if (!int.TryParse(nsval, out val))
            {
                val = 0;
            }
            return (val);
        }

        /// <summary>
        /// Only the first character decides, case-insensitively: "1", "Yes", "True", "On" and any
        /// other string starting with 1, Y, T or O give true; everything else, including an empty
        /// string, gives false.
        /// </summary>
        public static bool ParseBoolean(string sval)
        {
            bool val = false;
            // The empty-string check comes before indexing so sval[0] cannot throw; a null sval
            // still throws NullReferenceException here.
            if (sval.Length < 1) return false;
            char ch = sval[0];
            switch (char.ToUpper(ch))
            {
                case '1':
                case 'Y':
                case 'T':
                case 'O':
                    val = true;
                    break;
                default:
                    val = false;
                    break;
            }
            return (val);
        }

        public static string GetGitHash()
        {
            return GitInfo.CommitHash;
        }

        // ======== Per-file locks keyed by full path ========
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> LogLocksMap =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys on the absolute path so relative and absolute spellings of one log share a single
        /// semaphore; the map is case-insensitive and entries are never removed.
        /// </summary>
        private static SemaphoreSlim GetOrCreateLock(string filename)
        {
            // GetFullPath resolves relative names against the current working directory, so
            // callers should pass the already-combined log path as WriteMessageToLog does.
            string key = Path.GetFullPath(filename);
            return LogLocksMap.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Writes a message to the console & log file.
        /// </summary>
        /// <param name="msg">Message text</param>
        /// <param name="file">Log file name or path</param>
        /// <param name="exc">Optional exception</param>
        /// <param name="version">App version or tag to prefix</param>
        public static void LogAndPrintMsg(string msg, string file, Exception exc = null, string version = "")
        {
            try
            {
                Console.WriteLine(msg);
                if (exc != null)
                    Console.WriteLine(exc.Message);
            }
            catch
            {
                // ignore console issues
            }

            // Queues with the current time, a timestamp, a trailing newline and a 25 MB rotation
            // limit; the console copy appears immediately while the file copy is written later by
            // the background thread.
            LogMsg(msg, file, exc, 0, DateTime.Now, true, true, 25, version);
        }


        private const int LOG_LOCK_SUCCESS = 0;
        private const int LOG_LOCK_NOT_FOUND = -1;
        private const int LOG_LOCK_ERROR = -2;
        /// <summary>
        /// Key size in bits; Keysize / 8 gives the 32-byte salt and AES key lengths used by the
        /// encryption helpers.
        /// </summary>
        private const int Keysize = 256;
        /// <summary>
        /// AES block size in bits; IVsize / 8 gives the 16-byte IV that sits after the salt in
        /// encrypted output.
        /// </summary>
        private const int IVsize = 128;
        /// <summary>
        /// PBKDF2 iteration count shared by Encrypt and Decrypt; changing it makes earlier
        /// ciphertexts undecryptable because the derived key changes.
        /// </summary>
        private const int DerivationIterations = 1000;
        /// <summary>
        /// Holds the arguments of one LogMsg call so the background thread can write it later
        /// exactly as requested.
        /// </summary>
        public struct LogMsgStruct
        {
            public string msg;
            public string file;
            public Exception exc;
            public int spacesbelow;
            public DateTime? t;
            public bool useTimeStamp;
            public bool autoNewLine;
            public int MaxFileSizeInMB;
            public string version;
            public LogMsgStruct(string msg, string file, Exception exc, int spacesbelow, DateTime? t, bool useTimeStamp, bool autoNewLine, int maxFileSizeInMB, string version = "")
            {
                this.msg = msg;
                this.file = file;
                this.exc = exc;
                this.spacesbelow = spacesbelow;
                this.t = t;
                this.useTimeStamp = useTimeStamp;
                this.autoNewLine = autoNewLine;
                this.MaxFileSizeInMB = maxFileSizeInMB;
                this.version = version;
            }
        }

        /// <summary>
        /// Shared between every LogMsg caller and the single writer thread; all access goes through
        /// lock (LogMsgQue), and it has no size limit.
        /// </summary>
        private static Queue<LogMsgStruct> LogMsgQue = new Queue<LogMsgStruct>();
        /// <summary>
        /// Null until the first LogMsg call; replaced whenever the previous writer thread is found
        /// dead.
        /// </summary>
        private static Thread LogMsgQueThread = null;
        /// <summary>
        /// Serializes the check-and-start of the writer thread so two first callers cannot both
        /// start one.
        /// </summary>
        private static Semaphore MasterLogLock = new Semaphore(1, 1);

        // Safer TZ lookups (US + UK + GMT)
        private static readonly Dictionary<string, (string abbrWin, string abbrDst)> _tzAbbrMap =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // Canonical IDs
                { "UTC",               ("UTC", "UTC") },
                { "Etc/UTC",           ("UTC", "UTC") },
                { "Etc/GMT",           ("GMT", "GMT") },

                // Prefer IANA (works on Linux + .NET 5+ Windows)
                { "America/New_York",  ("EST", "EDT") },
                { "America/Chicago",   ("CST", "CDT") },
                { "America/Denver",    ("MST", "MDT") },
                { "America/Los_Angeles",("PST","PDT") },
                { "America/Anchorage", ("AKST","AKDT") },
                { "Pacific/Honolulu",  ("HST", "HST") },
                // Arizona does not observe DST
                { "America/Phoenix",   ("MST", "MST") },
                { "US/Arizona",        ("MST", "MST") },

                // Alaska/Hawaii Windows IDs (safety on older hosts)
                { "Alaskan Standard Time", ("AKST", "AKDT") },
                { "Hawaiian Standard Time", ("HST", "HST") },

                // Classic Windows IDs (legacy hosts)
                { "Eastern Standard Time", ("EST", "EDT") },
                { "Central Standard Time", ("CST", "CDT") },
                { "Mountain Standard Time", ("MST", "MDT") },
                { "Pacific Standard Time", ("PST", "PDT") },

                // UK / GMT standard
                { "Europe/London",     ("GMT", "BST") },
                { "GMT Standard Time", ("GMT", "BST") },
            };

        /// <summary>
        /// Create logging thread
        /// </summary>
        private static void CreateLogQueThreadIfNeeded()
        {
            // Blocks other callers while checking and starting, so at most one writer thread is
            // started from here at a time; a thread that has died is replaced on the next LogMsg
            // call.
            MasterLogLock.WaitOne(); // aquire lock
            try
            {
                if ((LogMsgQueThread == null) || (LogMsgQueThread.IsAlive == false))
                {
                    LogMsgQueThread = new Thread(new ThreadStart(MessageQueueThreadFunc));
                    LogMsgQueThread.IsBackground = true;
                    LogMsgQueThread.Name = "UtilsLogWriter";
                    LogMsgQueThread.Start();
                }
            }
            finally
            {
                MasterLogLock.Release(); // release lock
            }
        }

        /// <summary>
        /// Runs forever on the background writer thread: it takes one queued message at a time and
        /// writes it, so lines reach each file in the order LogMsg queued them.
        /// </summary>
        private static void MessageQueueThreadFunc()
        {
            string strThreadName = "Utils MessageQueueThreadFunc";
            // This call itself goes through LogMsg and CreateLogQueThreadIfNeeded; it waits for
            // the starting thread to release MasterLogLock and then finds this thread alive, so no
            // second writer is created.
            LogThreadCreation(strThreadName);

            try
            {
                // The thread is a background thread, so messages still queued when the process
                // exits are not written.
                while (true)
                {
                    try
                    {
                        // Get one message from the queue
                        LogMsgStruct strmsg = default(LogMsgStruct);
                        bool msgfound = false;
                        // Only the dequeue is done under the queue lock; the file write happens
                        // after the lock is released so producers are not held up by disk I/O.
                        lock (LogMsgQue)
                        {
                            // When the queue is empty the thread polls every 10 ms instead of
                            // waiting on a signal.
                            if (LogMsgQue.Count > 0)
                            {
                                strmsg = LogMsgQue.Dequeue();
                                msgfound = true;
                            }
                            else
                            {
                                // Sleep 10ms
                                Thread.Sleep(10);
                                // continue leaves the lock block, releasing the queue lock before
                                // the next pass.
                                continue;
                            }
                        }
                        if (msgfound)
                        {
                            // Null message or file fields become empty strings here; an exception
                            // from one message is swallowed by the inner catch so the loop goes on
                            // to the next message.
                            WriteMessageToLog(strmsg.msg ?? "", strmsg.file ?? "", strmsg.exc, strmsg.spacesbelow, strmsg.t, strmsg.useTimeStamp, strmsg.autoNewLine, strmsg.MaxFileSizeInMB, strmsg.version);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            LogThreadDeletion(strThreadName);
        }

        /// <summary>
        /// Write message to log file
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="file"></param>
        /// <param name="exc"></param>
        /// <param name="spacesbelow"></param>
        /// <param name="t"></param>
        /// <param name="useTimeStamp"></param>
        /// <param name="autoNewLine"></param>
        /// <param name="MaxFileSizeInMB"></param>
        public static void WriteMessageToLog(string msg, string file, Exception exc = null,
                                                 int spacesbelow = 0, DateTime? t = null,
                                                 bool useTimeStamp = true, bool autoNewLine = true,
                                                 int MaxFileSizeInMB = 10, string version = "")
        {
            // Path.Combine returns file unchanged when it is already absolute, so callers may pass
            // a full path instead of a name inside the log folder.
            string full = Path.Combine(LOG_DIRECTORY_NAME, file);
            var gate = GetOrCreateLock(full);
            bool entered = false;

            try
            {
                // Waits up to five seconds for the per-file semaphore; on timeout the message is
                // dropped and only a note goes to standard error.
                entered = gate.Wait(5000);
                if (!entered)
                {
                    Console.Error.WriteLine($"Log lock timeout: {full}");
                    return;
                }


                // Recreated on every write so logging still works if the folder is deleted while
                // the program runs.
                Directory.CreateDirectory(LOG_DIRECTORY_NAME);

                // Rotation is checked before appending, so a file can grow past the limit by one
                // message before the next write moves it aside.
                RotateIfNeeded(full, MaxFileSizeInMB);

                string line = BuildLogLine(msg, exc, spacesbelow, t, useTimeStamp, autoNewLine, version);
                File.AppendAllText(full, line);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to write log: {ex.Message}");
            }
            finally
            {
                if (entered) gate.Release();
            }
        }

        // -------- Public entry point --------
        public static void LogMsg(string msg, string file, Exception exc = null, int spacesbelow = 0,
                              DateTime? t = null, bool useTimeStamp = true,
                              bool autoNewLine = true, int MaxFileSizeInMB = 25, string version = "")
        {
            // A null file name silently drops the message.
            if (file == null) return; // guard

            // --- keep your special-case pump logic ---
            if (msg.Contains("pump="))
            {
                // Pump routing: when the file name contains "c" followed by digits and a dash, and
                // the message holds "pump=N", the message goes to a per-pump file.
                var cxMatch = Regex.Match(file ?? "", @"c(\d+)-", RegexOptions.IgnoreCase);
                var pumpMatch = Regex.Match(msg, @"pump=(\d+)");

                if (cxMatch.Success && pumpMatch.Success)
                {
                    string cX = cxMatch.Groups[1].Value;
                    // Parsing to int and back strips leading zeros, so "pump=05" gives "5" and
                    // file "c2-trans.log" becomes "c2-trans-5.log".
                    string pumpNum = int.Parse(pumpMatch.Groups[1].Value).ToString();

                    // Skips the rename when the name already ends in "-N." so a name that already
                    // carries the pump number is not suffixed twice.
                    if (!Regex.IsMatch(file, @"-" + pumpNum + @"\."))
                    {
                        // Use your helper instead of inline edit
                        file = AppendPumpNumberToFileName(file, ParseInt(pumpNum));
                    }
                }
            }
            // --- end special-case ---

            // Ensure worker is running (your existing pattern)
            CreateLogQueThreadIfNeeded();

            // The struct is built before taking the queue lock so the lock is held only for the
            // enqueue.
            var item = new LogMsgStruct(msg, file, exc, spacesbelow, t, useTimeStamp, autoNewLine, MaxFileSizeInMB, version);
            lock (LogMsgQue)
            {
                LogMsgQue.Enqueue(item);
            }
        }

        /// <summary>
        /// Produces the full text for one log entry: optional blank line, "[version] " or a single
        /// space, optional timestamp, message, exception details, newline and extra blank lines.
        /// </summary>
        private static string BuildLogLine(
    string msg, Exception exc,
    int spacesbelow, DateTime? t,
    bool useTimeStamp, bool autoNewLine,
    string version)
        {
            string body = msg ?? string.Empty;

            // A leading newline in the message goes ahead of the prefix
            bool leadingNewLine = body.StartsWith("\n", StringComparison.Ordinal);
            // Example: msg "\nStarted" with version "1.2.3" gives a blank line, then "[1.2.3]
            // <timestamp> Started" and a newline.
            if (leadingNewLine)
                body = body.Substring(1);

            // Versions of two characters or fewer, such as "v1", are treated as absent and the
            // line starts with a single space instead.
            bool hasVersion = !string.IsNullOrEmpty(version) && version.Length > 2;

            // Drop a version tag already present in the message
            if (hasVersion)
                body = body.Replace("[" + version + "]", "").Trim();

            var sb = new StringBuilder(256);
            if (leadingNewLine)
                sb.AppendLine();

            // Prefix = "[version] " (or a single space) + "timestamp with TZ " (optional)
            if (hasVersion)
                sb.Append('[').Append(version).Append("] ");
            else
                sb.Append(' ');

            // When t is null the time of formatting is used, which is when the writer thread
            // reaches the message, not when LogMsg was called.
            if (useTimeStamp)
                sb.Append(FormatTimestampWithTimezone(t ?? DateTime.Now)).Append(' ');

            sb.Append(body);

            // Exception details go on their own lines after the message; a null StackTrace or
            // Source prints as an empty value.
            if (exc != null)
            {
                sb.AppendLine()
                  .Append("Exception -> ").AppendLine(exc.Message)
                  .Append("StackTrace: ").AppendLine(exc.StackTrace ?? "")
                  .Append("Source: ").AppendLine(exc.Source ?? "");
            }

            // Exactly one newline at EOL
            if (autoNewLine)
                sb.AppendLine();

            // Optional extra blank lines
            for (int i = 0; i < spacesbelow; i++)
                sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Rotates when the file is strictly larger than maxMb mebibytes; for the 25 MB default the
        /// limit is 26,214,400 bytes.
        /// </summary>
        private static void RotateIfNeeded(string full, int maxMb)
        {
            try
            {
                if (!File.Exists(full)) return;
                // The long literals force 64-bit arithmetic so large maxMb values do not overflow
                // int; zero or a negative maxMb makes any non-empty file rotate.
                long limit = maxMb * 1024L * 1024L;
                var fi = new FileInfo(full);
                if (fi.Length <= limit) return;

                // shift .bakN -> .bakN+1, keep max 5
                for (int i = 5; i >= 1; i--)
                {
                    string from = full + ".bak" + i;
                    string to = full + ".bak" + (i + 1);
                    if (File.Exists(from))
                    {
                        // Walking from 5 down to 1 frees each target before it is reused: .bak5 is
                        // deleted, .bak4 moves to .bak5, and so on until .bak1 moves to .bak2,
                        // keeping at most five backups.
                        if (i == 5) { File.Delete(from); continue; }
                        else if (File.Exists(to)) File.Delete(to);
                        File.Move(from, to);
                    }
                }

                string baknew = full + ".bak1";
                if (File.Exists(baknew)) File.Delete(baknew);
                // After the shift the live file becomes .bak1, and the next append creates a fresh
                // file.
                File.Move(full, baknew);
            }
            catch
            {
                /* ignore rotation errors */
            }
        }


        /// <summary>
        /// Builds an abbreviation from the first letters of the words in a long timezone name, used
        /// when no table entry matches.
        /// </summary>
        private static string Acronymize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            // Example: "Central European Standard Time" splits into four words; "Standard" and
            // "Time" are skipped, giving "CE".
            var parts = name.Split(new[] { ' ', '-', '/', '\\', '.' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder(parts.Length);

            foreach (var p in parts)
            {

                // skip common noise words
                var lower = p.ToLowerInvariant();
                // Noise words are compared lowercased so any capitalization of them is skipped.
                if (lower == "time" || lower == "standard" || lower == "daylight" ||
                    lower == "and" || lower == "summer" || lower == "saving" || lower == "savings")
                    continue;


                // take first ASCII letter only (prevents 'Gr', 'Mo' etc. sneaking in)
                char c = p[0];
                // Words starting with a non-letter, such as "(UTC+01:00)", add nothing; letters
                // are uppercased.
                if (c >= 'A' && c <= 'Z') sb.Append(c);
                else if (c >= 'a' && c <= 'z') sb.Append(char.ToUpperInvariant(c));
            }

            var full = sb.ToString();

            // friendly specializations
            if (name.Equals("GMT Standard Time", StringComparison.OrdinalIgnoreCase)) return "GMT";
            // These names are checked after the loop because the loop alone would reduce "GMT
            // Standard Time" to "G".
            if (name.Equals("Greenwich Mean Time", StringComparison.OrdinalIgnoreCase)) return "GMT";

            // never empty, keep it sane for user logs
            return string.IsNullOrEmpty(full) ? "UTC" : full;
        }
        /// <summary>
        /// Resolves a short name for the zone at a given moment by trying the map by zone Id, then
        /// by standard name, then by daylight name, and only then building an acronym.
        /// </summary>
        private static string GetTimeZoneAbbreviation(TimeZoneInfo tz, DateTimeOffset stamp)
        {
            // DST is judged from the stamp's local clock value; the map tuple then supplies the
            // standard or daylight abbreviation, for example EST or EDT for an Eastern zone.
            bool isDst = tz.IsDaylightSavingTime(stamp.DateTime);

            // 1) Exact ID override
            if (_tzAbbrMap.TryGetValue(tz.Id, out var exact))
                return isDst ? exact.abbrDst : exact.abbrWin;

            // 2) StandardName override (covers many IANA mappings like America/New_York -> "Eastern Standard Time")
            if (_tzAbbrMap.TryGetValue(tz.StandardName, out var bySName))
                return isDst ? bySName.abbrDst : bySName.abbrWin;

            // 3) DaylightName override (for US it's "Eastern Daylight Time", etc.)
            if (_tzAbbrMap.TryGetValue(tz.DaylightName, out var byDName))
                return isDst ? byDName.abbrDst : byDName.abbrWin;

            // 4) Fallback: acronymize the chosen long name (current behavior)
            var longName = isDst ? tz.DaylightName : tz.StandardName;
            // Falls back to an acronym of whichever long name is in effect, giving "UTC" when
            // nothing usable remains.
            return Acronymize(longName);
        }

        /// <summary>
        /// Output pattern is "yyyy-MM-dd HH:mm:ss.fff ±hh:mm ABBR", for example a time ending in
        /// "-05:00 EST", always with invariant-culture digits and separators.
        /// </summary>
        public static string FormatTimestampWithTimezone(DateTime? localTime = null)
        {
            DateTime now = localTime ?? DateTime.Now;
            TimeZoneInfo localZone = TimeZoneInfo.Local;
            // The offset is always taken from the machine's local zone, so the value is treated as
            // local time whatever its Kind.
            var offset = new DateTimeOffset(now, localZone.GetUtcOffset(now));
            var numeric = offset.ToString("zzz", CultureInfo.InvariantCulture); // ±hh:mm
            var abbrev = GetTimeZoneAbbreviation(localZone, offset);            // EST / EDT / UTC etc.

            // Example: 2025-09-25 14:52:10.231 -04:00 EDT
            return string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", offset, numeric, abbrev);
        }

        /// <summary>
        /// Adds all bytes with 8-bit wraparound, negates the sum and keeps the low seven bits; for
        /// 0x02, 0x31, 0x32 the sum is 0x65, its negation 0x9B, and the result 0x1B.
        /// </summary>
        public static byte calculateCheckDigit(byte[] bytes)
        {
            byte checkDigit = 0;
            // An empty array gives 0; a null array throws inside the try and is also reported as
            // 0.
            try
            {
                // Initialize the sum to the first byte of data
                bool first = true;
                foreach (byte b in bytes)
                {
                    if (first)
                    {
                        checkDigit = b;
                        first = false;
                    }
                    else
                    {
                        checkDigit += b;
                    }
                }
                // Calculate the two's complement
                checkDigit = (byte)(0 - checkDigit);

                // mask most-significant bit
                checkDigit = (byte)((checkDigit & (byte)0x7F));
            }
            catch (Exception)
            {
            }
            return checkDigit;
        }

        /// <summary>
        /// XOR of every byte; 0x31, 0x32, 0x33 gives 0x03 after two bytes and 0x30 at the end. An
        /// empty array gives 0 and a null array throws.
        /// </summary>
        public static byte calculateLRC(byte[] bytes)
        {
            byte checkDigit = 0;
            // Calculate the XOR of all bytes
            bool first = true;
            foreach (var b in bytes)
            {
                if (first)
                {
                    checkDigit = b;
                    first = false;
                }
                else
                {
                    checkDigit = (byte)(checkDigit ^ b);
                }
            }
            return (checkDigit);
        }

        /// <summary>
        /// Converts one hex digit of either case to 0-15 and returns false for anything else,
        /// leaving retVal at 0.
        /// </summary>
        private static bool GetHexCharAsByte(char ch, ref byte retVal)
        {
            retVal = 0;
            if ((ch >= '0') && (ch <= '9'))
            {
                retVal = (byte)(ch - '0');
                return (true);
            }
            else if ((ch >= 'a') && (ch <= 'f'))
            {
                retVal = (byte)(10 + (ch - 'a'));
                return (true);
            }
            else if ((ch >= 'A') && (ch <= 'F'))
            {
                retVal = (byte)(10 + (ch - 'A'));
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Accumulates hex digits four bits at a time, so "1A" gives 26; an empty string gives true
        /// with 0, and digits beyond the eighth shift the earliest ones out of the 32-bit value.
        /// </summary>
        public static bool GetHexStringAsUInt32(string str, ref uint retVal)
        {
            retVal = 0;
            foreach (char ch in str)
            {
                byte chval = 0;
                if (GetHexCharAsByte(ch, ref chval))
                {
                    retVal <<= 4;
                    retVal += chval;
                }
                else
                {
                    return (false);
                }
            }
            return (true);
        }

        // Returned the length of the null terminated string
        public static int strlen(char[] arr)
        {
            // Stops at the first NUL character as a C string would; an array without one counts in
            // full.
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == 0)
                    return (i);
            }
            return (arr.Length);
        }

        /// <summary>
        /// Uses only the low byte of theInt and adds each nibble to '0', so 0x25 gives "25";
        /// nibbles 10-15 become ':' through '?' rather than letters.
        /// </summary>
        public static string IntToAsciiHex(int theInt)
        {
            string s = "";
            char ch = (char)((((theInt & 0xF0) >> 4) + 48));
            s = s + ch;
            ch = (char)((theInt & 0x0F) + 48);
            s = s + ch;
            return (s);
        }

        /// <summary>
        /// Decodes each pair of hex digits into one character, so "4142" gives "AB"; odd-length
        /// input gives an empty string and a non-hex pair throws.
        /// </summary>
        public static string HexStringToCharString(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                return (string.Empty);
            }

            string s = string.Empty;

            for (int i = 0; i < hexString.Length / 2; i++)
            {
                string hexDigit = hexString.Substring(i * 2, 2);
                byte dec = byte.Parse(hexDigit, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                char ch = (char)dec;
                s = s + ch;
            }
            return s;
        }
        /// <summary>
        /// Returns uppercase hex with two digits per byte and no separators; null gives an empty
        /// string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] input)
        {
            try
            {
                if (input == null)
                {
                    return (string.Empty);
                }
                string output = string.Empty;
                foreach (byte c in input)
                {
                    output += c.ToString("X2");
                }
                return (output);
            }
            catch (Exception)
            {
                return (string.Empty);
            }
        }
        /// <summary>
        /// Replaces each ASCII control character, DEL and 0x80 with a bracketed name such as
        /// "[STX]" so protocol traffic can be read in logs; other characters pass through
        /// unchanged.
        /// </summary>
        public static string ExtractControlChars(string input)
        {
            try
            {
                string str = string.Empty;
                foreach (char ch in input)
                {
                    switch (ch)
                    {
                        case '\x0000':
                            str = str + "[NUL]";
                            break;

                        case '\x0001':
                            str = str + "[SOH]";
                            break;

                        case '\x0002':
                            str = str + "[STX]";
                            break;

                        case '\x0003':
                            str = str + "[ETX]";
                            break;

                        case '\x0004':
                            str = str + "[EOX]";
                            break;

                        case '\x0005':
                            str = str + "[ENQ]";
                            break;

                        case '\x0006':
                            str = str + "[ACK]";
                            break;

                        case '\a':
                            str = str + "[BEL]";
                            break;

                        case '\b':
                            str = str + "[BS]";
                            break;

                        case '\t':
                            str = str + "[TAB]";
                            break;

                        case '\n':
                            str = str + "[LF]";
                            break;

                        case '\v':
                            str = str + "[VT]";
                            break;

                        case '\f':
                            str = str + "[FF]";
                            break;

                        case '\r':
                            str = str + "[CR]";
                            break;

                        case '\x000e':
                            str = str + "[SO]";
                            break;

                        case '\x000f':
                            str = str + "[SI]";
                            break;

                        case '\x0010':
                            str = str + "[DLE]";
                            break;

                        case '\x0011':
                            str = str + "[DC1]";
                            break;

                        case '\x0012':
                            str = str + "[DC2]";
                            break;

                        case '\x0013':
                            str = str + "[DC3]";
                            break;

                        case '\x0014':
                            str = str + "[DC4]";
                            break;

                        case '\x0015':
                            str = str + "[NAK]";
                            break;

                        case '\x0016':
                            str = str + "[SYN]";
                            break;

                        case '\x0017':
                            str = str + "[ETB]";
                            break;

                        case '\x0018':
                            str = str + "[CAN]";
                            break;

                        case '\x0019':
                            str = str + "[EM]";
                            break;

                        case '\x001a':
                            str = str + "[SUB]";
                            break;

                        case '\x001b':
                            str = str + "[ESC]";
                            break;

                        case '\x001c':
                            str = str + "[FS]";
                            break;

                        case '\x001d':
                            str = str + "[GS]";
                            break;

                        case '\x001e':
                            str = str + "[RS]";
                            break;

                        case '\x001f':
                            str = str + "[US]";
                            break;

                        case '\x007f':
                            str = str + "[DEL]";
                            break;

                        case '\x0080':
                            str = str + "[PAD]";
                            break;

                        // Any input the switch does not name, including characters above 0x80, is
                        // copied as is; a null input throws inside the try and yields an empty
                        // string.
                        default:
                            str = str + ch;
                            break;
                    }
                }
                return (str);
            }
            catch (Exception)
            {
                return (string.Empty);
            }
        }
        /// <summary>
        /// Shows printable bytes as text and others as bracketed hex with spaces only at text
        /// boundaries; bytes 0x02, 'A', 'B', 0x03, 0x0D give "[02] AB [03][0D]".
        /// </summary>
        public static string GetComMixedAsciiHexString(byte[] comBuf)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < comBuf.Length)
            {
                byte b = comBuf[i];

                // Check if the byte is a text character:
                bool isTextCharacter = (b >= 32 && b <= 126);

                // If the byte is plain text, output the character:
                if (isTextCharacter)
                {
                    sb.Append((char)b);
                }
                else
                {
                    // Determine if the previous or next byte is a text character for spacing
                    bool previousIsText = i > 0 && (comBuf[i - 1] >= 32 && comBuf[i - 1] <= 126);
                    bool nextIsText = i < comBuf.Length - 1 && (comBuf[i + 1] >= 32 && comBuf[i + 1] <= 126);

                    // Insert spaces for clarity:
                    if (previousIsText && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    {
                        sb.Append(' '); // Insert space before hex if needed
                    }

                    sb.Append('[');
                    sb.Append(b.ToString("X2")); // Convert the byte to two-digit hex and append
                    sb.Append(']');

                    // No space is added between adjacent hex bytes, so runs of control codes stay
                    // compact.
                    if (nextIsText)
                    {
                        sb.Append(' '); // Insert space after hex if needed
                    }

                }
                i++;
            }

            // Return the final formatted string:
            return sb.ToString();
        }


        /// <summary>
        /// Returns true for any Unix-family PlatformID, which includes MacOSX, or when the raw
        /// platform value equals 128; the first check is covered by the switch but returns early.
        /// </summary>
        public static bool IsLinux()
        {
            PlatformID pid = System.Environment.OSVersion.Platform;

            if ((pid.ToString().Contains("Unix")) && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return (true);

            switch (pid)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return (true);
                default:
                    // Compares the raw enum value so an undefined PlatformID value is still
                    // recognised.
                    return ((int)pid == 128);
            }
        }
        /// <summary>
        /// Only active TCP listeners are checked, so a port used by an outgoing connection is still
        /// reported free; any error in the query reports the port as unavailable.
        /// </summary>
        public static bool isTCPPortAvailable(int port)
        {
            try
            {
                bool isAvailable = true;
                IPGlobalProperties ipGlobalProperties =
                  IPGlobalProperties.GetIPGlobalProperties();
                // Listeners on every local address count, so a port bound on any interface is
                // treated as taken.
                IPEndPoint[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
                foreach (IPEndPoint ep in tcpConnInfoArray)
                {
                    if (ep.Port == port)
                    {
                        isAvailable = false;
                        break;
                    }
                }
                return (isAvailable);
            }
            catch (Exception)
            {
                return (false);
            }
        }

        /// <summary>
        /// An empty OverrideLogMsg gives a standard line with the calling thread's managed ID
        /// padded to four characters; the entry is queued for "Threads.log" like any other message.
        /// </summary>
        public static void LogThreadCreation(string threadName, string OverrideLogMsg = "", string version = "")
        {
            string msg = OverrideLogMsg;
            if (OverrideLogMsg == "")
                msg = string.Format("Thread Created.  ID: {0} Name: {1}", Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(4), threadName);
            Utils.LogMsg(msg, $"Threads.log", null, 0, null, true, true, 25, version);
        }
        /// <summary>
        /// Must be called on the thread that is ending, since the ID comes from
        /// Thread.CurrentThread.
        /// </summary>
        public static void LogThreadDeletion(string threadName, string version = "")
        {
            string msg = string.Format("Thread Ended.    ID: {0} Name: {1}", Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(4), threadName);
            Utils.LogMsg(msg, $"Threads.log", null, 0, null, true, true, 25, version);
        }

        /// <summary>
        /// Decodes two hex digits per byte, so "0AFF" gives 0x0A, 0xFF; odd-length input gives an
        /// empty array and an invalid pair throws FormatException.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                return new byte[0];
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                HexAsBytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return HexAsBytes;
        }
        /// <summary>
        /// Reads eight hex digits as an IEEE 754 single-precision bit pattern and returns its value
        /// as a decimal.
        /// </summary>
        public static decimal Hex32toDec(string Hex32Input)
        {
            string result = "";
            ulong inputValue;
            // Unparsable text leaves result empty, which ParseDecimal turns into 0.
            bool passed = ulong.TryParse(Hex32Input, NumberStyles.HexNumber, null, out inputValue);

            if (passed)
            {
                double HEX32_MANTISSA_CONSTANT = Math.Pow(2, 23);

                // Bit 31 is the sign, bits 23-30 the exponent with its bias of 127 removed, and
                // bits 0-22 the fraction; "C0000000" has sign -1, exponent 128-127 = 1 and
                // fraction 0, giving -2.
                int sign = ((inputValue & 0x80000000) == 0) ? 1 : -1;
                int exponent = (int)(((inputValue & 0x7F800000)) >> 23) - 127;

                // mask off everything but the mantissa 
                // & convert to a 0-2 value shifted by 2^23 (mantissa 
                // constant)
                ulong mantissa = inputValue & 0x007FFFFF;
                double valueFloat;

                // A zero fraction means an exact power of two; otherwise the implicit leading 1 is
                // added back, so "3FC00000" gives (1 + 0.5) * 2^0 = 1.5.
                if (mantissa == 0)
                    valueFloat = sign * Math.Pow(2, exponent);
                else
                    valueFloat = sign * (1.0 + (mantissa / HEX32_MANTISSA_CONSTANT)) * Math.Pow(2, exponent);

                // The custom format avoids exponent notation so the text can be parsed as a
                // decimal.
                result = valueFloat.ToString("0.############################");
            }
            // Magnitudes beyond the range of decimal fail to parse and come back as 0.
            return ParseDecimal(result);
        }

        /// <summary>
        /// Cuts from the start so the first MAX_LEN characters are kept.
        /// </summary>
        public static string TruncateStringIfNeeded(string str, int MAX_LEN)
        {
            return (str.Length <= MAX_LEN) ? str : str.Substring(0, MAX_LEN);
        }
        public static int[] ParseIPAddr(string IPstr)
        {
            int[] IP = new int[4];
            int i = 0;
            bool valid = true;
            foreach (char c in IPstr)
            {
                if (i >= 4)
                {
                    valid = false;
                    break;
                }
                if (c == '.')
                {
                    i++;
                    continue;
                }
                if (IsInt(c) == false)
                {
                    valid = false;
                    break;
                }
                // No range check is applied, so a part like "300" is kept as 300.
                IP[i] *= 10;
                IP[i] += (c - '0');
            }
            if (valid)
                return (IP);
            for (int j = 0; j < 4; j++)
                IP[j] = 0;
            return (IP);
        }

        public static bool IsInt(char ch)
        {
            if ((ch >= '0') && (ch <= '9'))
                return (true);
            return (false);
        }
        /// <summary>
        /// Returns the SHA-256 hash as 64 lowercase hex characters, or an empty string when the
        /// file cannot be opened or read.
        /// </summary>
        public static string FileCheckSumSHA2(string filepath)
        {
            try
            {
                string checkSum = string.Empty;
                // FileShare.ReadWrite lets a file still open for writing elsewhere be hashed
                // instead of failing.
                using (FileStream fileStream = new FileInfo(filepath).Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        fileStream.Position = 0;
                        byte[] hashValue = SHA256.Create().ComputeHash(fileStream);
                        checkSum = BitConverter.ToString(hashValue).Replace("-", String.Empty).ToLower();
                    }
                    catch (IOException)
                    {
                    }
                }
                return (checkSum);
            }
            catch
            {
                return (string.Empty);
            }
        }

        /// <summary>
        /// True only for bytes 32-126, the same printable range the buffer formatters use.
        /// </summary>
        public static bool IsPrintableAscii(byte b)
        {
            if ((b < 32) || (b > 126))
                return (false);
            return (true);
        }


        

 

        /// <summary>
        /// Move contents of directory to other directory
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dst"></param>
        /// <param name="LOGFILE"></param>
        /// <param name="olddir"></param>
        /// <param name="updatedir"></param>
        /// <param name="ignoredDirectory"></param>
        /// <returns></returns>
        public static bool MoveDirContents(string source, string dst, string LOGFILE,
                                            string olddir = "", string updatedir = "",
                                            string ignoredDirectory = "")
        {
            // Moves files first, then subdirectories; any exception stops the move and returns
            // false, leaving the items already moved at dst.
            try
            {
                DirectoryInfo sourceDir = new DirectoryInfo(source);
                FileInfo[] arrFI = sourceDir.GetFiles();
                DirectoryInfo[] arrDI = sourceDir.GetDirectories();

                if (!Directory.Exists(dst))
                {
                    Directory.CreateDirectory(dst);
                }

                // Files skipped: the named log file, anything whose name contains "config.xml",
                // and .txt files another process has open.
                foreach (var fi in arrFI)
                {
                    // Do not move current log file (cannot move file that belongs to this app)
                    if (fi.Name == LOGFILE.Trim())
                    {
                        continue;
                    }

                    // Do not move config file
                    if (fi.Name.Contains("config.xml"))
                    {
                        continue;
                    }

                    // IsFileInUse is asked only for .txt files, so files with other extensions are
                    // moved even when open.
                    if (fi.Extension == ".txt")
                    {
                        if (Utils.IsFileInUse(fi.FullName))
                        {
                            continue;
                        }
                    }

                    // The log line is queued before the .zip check, so .zip files are logged as
                    // moving but stay in the source.
                    Utils.LogMsg("Moving File " + fi.Name + " to " + dst, LOGFILE);

                    // An existing directory or file with the same name at dst is removed first so
                    // Directory.Move does not fail on an existing target.
                    if (fi.Extension != ".zip")
                    {
                        // Delete destination directory of same name
                        if (System.IO.Directory.Exists(dst + Path.DirectorySeparatorChar + fi.Name))
                        {
                            Utils.DeleteDirectory(dst + Path.DirectorySeparatorChar + fi.Name, LOGFILE);
                        }

                        // Delete destination file of same name
                        if (File.Exists(dst + Path.DirectorySeparatorChar + fi.Name))
                        {
                            File.Delete(dst + Path.DirectorySeparatorChar + fi.Name);
                        }

                        // Move item to destination
                        System.IO.Directory.Move(source + Path.DirectorySeparatorChar + fi.Name, dst + Path.DirectorySeparatorChar + fi.Name);
                    }
                }

                // dst, olddir and updatedir are compared by full path so they are left in place
                // when they sit inside the source tree.
                DirectoryInfo dir = new DirectoryInfo(dst);
                DirectoryInfo dirold = string.IsNullOrEmpty(olddir) ? null : new DirectoryInfo(olddir);
                DirectoryInfo dirupdate = string.IsNullOrEmpty(updatedir) ? null : new DirectoryInfo(updatedir);

                foreach (var diSourceSubDir in arrDI)
                {
                    if (diSourceSubDir.FullName == dir.FullName)
                        continue;
                    if (dirupdate != null && diSourceSubDir.FullName == dirupdate.FullName)
                        continue;
                    if (dirold != null && diSourceSubDir.FullName == dirold.FullName)
                        continue;
                    // ignoredDirectory is compared as an exact string, so it must be given as the
                    // same full path DirectoryInfo reports.
                    if (diSourceSubDir.FullName == ignoredDirectory)
                        continue;

                    // Delete destination directory of same name
                    if (System.IO.Directory.Exists(dst + Path.DirectorySeparatorChar + diSourceSubDir.Name))
                    {
                        Utils.DeleteDirectory(dst + Path.DirectorySeparatorChar + diSourceSubDir.Name, LOGFILE);
                    }
                    Utils.LogMsg(source + Path.DirectorySeparatorChar.ToString() + diSourceSubDir.Name + " to " + dst + Path.DirectorySeparatorChar.ToString() + diSourceSubDir.Name, LOGFILE);

                    // Move item to destination
                    System.IO.Directory.Move(source + Path.DirectorySeparatorChar + diSourceSubDir.Name, dst + Path.DirectorySeparatorChar + diSourceSubDir.Name);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes a tree bottom-up and never throws; a failure is queued to LOGFILE with the
        /// exception.
        /// </summary>
        public static void DeleteDirectory(string path, string LOGFILE)
        {
            try
            {
                if (!Directory.Exists(path))
                    return;

                // Subfolders are removed depth-first before their parent.
                foreach (var subFolder in Directory.GetDirectories(path))
                {
                    DeleteDirectory(subFolder, LOGFILE);
                }

                // An IOException or UnauthorizedAccessException gets one immediate retry; a second
                // failure reaches the outer catch and is logged.
                try
                {
                    Directory.Delete(path, true);
                }
                catch (IOException)
                {
                    Directory.Delete(path, true);
                }
                catch (UnauthorizedAccessException)
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception exc)
            {
                Utils.LogMsg("Deleting " + path, LOGFILE, exc);
            }
        }
        /// <summary>
        /// Reports true when exclusive read access fails with an IOException; other exceptions,
        /// such as access denied, propagate to the caller.
        /// </summary>
        public static bool IsFileInUse(string fileName)
        {
            var isLocked = false;

            try
            {
                // FileMode.OpenOrCreate means a missing path is created as an empty file and
                // reported as not in use.
                var stream = File.Open(fileName, FileMode.OpenOrCreate, System.IO.FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                isLocked = true;
            }

            return isLocked;
        }
        /// <summary>
        /// Decodes hex pairs through GetHexVal, which does not validate digits; odd-length input
        /// throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // i << 1 is the index of the pair's high digit and (i << 1) + 1 its low digit;
                // "3F" gives (3 << 4) + 15 = 63.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Same layout as PrintBuffer but returned as a string with hex in brackets; len must not
        /// exceed arr.Length.
        /// </summary>
        public static string GetPrintableString(byte[] arr, int len)
        {
            string str = "";
            for (int i = 0; i < len; i++)
            {
                byte by = arr[i];
                if (IsCharPrintable((char)by))
                {
                    str = str + (char)by;
                }
                else
                {
                    str = str + " [" + by.ToString("X2") + "] ";
                }
            }
            return (str);
        }


        public static bool IsCharPrintable(char ch)
        {
            if (ch < 32)
                return (false);
            if (ch > 126)
                return (false);
            return (true);
        }
        /// <summary>
        /// Relies on ASCII order: digits are below 58, uppercase A-F below 97, so 'B' gives 66 - 55
        /// = 11 and 'b' gives 98 - 87 = 11; other characters produce values outside 0-15.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            int val = (int)hex;
            // Maps '0'-'9', 'A'-'F' and 'a'-'f' with one subtraction each, without branching per
            // letter.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        /// <summary>
        /// Reformats an XML string with indentation; malformed XML gives an empty string.
        /// </summary>
        public static string PrintXML(string xml)
        {
            string result = "";
            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();
            try
            {
                document.LoadXml(xml);
                writer.Formatting = System.Xml.Formatting.Indented;
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();
                mStream.Position = 0;
                // The stream is rewound first so the reader starts at the beginning of what the
                // XmlTextWriter wrote.
                StreamReader sReader = new StreamReader(mStream);
                string formattedXml = sReader.ReadToEnd();
                result = formattedXml;
            }
            catch (XmlException)
            {
            }
            writer.Close();
            mStream.Close();

            return result;
        }
        /// <summary>
        /// Ampersand is replaced first so the entities added afterwards are not escaped again.
        /// </summary>
        public static string XmlEscape(string unescaped)
        {
            string RetVal = unescaped.Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
            return (RetVal);
        }
        /// <summary>
        /// Reverses the five entities written by XmlEscape; other entities and numeric references
        /// are left as they are.
        /// </summary>
        public static string XmlUnescape(string escaped)
        {
            string RetVal = escaped.Replace("&amp;", "&")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'");
            return (RetVal);
        }

        /// <summary>
        /// Returns the last len characters; a len larger than the string, a negative len or a null
        /// string throws inside the try and gives an empty string.
        /// </summary>
        public static string stringright(string v, int len)
        {
            try
            {
                return (v.Substring(v.Length - len, len));
            }
            catch
            {
                return (string.Empty);
            }
        }
        /// <summary>
        /// Reverses UTF-16 code units, so characters made of surrogate pairs come out split; null
        /// returns null.
        /// </summary>
        public static string ReverseString(string text)
        {
            if (text == null) return null;

            char[] array = text.ToCharArray();
            Array.Reverse(array);
            return new String(array);
        }

        /// <summary>
        /// Supplies the 32-byte salt that Encrypt stores at the front of its output.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[(Keysize / 8)]; // 32 Bytes will give us 256 bits.

            using (var rngCsp = RandomNumberGenerator.Create())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }


        /// <summary>
        /// Derives a 32-byte AES key with PBKDF2-SHA512 over 5000 iterations, using a freshly
        /// generated salt that is not returned to the caller.
        /// </summary>
        public static byte[] DeriveKey(string passPhrase)
        {
            var hashName = HashAlgorithmName.SHA512;
            var salt = Generate256BitsOfRandomEntropy();

            using (var password = new Rfc2898DeriveBytes(passPhrase, salt, 5000, hashName))
            {
                return password.GetBytes(Keysize / 8); // 256-bit key for AES
            }
        }


        /// <summary>
        /// Supplies the 16-byte AES IV, freshly random for each encryption.
        /// </summary>
        private static byte[] Generate128BitsOfRandomEntropy()
        {
            var randomBytes = new byte[(IVsize / 8)];
            using (var rngCsp = RandomNumberGenerator.Create())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }
        /// <summary>
        /// Output is Base64 of salt (32 bytes), IV (16 bytes) and ciphertext, which is the layout
        /// Decrypt reads.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate128BitsOfRandomEntropy();

            // Always pads with 1 to 16 NUL characters to a multiple of 16; "hello" gets 11, a
            // 16-character string gets 16. Decrypt trims these NULs off again.
            var incbytes = 16 - (plainText.Length % 16);
            plainText = plainText.PadRight(plainText.Length + incbytes, '\0');

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            var hashName = HashAlgorithmName.SHA512;

            // Derive a new Password using PBKDF2 with HMACSHA512 
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations, hashName))
            {
                // PBKDF2 with HMAC-SHA512 over DerivationIterations yields the 32-byte key;
                // Decrypt repeats this with the salt it reads back.
                var keyBytes = password.GetBytes(Keysize / 8);

                using (var symmetricKey = Aes.Create())
                {
                    symmetricKey.KeySize = Keysize;
                    symmetricKey.BlockSize = IVsize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    symmetricKey.IV = ivStringBytes;
                    symmetricKey.Key = keyBytes;

                    using (var encryptor = symmetricKey.CreateEncryptor(symmetricKey.Key, symmetricKey.IV))
                    {
                        using (MemoryStream memStream = new())
                        {
                            using (CryptoStream cryptoStream = new(memStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();

                                // Get encrypted array of bytes.
                                var cipherTextBytes = saltStringBytes;
                                // Example: "hello" pads to 16 bytes, PKCS7 adds a full block
                                // giving 32 cipher bytes, so 32 + 16 + 32 = 80 bytes become 108
                                // Base64 characters.
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memStream.ToArray()).ToArray();

                                memStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            } // end of using(var password = new Rfc2898DeriveBytes(...
        }
        /// <summary>
        /// Inverse of Encrypt; bad Base64, a short input, a wrong passphrase or damaged data that
        /// fails padding all return an empty string.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            try
            {
                // Get the complete stream of bytes that represent:
                // [32 bytes of Salt] + [16 bytes of IV] + [n bytes of CipherText]
                var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
                var saltBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
                // Get the IV bytes by extracting the next 16 bytes from the supplied cipherText bytes.
                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(IVsize / 8).ToArray();
                // Get the actual cipher text bytes by removing the first 48 bytes from the cipherText string.
                var cipherTextBytes = cipherTextBytesWithSaltAndIv
                    .Skip((Keysize / 8) + (IVsize / 8))
                    .Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) + (IVsize / 8)))
                    .ToArray();

                var hashName = HashAlgorithmName.SHA512;

                // The key is rebuilt from the stored salt, so the same passphrase and iteration
                // count are required.
                using (var password = new Rfc2898DeriveBytes(passPhrase, saltBytes, DerivationIterations, hashName))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);

                    using (var symmetricKey = Aes.Create())
                    {
                        symmetricKey.KeySize = Keysize;
                        symmetricKey.BlockSize = IVsize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        symmetricKey.IV = ivStringBytes;
                        symmetricKey.Key = keyBytes;

                        using (var decryptor = symmetricKey.CreateDecryptor(symmetricKey.Key, symmetricKey.IV))
                        {
                            using (MemoryStream memStream = new(cipherTextBytes))
                            {
                                using (CryptoStream cryptoStream = new(memStream, decryptor, CryptoStreamMode.Read))
                                {
                                    byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                    // The buffer is as long as the ciphertext, which is always at
                                    // least the plaintext length; decryptedByteCount is smaller
                                    // because PKCS7 padding is removed.
                                    var decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, throwOnEndOfStream: false);
                                    memStream.Close();
                                    cryptoStream.Close();
                                    // Trailing NULs from Encrypt's padding are removed, so
                                    // plaintext that itself ended in NUL characters loses them as
                                    // well.
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd('\0');

                                }
                            }
                        }
                    }
                } // end of using(var password = new Rfc2898DeriveBytes(...              
            }
            catch (Exception)
            {
                return (string.Empty);
            }
        }

        /// <summary>
        /// Inserts a line break after the first whitespace once at least maxCharsInLine characters
        /// have passed; with a limit of 5, "aaa bbbbbb cc" breaks after "bbbbbb ", and words longer
        /// than the limit are never split.
        /// </summary>
        public static string BreakLine(string text, int maxCharsInLine)
        {
            int counter = 0;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char cur = text[i];
                sb.Append(cur);
                counter++;
                // The break goes after the whitespace character, so the space stays at the end of
                // the line.
                if (counter >= maxCharsInLine && char.IsWhiteSpace(cur))
                {
                    sb.AppendLine();
                    counter = 0;
                }
            }
            return sb.ToString();

        }

        /// <summary>
        /// Replaces every non-empty TrackData attribute on Track and Tracks elements in the given
        /// namespace with its Encrypt output.
        /// </summary>
        public static string EncryptTrackNodes(string xml)
        {
            try
            {
                XDocument doc = XDocument.Parse(xml);
                // One GUID string is the passphrase for every attribute in this call and is
                // discarded when the method returns.
                Guid guid = Guid.NewGuid();

                // Encrypt TrackData attributes
                foreach (var tracksElement in doc.Descendants(XName.Get("Tracks", "http://tempuri.org/TerminalCommands.xsd")))
                {
                    var trackDataAttr = tracksElement.Attribute("TrackData");
                    if (trackDataAttr != null && !string.IsNullOrEmpty(trackDataAttr.Value))
                    {
                        trackDataAttr.Value = Utils.Encrypt(trackDataAttr.Value, guid.ToString());
                    }
                }

                // Encrypt Track attributes
                foreach (var trackElement in doc.Descendants(XName.Get("Track", "http://tempuri.org/TerminalCommands.xsd")))
                {
                    var trackDataAttr = trackElement.Attribute("TrackData");
                    if (trackDataAttr != null && !string.IsNullOrEmpty(trackDataAttr.Value))
                    {
                        trackDataAttr.Value = Utils.Encrypt(trackDataAttr.Value, guid.ToString());
                    }
                }

                // XDocument.ToString omits any XML declaration.
                return doc.ToString();
            }
            catch (Exception ex)
            {
                Utils.LogMsg($"XML Encryption failed: {ex.Message}", "xml-encryption-error.log");
                // On a parse or encryption failure the error is queued to a log and the input is
                // returned unchanged.
                return xml;
            }
        }
        /// <summary>
        /// Encrypts track data first, then returns indented XML with the declaration on its own
        /// line when the parsed document has one; any failure returns the input unchanged.
        /// </summary>
        public static string FormatXml(string xml)
        {
            try
            {
                string encryptedXML = Utils.EncryptTrackNodes(xml);
                XDocument doc = XDocument.Parse(encryptedXML);
                string formatted = doc.Declaration != null
                    ? doc.Declaration.ToString() + Environment.NewLine + doc.ToString()
                    : doc.ToString();
                return formatted;
            }
            catch (Exception ex)
            {
                Utils.LogMsg($"XML Formatting failed: {ex.Message}", "xml-format-error.log");
                return xml;
            }
        }
        

        /// <summary>
        /// Searches only the direct children, matching names case-insensitively, and returns the
        /// first match's text or null when there is none.
        /// </summary>
        public static string GetNodeValue(XmlNode parentNode, string nodeName)
        {
            var node = parentNode.ChildNodes.Cast<XmlNode>()
                .FirstOrDefault(n => string.Equals(n.Name, nodeName, StringComparison.OrdinalIgnoreCase));

            return node != null && node.InnerText != null ? node.InnerText : null;
        }

        /// <summary>
        /// Null gives valueIfNull; otherwise the object's own ToString, or valueIfNull if that
        /// returns null.
        /// </summary>
        public static string Coalesce(object sval, string valueIfNull = "")
        {
            if (sval == null)
            {
                return valueIfNull;
            }
            else return (sval.ToString() ?? valueIfNull);
        }


        /// <summary>
        /// Parses ToString output with the current culture; null or unparsable input gives null
        /// instead of throwing.
        /// </summary>
        public static DateTime? ParseDateTime(object sval)
        {
            try
            {
                if (sval == null)
                {
                    return null;
                }
                DateTime dval = DateTime.Parse(sval.ToString() ?? string.Empty);
                return dval;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// One byte per character; Convert.ToByte throws OverflowException for any character above
        /// 255.
        /// </summary>
        public static byte[] StringToByteArray(string source)
        {
            byte[] b = new byte[source.Length];
            int i = 0;
            foreach (char c in source)
                b[i++] = Convert.ToByte((int)c);
            return b;
        }

        /// <summary>
        /// Left-pads with zeros to a multiple of eight bits, then writes two hex digits per byte:
        /// "101" gives "05" and nine ones give "01FF"; null or empty is returned unchanged.
        /// </summary>
        public static string BinaryStringToHexString(string binarystring)
        {
            if (string.IsNullOrEmpty(binarystring))
                return binarystring;

            StringBuilder result = new StringBuilder(binarystring.Length / 8 + 1);

            // Despite the variable name this is the remainder modulo 8, the bit count of the
            // incomplete leading byte.
            int mod4Len = binarystring.Length % 8;
            if (mod4Len != 0)
            {
                // pad to length multiple of 8
                binarystring = binarystring.PadLeft(((binarystring.Length / 8) + 1) * 8, '0');
            }

            for (int i = 0; i < binarystring.Length; i += 8)
            {
                string eightBits = binarystring.Substring(i, 8);
                result.AppendFormat("{0:X2}", Convert.ToByte(eightBits, 2));
            }

            return result.ToString();
        }




        /// <summary>
        /// Picks the shared application-data folder per OS: Windows uses the common application
        /// data special folder and Linux a fixed folder under /var/lib.
        /// </summary>
        public static string GetApplicationDataDirectory()
        {
            string dataDirectory;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows, C:\ProgramData\FuelDirect2
                dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FuelDirect2");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux, /var/lib/FuelDirect2
                dataDirectory = Path.Combine("/var/lib", "FuelDirect2");
            }
            else
            {
                // This exception surfaces through the BASE_DIRECTORY initializer, so unsupported
                // platforms fail on the first use of the class.
                throw new NotSupportedException("Unsupported OS");
            }

            return dataDirectory;
        }

        /// <summary>
        /// Inserts "-N" before the extension and keeps any directory, so "logs/c1-x.log" with 3
        /// gives "logs/c1-x-3.log"; on any path error the name is returned unchanged.
        /// </summary>
        private static string AppendPumpNumberToFileName(string file, int pumpNumber)
        {
            try
            {
                string? directory = Path.GetDirectoryName(file) ?? "";
                string extension = Path.GetExtension(file);
                string baseName = Path.GetFileNameWithoutExtension(file);

                string newFileName = $"{baseName}-{pumpNumber}{extension}";

                return Path.Combine(directory, newFileName);
            }
            catch
            {
                return file;
            }
        }


        /// <summary>
        /// Lists, for each active non-loopback interface, every IPv4 address with its mask and its
        /// network address.
        /// </summary>
        public static IEnumerable<(IPAddress Network, IPAddress Mask, IPAddress LocalIP)> GetIPv4Subnets()
        {
            var results = new List<(IPAddress, IPAddress, IPAddress)>();

            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                // skip down interfaces and loopback
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var ipProps = ni.GetIPProperties();
                foreach (var ua in ipProps.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue; // IPv4 only
                    if (ua.IPv4Mask == null) continue; // need mask

                    var ip = ua.Address;
                    var mask = ua.IPv4Mask;

                    // compute network: IP AND mask
                    byte[] ipBytes = ip.GetAddressBytes();
                    byte[] maskBytes = mask.GetAddressBytes();
                    byte[] netBytes = new byte[4];

                    // The network is a bytewise AND with the mask: bytes under a 255 mask byte
                    // pass through and bytes under a 0 mask byte become 0.
                    for (int i = 0; i < 4; i++)
                        netBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);

                    var network = new IPAddress(netBytes);

                    results.Add((network, mask, ip));
                }
            }

            return results;
        }


        // --- Parse helpers ---
        public static int ParseFixedWidthInt(string s, int start, int width)
            => int.Parse(s.AsSpan(start, width), NumberStyles.None, CultureInfo.InvariantCulture);

        /// <summary>
        /// NumberStyles.None accepts only digits, so no sign, spaces or separators are allowed;
        /// ParseFixedWidthInt works the same way, and reading 5 characters from index 2 of
        /// "AB00123XY" gives 123. A range past the end of s throws.
        /// </summary>
        public static long ParseFixedWidthLong(string s, int start, int width)
            => long.Parse(s.AsSpan(start, width), NumberStyles.None, CultureInfo.InvariantCulture);

        // --- Binder helpers (param -> fixed-width string) ---
        public static string ToFixedWidthInt(int value, int width)
            => value.ToString("D" + width.ToString(CultureInfo.InvariantCulture),
                             CultureInfo.InvariantCulture);

        /// <summary>
        /// "D" plus the width left-pads with zeros, so 42 at width 5 gives "00042"; longer values
        /// are not truncated and negatives keep a leading '-'.
        /// </summary>
        public static string ToFixedWidthLong(long value, int width)
            => value.ToString("D" + width.ToString(CultureInfo.InvariantCulture),
                             CultureInfo.InvariantCulture);

        // ---------- Scale / pad helpers ----------
        public static long Scaled(decimal v, int dp) => (long)Math.Round(v * (decimal)Math.Pow(10, dp));
        /// <summary>
        /// Zero-pads to six characters without truncating, so 42 gives "000042" and a seven-digit
        /// value stays seven digits; P10 and P3 follow the same rule with widths 10 and 3.
        /// </summary>
        public static string P6(long v) => v.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0');
        public static string P10(long v) => v.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
        public static string P3(int v) => v.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0');



    }
}
