/*
 * Accumulates the statistics of one sent batch. SetSolek is called once per transaction and adds
 * it into the total for its (solek, currency, MTI) key, creating that total on first sight. Totals
 * therefore holds one entry per distinct key, in first-seen order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TransStructures
{
    /// <summary>
    /// The statistics of one sent batch: its file, session and backup, and per solek, currency
    /// and MTI the count and sum of charges and of refunds.
    /// </summary>
    public class StatisInfo
    {
        public class SolekTotals
        {
            public int Solek;
            public string Currency;
            public string Mti;
            public int CreditCount;
            public long CreditSum;
            public int DebitCount;
            public long DebitSum;
        }

        public long FileNumber;
        public DateTime DateOpenFile;
        public long SessionNumber;
        public DateTime Date;
        public string BackupFileName = "";
        public List<SolekTotals> Totals = new List<SolekTotals>();

        public StatisInfo()
        {
        }

        public StatisInfo(long fileNumber, DateTime dateOpenFile)
        {
            FileNumber = fileNumber;
            DateOpenFile = dateOpenFile;
        }

        public void SetSolek(int solek, string currency, string tranType, string amount, string mti)
        {
            SolekTotals t = Totals.FirstOrDefault(s => s.Solek == solek && s.Currency == currency && s.Mti == mti);
            if (t == null)
            {
                t = new SolekTotals { Solek = solek, Currency = currency, Mti = mti };
                Totals.Add(t);
            }
            // A transaction type starting with "20" counts as a debit and every other type as a
            // credit. Example: two calls with type "01" and amounts "1500" and "500" give
            // CreditCount 2 and CreditSum 2000.
            if (tranType.StartsWith("20"))
            {
                t.DebitCount++;
                // Convert.ToInt64 gives 0 for a null amount and throws on non-numeric text.
                t.DebitSum += Convert.ToInt64(amount);
            }
            else
            {
                t.CreditCount++;
                t.CreditSum += Convert.ToInt64(amount);
            }
        }
    }
}
