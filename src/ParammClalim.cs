/*
 * Converts the 1003 message between Version|num_of_neg_records text and ParammClalimInfo, and
 * loads it from 1003.txt in a working directory; both fields must be integers.
 */
using System;
using Model;

namespace BLL
{
    /// <summary>
    /// Parses message 1003 (Version|num_of_neg_records), which is kept in 1003.txt.
    /// </summary>
    public class ParammClalim
    {
        const string FileName = "1003.txt";

        /// <summary>
        /// bNullOnError: bad data gives null; otherwise it throws.
        /// </summary>
        public ParammClalimInfo GetObject(string data, bool bNullOnError)
        {
            // Null data, a wrong field count and a non-numeric field all reach the one catch,
            // which either returns null or rethrows with the data in the message.
            try
            {
                string[] f = data.Split('|');
                if (f.Length != 2)
                    throw new FormatException("2 fields expected");
                ParammClalimInfo info = new ParammClalimInfo();
                info.Version = int.Parse(f[0]);
                info.num_of_neg_records = int.Parse(f[1]);
                return info;
            }
            catch (Exception ex)
            {
                if (bNullOnError)
                    return null;
                throw new Exception("Bad message 1003 '" + data + "': " + ex.Message);
            }
        }

        public string GetDataFromObject(object obj)
        {
            ParammClalimInfo info = (ParammClalimInfo)obj;
            // Inverse of GetObject: "7|1200" parses to Version 7 and num_of_neg_records 1200 and
            // formats back to "7|1200".
            return info.Version + "|" + info.num_of_neg_records;
        }

        public ParammClalimInfo GetParammClalim(ref string err, string workingDirectory)
        {
            string data = "";
            // workingDirectory is concatenated directly, so it needs a trailing separator; err is
            // set only on a failed read.
            if (!Utils.Utils.FileRead(workingDirectory + FileName, ref data))
            {
                err = "Read '" + workingDirectory + FileName + "' failed";
                throw new Exception(err);
            }
            return GetObject(data, false);
        }
    }
}
