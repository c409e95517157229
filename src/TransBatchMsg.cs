/*
 * Builds the 1001 message that opens a batch from the START and JENR data.
 */
using System;
using System.Linq;
using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1001, which opens a batch: retailer|ws 0/1|ParammClalimVer|the 8 tkefim dates.
    /// </summary>
    public class TransBatchMsg : TransEMVMsg
    {
        public TransBatchMsg(int messageCode, int appMsgId, JENRInfo jenr, StartInfo start, bool bRunByWS, ref string error)
            : base(messageCode, appMsgId)
        {
            // Without both objects and exactly 8 tkefim entries, error is set and Data stays
            // unassigned, so callers must check error; it is left untouched on success.
            if (jenr == null || start == null || jenr.repeatTkefimManpik == null || jenr.repeatTkefimManpik.Length != 8)
            {
                error = "JENR or START data missing";
                return;
            }
            Data = start.RetailerNumber_s + "|" + (bRunByWS ? "1" : "0") + "|" + jenr.ParammClalimVer + "|"
                + string.Join("|", jenr.repeatTkefimManpik.Select(t => t.TkefimFutureManpik == DateTime.MinValue
                                                                        ? "00000000" : t.TkefimFutureManpik.ToString("yyyyMMdd")));
        }
    }
}
