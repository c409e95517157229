/*
 * Builds the 1402 message that carries one block of transaction records. RecordsData is sized for
 * the most records a block may hold. The caller fills its first count entries and sets BlockTotal,
 * then CreateBuffData lays them out in BufData.
 */
using System;
using System.Text;

namespace TransStructures
{
    /// <summary>
    /// 1402, a block of transactions in BufData: block number 4, count 3, BlockTotal 12, then
    /// each record as its length 4 and its bytes.
    /// </summary>
    public class TransactionBodyMsg : TransEMVMsg
    {
        public int BlockNumber;
        public long BlockTotal;
        public TransactionsRecordsData[] RecordsData;

        public TransactionBodyMsg(int messageCode, int appMsgId, int messageID, int maxTranInBlock, int blockNumber)
            : base(messageCode, appMsgId, messageID)
        {
            BlockNumber = blockNumber;
            RecordsData = new TransactionsRecordsData[maxTranInBlock];
        }

        public void CreateBuffData(int count, int recordsLength)
        {
            byte[] head = Encoding.ASCII.GetBytes(BlockNumber.ToString("D4") + count.ToString("D3") + BlockTotal.ToString("D12"));
            // The 19-byte head is followed by a 4-digit length per record; recordsLength must
            // equal the summed lengths of the first count records. Example: count 2 with records
            // of 100 and 80 bytes gives 19 + 8 + 180 = 207 bytes.
            BufData = new byte[head.Length + count * 4 + recordsLength];
            Array.Copy(head, BufData, head.Length);
            int pos = head.Length;
            for (int i = 0; i < count; i++)
            {
                byte[] rec = RecordsData[i].Record;
                Encoding.ASCII.GetBytes(rec.Length.ToString("D4"), 0, 4, BufData, pos);
                Array.Copy(rec, 0, BufData, pos + 4, rec.Length);
                pos += 4 + rec.Length;
            }
        }
    }
}
