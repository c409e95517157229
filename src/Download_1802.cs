/*
 * Turns an 1802 reply, one text line per file the host offers, into a DownloadInfo_1802 whose
 * records hold the seven fields of each line in order.
 */
using System;
using System.Linq;
using Model;

namespace BLL
{
    /// <summary>
    /// Parses message 1802, one line a file: name|version|length|manuf id|model|FVV|FVV type.
    /// </summary>
    public class Download_1802
    {
        /// <summary>
        /// bNullOnError: bad data gives null; otherwise it throws.
        /// </summary>
        public DownloadInfo_1802 GetObject(string data, bool bNullOnError)
        {
            DownloadInfo_1802 info = new DownloadInfo_1802();
            // Both CR and LF split lines and empty entries are dropped, so CRLF endings and blank
            // lines are ignored; null data throws.
            string[] lines = data.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Having no lines at all is not an error: records is left as the new object has it.
            if (lines.Length == 0)
                return info;
            // A single line with more or fewer than seven fields rejects the whole message.
            if (lines.Any(l => l.Split('|').Length != 7))
            {
                if (bNullOnError)
                    return null;
                throw new Exception("Bad message 1802 '" + data + "'");
            }
            info.records = lines.Select(l => l.Split('|')).Select(f => new RecordsDataDownload_1802
            {
                File_Name = f[0], File_version = f[1], File_len = f[2], manuf_id = f[3],
                model = f[4], FVV = f[5], fvv_type = f[6]
            }).ToArray();
            return info;
        }
    }
}
