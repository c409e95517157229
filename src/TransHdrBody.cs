/*
 * Formats and parses the 16-digit prefix of every message body. It also holds the table that ties
 * each incoming AppMsgID to its header message code. The parsing constructor and ToString are
 * inverses for values that fit their widths, and MsgDetailsFindByMsgID looks entries up in
 * AppCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TransStructures
{
    /// <summary>
    /// The 16 characters that open every body: AppMsgId 4, MsgSeq 4, Reason 4, FieldInErr 3,
    /// Compressed 1. AppCode lists the messages the host sends, ordered by message code.
    /// </summary>
    public class TransHdrBody
    {
        public const int Length = 16;

        public int AppMsgId;
        /// <summary>
        /// Defaults to 1 both here and through the constructor's optional argument.
        /// </summary>
        public int MsgSeq = 1;
        public int Reason;
        public int FieldInErr;
        public bool Compressed;

        /// <summary>
        /// Some entries also carry a name, a BLL parser type and two member names. Those names
        /// match JENRInfo.ParammClalimVer and ParammClalimInfo.Version, and
        /// JENRInfo.repeatTkefimManpik and its elements' TkefimFutureManpik.
        /// </summary>
        public static readonly IList<MsgDetails> AppCode = new List<MsgDetails>
        {
            new MsgDetails(AppMsgID.OkResponse, MessageCodeType.OkResponse),
            new MsgDetails(AppMsgID.DynamicMishudarMasof, MessageCodeType.BusinessCalcInfo, "1002", typeof(BLL.DynamicMishudarMasof)),
            new MsgDetails(AppMsgID.ParammClalim, MessageCodeType.BusinessCalcInfo, "1003", typeof(BLL.ParammClalim), "ParammClalimVer", "Version"),
            TkefimDetails(AppMsgID.TkefimFutureManpik3),
            TkefimDetails(AppMsgID.TkefimFutureManpik4),
            TkefimDetails(AppMsgID.TkefimFutureManpik5),
            TkefimDetails(AppMsgID.TkefimFutureManpik7),
            TkefimDetails(AppMsgID.TkefimFutureManpik8),
            TkefimDetails(AppMsgID.TkefimFutureManpik9),
            TkefimDetails(AppMsgID.TkefimFutureManpik10),
            TkefimDetails(AppMsgID.TkefimFutureManpik11),
            new MsgDetails(AppMsgID.TransactionBatchResult, MessageCodeType.Transaction),
            new MsgDetails(AppMsgID.SendBlackList, MessageCodeType.BlackList, "1502"),
            new MsgDetails(AppMsgID.SendRemove, MessageCodeType.BlackList, "1503"),
            new MsgDetails(AppMsgID.SendAdd, MessageCodeType.BlackList, "1504"),
            new MsgDetails(AppMsgID.GetPinPadParams, MessageCodeType.GetPinPad, "Config"),
            new MsgDetails(AppMsgID.GetPinPadCA, MessageCodeType.GetPinPad, "CAKey"),
            new MsgDetails(AppMsgID.GetPinPadBin, MessageCodeType.GetPinPad, "BinTable"),
            new MsgDetails(AppMsgID.DownloadInfoReply, MessageCodeType.DownloadCheck),
            new MsgDetails(AppMsgID.DownloadFileReply, MessageCodeType.DownloadCheck),
            new MsgDetails(AppMsgID.AuthReq, MessageCodeType.Authorization),
        };

        static MsgDetails TkefimDetails(AppMsgID id)
        {
            // The name is the id as decimal text, e.g. TkefimFutureManpik3 gives "1059".
            return new MsgDetails(id, MessageCodeType.BusinessCalcInfo, ((int)id).ToString(),
                                  typeof(BLL.TkefimFutureManpik), "repeatTkefimManpik", "TkefimFutureManpik");
        }

        public static MsgDetails MsgDetailsFindByMsgID(AppMsgID id)
        {
            // Linear search where the first entry with that id wins; an id not in the table gives
            // default(MsgDetails).
            return AppCode.FirstOrDefault(m => m.AppCode == id);
        }

        public TransHdrBody(int appMsgId, int msgSeq = 1)
        {
            AppMsgId = appMsgId;
            MsgSeq = msgSeq;
        }

        /// <summary>
        /// Expects at least 16 characters; "1402000100000000" gives AppMsgId 1402, MsgSeq 1, Reason
        /// 0, FieldInErr 0 and Compressed false.
        /// </summary>
        public TransHdrBody(string s)
        {
            AppMsgId = int.Parse(s.Substring(0, 4));
            MsgSeq = int.Parse(s.Substring(4, 4));
            Reason = int.Parse(s.Substring(8, 4));
            FieldInErr = int.Parse(s.Substring(12, 3));
            // Only '1' means compressed; any other character reads as false.
            Compressed = s[15] == '1';
        }

        public override string ToString()
        {
            return AppMsgId.ToString("D4") + MsgSeq.ToString("D4") + Reason.ToString("D4")
                + FieldInErr.ToString("D3") + (Compressed ? "1" : "0");
        }
    }
}
