using System.IO;
using System.Text;
using TransStructures;

namespace TransDAL
{
    /// <summary>
    /// A blacklist file of fixed-length records: NEG.txt and the text blocks, read whole (and
    /// decrypted) or written from the start or at its end.
    /// </summary>
    public class NegFile
    {
        string m_Path;
        int m_RecordLength;
        Stream m_Stream;

        public NegFile(string path)
            : this(path, NegResponseData.GetDataLength() * 2)
        {
        }

        protected NegFile(string path, int recordLength)
        {
            m_Path = path;
            m_RecordLength = recordLength;
        }

        /// <summary>
        /// For writing, bCreate starts the file anew, otherwise records are added at its end.
        /// </summary>
        public void OpenFile(bool bCreate, FileAccess access)
        {
            if (access == FileAccess.Read)
                m_Stream = new MemoryStream(PRUtility.SecurityUtility.ReadAshEMVFile(m_Path));
            else
                m_Stream = new FileStream(m_Path, bCreate ? FileMode.Create : FileMode.Append, FileAccess.Write);
        }

        /// <summary>
        /// The next record, null at the end.
        /// </summary>
        protected byte[] ReadNextBytes()
        {
            byte[] b = new byte[m_RecordLength];
            return m_Stream.Read(b, 0, b.Length) == b.Length ? b : null;
        }

        protected void WriteBytes(byte[] b)
        {
            m_Stream.Write(b, 0, b.Length);
        }

        public NegInfo ReadNextRecord()
        {
            byte[] b = ReadNextBytes();
            return b == null ? null : new NegInfo(Encoding.ASCII.GetString(b));
        }

        public void WriteRecord(NegInfo rec)
        {
            WriteBytes(Encoding.ASCII.GetBytes(rec.CardNumber));
        }

        public void CloseFile()
        {
            if (m_Stream != null)
                m_Stream.Close();
            m_Stream = null;
        }
    }
}
