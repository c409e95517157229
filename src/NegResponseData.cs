using System;
using System.Text;

namespace TransStructures
{
    /// <summary>
    /// A blacklist block (1502-1504): gen 6, last block 1, count 4, then count records of
    /// GetDataLength() bytes, the card number in BCD padded with F nibbles. A reply block
    /// (bReply) has no gen and last-block fields. Data is the records' hex.
    /// </summary>
    public class NegResponseData
    {
        public const int NegSmallLen = 6;

        public int HostBlackListGen;
        public bool LastBlock = true;
        public string Data = "";

        public static int GetDataLength()
        {
            return 10;
        }

        public NegResponseData(byte[] buf, bool bReply)
        {
            int pos = 0;
            if (!bReply)
            {
                HostBlackListGen = int.Parse(Encoding.ASCII.GetString(buf, 0, 6));
                LastBlock = buf[6] == (byte)'1';
                pos = 7;
            }
            int count = int.Parse(Encoding.ASCII.GetString(buf, pos, 4));
            pos += 4;
            if (buf.Length < pos + count * GetDataLength())
                throw new Exception("Blacklist block shorter than its " + count + " records");
            Data = BitConverter.ToString(buf, pos, count * GetDataLength()).Replace("-", "");
        }
    }
}
