/*
 * Splits an 1804 file block, given both as text and as the raw bytes it came from, into its fixed
 * header, file name and binary payload. CreateIfMatch returns null when the text is shorter than 9
 * characters, has no '|' from index 8 on, or has a header digit field that doesn't parse.
 */
using System;

namespace TransStructures
{
    /// <summary>
    /// A block of a downloaded file (1804): update type 1, last 1, block number 6, name|, then
    /// the file's bytes.
    /// </summary>
    public class DownloadReceiveFile_1804
    {
        public int UpdateType;
        public int LastBlock;
        public int BlockNumber;
        public string FileName;
        public byte[] Data;

        public static DownloadReceiveFile_1804 CreateIfMatch(string data, byte[] buf)
        {
            // data and buf must hold the same message with one byte per character, because the '|'
            // found in the text marks where the payload starts in buf. Example:
            // "10000003name.bin|..." gives UpdateType 1, LastBlock 0, BlockNumber 3, FileName
            // "name.bin", end 16, and Data taken from buf[17] on.
            int end = data == null || data.Length < 9 ? -1 : data.IndexOf('|', 8);
            int updateType, lastBlock, blockNumber;
            if (end < 0 || !int.TryParse(data.Substring(0, 1), out updateType)
                || !int.TryParse(data.Substring(1, 1), out lastBlock)
                || !int.TryParse(data.Substring(2, 6), out blockNumber))
                return null;
            DownloadReceiveFile_1804 r = new DownloadReceiveFile_1804();
            r.UpdateType = updateType;
            r.LastBlock = lastBlock;
            r.BlockNumber = blockNumber;
            r.FileName = data.Substring(8, end - 8);
            r.Data = new byte[buf.Length - end - 1];
            Array.Copy(buf, end + 1, r.Data, 0, r.Data.Length);
            return r;
        }
    }
}
