using System;

namespace TransStructures
{
    /// <summary>
    /// 1405, the report of a session: retailer|session|date (session 0: every session of the
    /// date).
    /// </summary>
    public class TransactionReportReq : TransEMVMsg
    {
        public TransactionReportReq(int messageID, long sessionNumber, DateTime date, long retailer)
            : base((int)MessageCodeType.Transaction, (int)AppMsgID.TransactionReport, messageID)
        {
            Data = retailer.ToString().PadLeft(7, '0') + "|" + sessionNumber + "|" + date.ToString("yyyyMMdd");
        }
    }
}
