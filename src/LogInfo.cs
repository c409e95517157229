using System;
using System.IO;

namespace Utils
{
    /// <summary>
    /// The log file of a run (empty: nothing goes to disk) and, when collecting, the text handed
    /// back to the caller as InfoText.
    /// </summary>
    public class LogInfo
    {
        public string LogFile;
        public bool bCollect;
        public string m_InfoText = "";

        public LogInfo(string logFile, bool collect)
        {
            LogFile = logFile;
            bCollect = collect;
        }

        /// <summary>
        /// Deletes the logs moved aside (CheckMaxFileSize) more than days ago; days 0 keeps them.
        /// </summary>
        public static void DeleteOldFilesByDate(string logFile, string logName, int days)
        {
            if (string.IsNullOrEmpty(logFile) || days <= 0)
                return;
            try
            {
                string dir = logFile.Substring(0, logFile.Length - logName.Length);
                foreach (string f in Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(logName) + "_*" + Path.GetExtension(logName)))
                {
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days))
                        File.Delete(f);
                }
            }
            catch { }
        }
    }
}
