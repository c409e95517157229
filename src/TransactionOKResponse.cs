/*
 * Parses the host's 1404 batch result, seven pipe-separated whole numbers, into a session number
 * and paired terminal and host totals, and tells whether both sides agree. CreateIfMatch returns
 * null for null bytes, for a field count other than seven, or for any field that is not a long, so
 * a null marks a reply of another shape.
 */
using System.Text;

namespace TransStructures
{
    /// <summary>
    /// The 1404 result of a batch:
    /// SessionNumber|tNumRecs|hNumRecs|tCreditSums|hCreditSums|tDebitSums|hDebitSums, t being
    /// the terminal's 1403 figures and h what the host counted.
    /// </summary>
    public class TransactionOKResponse
    {
        public class SessionTotals
        {
            public long tNumRecs, hNumRecs, tCreditSums, hCreditSums, tDebitSums, hDebitSums;
        }

        public long SessionNumber;
        public SessionTotals SessionInfo = new SessionTotals();

        public static TransactionOKResponse CreateIfMatch(byte[] buf)
        {
            if (buf == null)
                return null;
            string[] f = Encoding.ASCII.GetString(buf).Split('|');
            long[] n = new long[7];
            if (f.Length != 7)
                return null;
            for (int i = 0; i < 7; i++)
                if (!long.TryParse(f[i], out n[i]))
                    return null;
            TransactionOKResponse r = new TransactionOKResponse();
            r.SessionNumber = n[0];
            r.SessionInfo.tNumRecs = n[1];
            r.SessionInfo.hNumRecs = n[2];
            r.SessionInfo.tCreditSums = n[3];
            r.SessionInfo.hCreditSums = n[4];
            r.SessionInfo.tDebitSums = n[5];
            r.SessionInfo.hDebitSums = n[6];
            return r;
        }

        public bool bOK()
        {
            // SessionNumber plays no part here: '7|3|3|500|500|0|0' is OK, while a host credit sum
            // of 499 would not be.
            return SessionInfo.tNumRecs == SessionInfo.hNumRecs
                && SessionInfo.tCreditSums == SessionInfo.hCreditSums
                && SessionInfo.tDebitSums == SessionInfo.hDebitSums;
        }
    }
}
