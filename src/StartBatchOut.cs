namespace TransStructures
{
    /// <summary>
    /// What a batch hands back to a web-service caller.
    /// </summary>
    public class StartBatchOut
    {
        public long ReceiptNo;
        public int NumberOfRec;
        public long TotalCreditTransSum;
        public long TotalDebitTransSum;
        public string TotalXml;
        public string TransactionsReport;
    }
}
