using System;
using System.Diagnostics;
using System.IO;

namespace TransDAL
{
    /// <summary>
    /// The lock file that keeps two batches out of one folder. A lock older than its expiry
    /// (seconds) is stale and is taken over.
    /// </summary>
    public class LockApp
    {
        string m_Path;
        int m_ExpireSeconds;

        public LockApp(string path, int expireSeconds)
        {
            m_Path = path;
            m_ExpireSeconds = expireSeconds;
        }

        public bool Open(ref string err)
        {
            try
            {
                if (File.Exists(m_Path) && File.GetLastWriteTime(m_Path).AddSeconds(m_ExpireSeconds) < DateTime.Now)
                    File.Delete(m_Path);
                using (StreamWriter w = new StreamWriter(new FileStream(m_Path, FileMode.CreateNew, FileAccess.Write)))
                    w.WriteLine(Process.GetCurrentProcess().Id + " " + DateTime.Now.ToString("yyyyMMddHHmmss"));
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public bool Delete(ref string err)
        {
            try
            {
                File.Delete(m_Path);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }
    }
}
