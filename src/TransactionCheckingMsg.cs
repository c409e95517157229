using System;

namespace TransStructures
{
    /// <summary>
    /// 1403, which closes the transactions with the terminal's totals:
    /// NumberOfRec|TotalCreditTransSum|TotalDebitTransSum. A processing code starting with "20"
    /// is a refund (debit), any other a charge (credit).
    /// </summary>
    public class TransactionCheckingMsg : TransEMVMsg
    {
        public int NumberOfRec;
        public long TotalCreditTransSum;
        public long TotalDebitTransSum;

        public TransactionCheckingMsg(int messageCode, int appMsgId)
            : base(messageCode, appMsgId)
        {
        }

        public void SetTotalTransSum(string tranType, string amount)
        {
            NumberOfRec++;
            if (tranType.StartsWith("20"))
                TotalDebitTransSum += Convert.ToInt64(amount);
            else
                TotalCreditTransSum += Convert.ToInt64(amount);
        }

        public override string ToString()
        {
            Data = NumberOfRec + "|" + TotalCreditTransSum + "|" + TotalDebitTransSum;
            return base.ToString();
        }
    }
}
