/*
 * Static helpers for logging, file reading and writing, setting the clock and converting base64,
 * gzip and XML. Most helpers catch their exceptions and report through a bool result and a ref
 * error string, while the log and clock helpers fail silently. The block writer keeps its open
 * BinaryWriter in the caller's ref variable between calls, so a run of calls ends only with a last
 * block or an error, either of which closes it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace Utils
{
    /// <summary>
    /// File, log and conversion helpers. File readers decrypt what SecurityUtility encrypted.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Held around each append so that threads of this process write one line at a time; other
        /// processes are not held off.
        /// </summary>
        static readonly object logLock = new object();

        /// <summary>
        /// Logs to logInfo's file; with bCollect, and collecting on, the text is also added to
        /// the info text handed back to the caller.
        /// </summary>
        public static void FileWriteToLog(LogInfo logInfo, string text, bool bCollect)
        {
            if (logInfo == null)
                return;
            // Text is collected only when both the call and logInfo ask for it; the file gets it
            // either way.
            if (bCollect && logInfo.bCollect)
                logInfo.m_InfoText += text + "\r\n";
            FileWriteToLog(logInfo.LogFile, text);
        }

        public static void FileWriteToLog(string logFile, string text)
        {
            if (string.IsNullOrEmpty(logFile))
                return;
            // Any failure, such as a locked file or a missing folder, drops the line instead of
            // throwing to the caller.
            try
            {
                lock (logLock)
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Moves the log aside, with the time in its name, once it passes maxSize bytes.
        /// </summary>
        public static void CheckMaxFileSize(string logFile, long maxSize)
        {
            try
            {
                // A missing file, or one of maxSize bytes or fewer, stays as it is.
                if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile) || new FileInfo(logFile).Length <= maxSize)
                    return;
                string ext = Path.GetExtension(logFile);
                // The time goes before the extension, so 'app.log' becomes 'app_' plus a 14-digit
                // time plus '.log'. A second roll in the same second finds that name taken, the
                // move throws, and the log stays in place.
                File.Move(logFile, logFile.Substring(0, logFile.Length - ext.Length) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ext);
            }
            catch { }
        }

        public static bool FileRead(string path, ref string data)
        {
            try
            {
                // Any failure in reading or decrypting gives false and leaves data unchanged.
                data = Encoding.UTF8.GetString(PRUtility.SecurityUtility.ReadAshEMVFile(path));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool FileWrite(string path, bool append, string data, ref string err)
        {
            try
            {
                if (append)
                    File.AppendAllText(path, data);
                else
                    File.WriteAllText(path, data);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes one block through bw, opening it when null; the last block closes it.
        /// </summary>
        public static bool FileWrite(string path, bool append, byte[] data, ref string err, ref BinaryWriter bw, bool bLastBlock)
        {
            try
            {
                // Only the first call opens the file, so append matters only then: Append adds to
                // an existing file, and Create truncates it.
                if (bw == null)
                    bw = new BinaryWriter(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write));
                bw.Write(data);
                if (bLastBlock)
                {
                    bw.Close();
                    bw = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                // On failure the writer is dropped, so the next call opens the file again and
                // truncates it unless append is set.
                if (bw != null)
                    bw.Close();
                bw = null;
                return false;
            }
        }

        public static bool FileWriteLine(string path, bool append, string line, ref StreamWriter sw, ref string err)
        {
            try
            {
                // sw stays open after each line and nothing here closes it; lines reach the file
                // when the caller flushes or closes it.
                if (sw == null)
                    sw = new StreamWriter(path, append);
                sw.WriteLine(line);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public static long GetFileSize(string path)
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        /// <summary>
        /// Overwrites the file with zeros, then deletes it.
        /// </summary>
        public static void WipeFile(string path, ref string err)
        {
            try
            {
                if (!File.Exists(path))
                    return;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                    fs.Write(new byte[fs.Length], 0, (int)fs.Length);
                    // Flush(true) pushes the zeros past the system cache to the disk before the
                    // delete.
                    fs.Flush(true);
                }
                File.Delete(path);
            }
            catch (Exception ex)
            {
                // A failed overwrite or delete can leave the file in place, with err saying why; a
                // missing file leaves err untouched.
                err = ex.Message;
            }
        }

        /// <summary>
        /// Creates an empty file named by prefix and the time in folder, and returns its path.
        /// </summary>
        public static string CreateUniqFile(string folder, string prefix)
        {
            string name = folder + prefix + DateTime.Now.ToString("yyyyMMddHHmmss");
            string path = name + ".bak";
            // Names from the same second clash, so the loop adds _1, _2 and so on, giving
            // 'x_2.bak' when 'x.bak' and 'x_1.bak' exist.
            for (int i = 1; File.Exists(path); i++)
                path = name + "_" + i + ".bak";
            File.Create(path).Close();
            return path;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME
        {
            public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct timeval
        {
            public IntPtr tv_sec, tv_usec;
        }

        [DllImport("kernel32.dll")]
        static extern bool SetLocalTime(ref SYSTEMTIME st);

        [DllImport("libc")]
        static extern int settimeofday(ref timeval tv, IntPtr tz);

        /// <summary>
        /// Sets the system clock to the host's time.
        /// </summary>
        public static void AutoSetDateTime(DateTime dt)
        {
            try
            {
                // Unix takes seconds since 1970 in UTC, with microseconds 0. Elsewhere
                // SetLocalTime takes the local fields, with milliseconds and day of week left 0. A
                // refused call is not reported to the caller.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    timeval tv = new timeval { tv_sec = (IntPtr)(long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds };
                    settimeofday(ref tv, IntPtr.Zero);
                }
                else
                {
                    SYSTEMTIME st = new SYSTEMTIME { wYear = (short)dt.Year, wMonth = (short)dt.Month, wDay = (short)dt.Day,
                                                     wHour = (short)dt.Hour, wMinute = (short)dt.Minute, wSecond = (short)dt.Second };
                    SetLocalTime(ref st);
                }
            }
            catch { }
        }

        /// <summary>
        /// Base64 of gzip, back to the bytes.
        /// </summary>
        public static byte[] CompressedStringToBytes(string s)
        {
            // Bad base64 or gzip data throws to the caller, unlike most helpers here.
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(s)), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Part of the text of a base64 string; "" when it is not base64.
        /// </summary>
        public static string GetStringFromBase64(string s, int start, int length)
        {
            try
            {
                string text = Encoding.ASCII.GetString(Convert.FromBase64String(s));
                // The length is cut at the end of the text: the base64 of 'ABCDEF' with start 2
                // and length 10 gives 'CDEF'. A start past the end, or a negative length, throws
                // and so also gives "".
                return text.Substring(start, Math.Min(length, text.Length - start));
            }
            catch
            {
                return "";
            }
        }

        public static bool XmlFileRead<T>(string path, ref T obj, ref string err)
        {
            try
            {
                using (StreamReader r = new StreamReader(path))
                    obj = (T)new XmlSerializer(typeof(T)).Deserialize(r);
                return true;
            }
            catch (Exception ex)
            {
                err = "Read '" + path + "' failed: " + ex.Message;
                return false;
            }
        }

        public static bool XmlFileWrite<T>(string path, T obj, ref string err)
        {
            try
            {
                // Passing false overwrites the file; a Serialize that fails midway can leave it
                // partly written.
                using (StreamWriter w = new StreamWriter(path, false))
                    new XmlSerializer(typeof(T)).Serialize(w, obj);
                return true;
            }
            catch (Exception ex)
            {
                err = "Write '" + path + "' failed: " + ex.Message;
                return false;
            }
        }
    }
}
