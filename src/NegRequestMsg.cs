/*
 * Builds the 1501 blacklist request from the StartInfo's retailer number and block value, the
 * current generation and the JENR restart code. Data is rebuilt on every ToString, so StartBlockNo
 * can be set after construction.
 */
using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1501, the blacklist request:
    /// retailer|gen|JENR restart code|RestartCode|StartBlockNo|records a block.
    /// </summary>
    public class NegRequestMsg : TransEMVMsg
    {
        public int RestartCode;
        public int StartBlockNo;
        StartInfo start;
        int gen;
        int negRestartCode;

        public NegRequestMsg(int messageCode, int appMsgId, StartInfo startInfo, int gen, int negRestartCode)
            : base(messageCode, appMsgId)
        {
            start = startInfo;
            this.gen = gen;
            this.negRestartCode = negRestartCode;
            // A nonzero JENR restart code means a download is resuming, so the request sends
            // NotFirstBlock (4); otherwise it sends 0.
            RestartCode = negRestartCode != 0 ? (int)NegRestart.NotFirstBlock : 0;
        }

        public override string ToString()
        {
            Data = start.RetailerNumber_s + "|" + gen + "|" + negRestartCode + "|" + RestartCode + "|"
                + StartBlockNo + "|" + start.GetNegBlockValue();
            return base.ToString();
        }
    }
}
