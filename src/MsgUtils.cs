using System.Text;
using TransStructures;

namespace Utils
{
    public static class MsgUtils
    {
        /// <summary>
        /// The binary data of a request as text for the log: a 1402 block as its header and its
        /// records, any other as one record. With bMask the card number and track 2 of each
        /// record are masked.
        /// </summary>
        public static string BufferToLog(TransEMVMsg msg, bool bMask)
        {
            byte[] buf = msg.BufData;
            if (msg.HeaderBody.AppMsgId != (int)AppMsgID.Transaction_1402)
                return RecordToLog(Encoding.ASCII.GetString(buf), bMask);
            StringBuilder sb = new StringBuilder(Encoding.ASCII.GetString(buf, 0, 19));
            for (int pos = 19; pos + 4 <= buf.Length; )
            {
                int len = int.Parse(Encoding.ASCII.GetString(buf, pos, 4));
                sb.Append(" [" + RecordToLog(Encoding.ASCII.GetString(buf, pos + 4, len), bMask) + "]");
                pos += 4 + len;
            }
            return sb.ToString();
        }

        static string RecordToLog(string record, bool bMask)
        {
            if (!bMask)
                return record;
            string[] f = record.Split('|');
            for (int i = 2; i < f.Length && i <= 5; i += 3)
                f[i] = MaskCardNumber(f[i]);
            return string.Join("|", f);
        }

        /// <summary>
        /// '*' for every character between the first 6 and the last 4.
        /// </summary>
        public static string MaskCardNumber(string s)
        {
            if (s.Length <= 10)
                return s;
            return s.Substring(0, 6) + new string('*', s.Length - 10) + s.Substring(s.Length - 4);
        }
    }
}
