/*
 * Recognises the report reply by its "RPT|" prefix, decoding the bytes with the caller's encoding,
 * and keeps the text after it; null bytes or another prefix give null.
 */
using System.Text;

namespace TransStructures
{
    /// <summary>
    /// The 1404 that answers 1405: "RPT|" then the report text.
    /// </summary>
    public class TransactionReportRsp
    {
        const string Prefix = "RPT|";

        public string ReportText;

        public static TransactionReportRsp CreateIfMatch(byte[] buf, Encoding encoding)
        {
            if (buf == null)
                return null;
            string s = encoding.GetString(buf);
            if (!s.StartsWith(Prefix))
                return null;
            TransactionReportRsp r = new TransactionReportRsp();
            r.ReportText = s.Substring(Prefix.Length);
            return r;
        }
    }
}
