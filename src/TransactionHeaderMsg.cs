/*
 * Builds the 1401 batch-opening message, joining retailer, file number and open date into the Data
 * text the base message carries.
 */
using System;
using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1401, which opens the transactions: retailer|FileNumber|DateOpenFile.
    /// </summary>
    public class TransactionHeaderMsg : TransEMVMsg
    {
        public long FileNumber;
        public DateTime DateOpenFile;

        public TransactionHeaderMsg(int messageCode, int appMsgId, int messageID, DataInfo data, StartInfo start)
            : base(messageCode, appMsgId, messageID)
        {
            FileNumber = data.FileNumber;
            // A FileOpenDate left at DateTime.MinValue becomes today's date, without its time.
            DateOpenFile = data.FileOpenDate != DateTime.MinValue ? data.FileOpenDate : DateTime.Now.Date;
            Data = start.RetailerNumber_s + "|" + FileNumber + "|" + DateOpenFile.ToString("yyyyMMdd");
        }
    }
}
