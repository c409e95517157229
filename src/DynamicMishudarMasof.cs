/*
 * Converts the 1002 message between its pipe-separated text and DynamicMishudarMasofInfo, and
 * loads it from 1002.txt in a working directory. GetObject and GetDataFromObject are inverses over
 * the same three fields in the same order. GetDynamicMishudarMasof reads the file and parses it
 * strictly.
 */
using System;
using Model;

namespace BLL
{
    /// <summary>
    /// Parses message 1002 (host time yyyyMMddHHmmss|BlackListGen|download), which is kept in
    /// 1002.txt.
    /// </summary>
    public class DynamicMishudarMasof
    {
        const string FileName = "1002.txt";

        /// <summary>
        /// bNullOnError: bad data gives null; otherwise it throws.
        /// </summary>
        public DynamicMishudarMasofInfo GetObject(string data, bool bNullOnError)
        {
            // Any failure in the try lands in the one catch: null data, a non-numeric
            // BlackListGen, or an exception from GetDT.
            try
            {
                string[] f = data.Split('|');
                if (f.Length != 3)
                    throw new FormatException("3 fields expected");
                DynamicMishudarMasofInfo info = new DynamicMishudarMasofInfo();
                info.HostTime = f[0];
                info.BlackListGen = int.Parse(f[1]);
                info.download = f[2];
                info.GetDT();
                return info;
            }
            catch (Exception ex)
            {
                if (bNullOnError)
                    return null;
                // The rethrow keeps only the inner message text, not the original exception.
                throw new Exception("Bad message 1002 '" + data + "': " + ex.Message);
            }
        }

        public string GetDataFromObject(object obj)
        {
            DynamicMishudarMasofInfo info = (DynamicMishudarMasofInfo)obj;
            return info.HostTime + "|" + info.BlackListGen + "|" + info.download;
        }

        public DynamicMishudarMasofInfo GetDynamicMishudarMasof(ref string err, string workingDirectory)
        {
            string data = "";
            // The path is a plain concatenation, so workingDirectory must end with a separator.
            if (!Utils.Utils.FileRead(workingDirectory + FileName, ref data))
            {
                err = "Read '" + workingDirectory + FileName + "' failed";
                // err is set only when the read fails; a parse error throws without touching it.
                throw new Exception(err);
            }
            return GetObject(data, false);
        }
    }
}
