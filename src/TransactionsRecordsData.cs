namespace TransStructures
{
    /// <summary>
    /// One transaction record of a 1402 block, as it is sent.
    /// </summary>
    public class TransactionsRecordsData
    {
        public byte[] Record;

        public TransactionsRecordsData(byte[] record)
        {
            Record = record;
        }
    }
}
