using System.Collections.Generic;
using TransModel;

namespace TransDAL
{
    /// <summary>
    /// NEG.bin and the blacklist blocks received, as records of NegHashInfo.
    /// </summary>
    public class HashNegFile : NegFile
    {
        public List<NegHashInfo> negRecs = new List<NegHashInfo>();

        public HashNegFile(string path)
            : base(path, NegHashInfo.GetLength())
        {
        }

        /// <summary>
        /// The hash records of a block's card numbers, given as the hex of their BCD (20
        /// characters each, padded with F).
        /// </summary>
        public static byte[] ConvertToHashData(string data)
        {
            List<byte> buf = new List<byte>();
            for (int i = 0; i + 20 <= data.Length; i += 20)
                buf.AddRange(new NegHashInfo(data.Substring(i, 20).TrimEnd('F', 'f')).Record);
            return buf.ToArray();
        }

        public new NegHashInfo ReadNextRecord()
        {
            byte[] b = ReadNextBytes();
            return b == null ? null : new NegHashInfo(b);
        }

        public void WriteRecord(NegHashInfo rec)
        {
            WriteBytes(rec.Record);
        }

        /// <summary>
        /// Reads the rest of the file into negRecs.
        /// </summary>
        public void ReadRecords()
        {
            for (NegHashInfo rec = ReadNextRecord(); rec != null; rec = ReadNextRecord())
                negRecs.Add(rec);
        }

        /// <summary>
        /// True when negRecs holds the card; that record is taken out, so it matches once.
        /// </summary>
        public bool FindNegCardAndRemove(string cardNumber)
        {
            int i = negRecs.FindIndex(r => r.CardNumber == cardNumber);
            if (i < 0)
                return false;
            negRecs.RemoveAt(i);
            return true;
        }
    }
}
