using System;
using System.Security.Cryptography;
using System.Text;

namespace TransModel
{
    /// <summary>
    /// A record of NEG.bin: the SHA-1 of the card number (HASH_LEN bytes), then the number of
    /// its digits.
    /// </summary>
    public class NegHashInfo
    {
        public const int HASH_LEN = 20;

        public byte[] Record;

        public NegHashInfo(byte[] record)
        {
            Record = record;
        }

        public NegHashInfo(string cardNumber)
        {
            Record = new byte[GetLength()];
            using (SHA1 sha = SHA1.Create())
                Array.Copy(sha.ComputeHash(Encoding.ASCII.GetBytes(cardNumber)), Record, HASH_LEN);
            Record[HASH_LEN] = (byte)cardNumber.Length;
        }

        /// <summary>
        /// The record as hex, which identifies the card.
        /// </summary>
        public string CardNumber
        {
            get { return BitConverter.ToString(Record).Replace("-", ""); }
        }

        public static int GetLength()
        {
            return HASH_LEN + 1;
        }
    }
}
