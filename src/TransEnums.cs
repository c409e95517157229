/*
 * Codes shared across the transport: call and connection results, header message codes, body
 * application ids, host reason codes, and the stage and status values a batch keeps. The integer
 * values are written into headers and bodies or returned as plain ints, so they must not be
 * renumbered.
 */
namespace TransStructures
{
    /// <summary>
    /// Return values of the library calls, passed as plain ints; the example casts them back to
    /// print the name.
    /// </summary>
    public enum TransReturnCode
    {
        Success = 0,
        ConnectionFailed = 1,
        UnknownError = 2,
        ClosedByUser = 3,
        PartialMessage = 4,
        RESULT_FAILURE_COMMUNICATION = 5,
        RESULT_BAD_TRANSACTION_CODE_IN_SERVICE_DATA = 6
    }

    public enum ConnectError
    {
        ConnectFailed,
        SessionClosed,
        SendFailed,
        ReceiveFailed,
        ReceiveTimeout,
        CertificateError
    }

    public enum ConnectType
    {
        TCPIP,
        CERT_SSL
    }

    /// <summary>
    /// The 4-digit TransHdr.MessageCode values; TransHdrBody.AppCode pairs each incoming AppMsgID
    /// with one of these.
    /// </summary>
    public enum MessageCodeType
    {
        OkResponse = 100,
        BusinessCalcInfo = 1000,
        Transaction = 1400,
        BlackList = 1500,
        GetPinPad = 1600,
        RavSapak = 1700,
        DownloadCheck = 1800,
        Authorization = 2000,
        HostMessage = 3000,
        HostMessageResp = 3001,
        CheckHebaMessage = 3002,
        BusinessGuaranteeSPAPI = 3100
    }

    /// <summary>
    /// The 4-digit TransHdrBody.AppMsgId values. Most share their first two digits with their
    /// message code, e.g. 1502 under BlackList 1500, but OkResponse 9000 goes with code 100.
    /// </summary>
    public enum AppMsgID
    {
        BusinessCalcInfo = 1001,
        DynamicMishudarMasof = 1002,
        ParammClalim = 1003,
        TkefimFutureManpik3 = 1059,
        TkefimFutureManpik4 = 1060,
        TkefimFutureManpik5 = 1061,
        TkefimFutureManpik7 = 1062,
        TkefimFutureManpik8 = 1063,
        TkefimFutureManpik9 = 1064,
        TkefimFutureManpik10 = 1065,
        TkefimFutureManpik11 = 1066,
        Transaction_1401 = 1401,
        Transaction_1402 = 1402,
        Transaction_1403 = 1403,
        TransactionBatchResult = 1404,
        TransactionReport = 1405,
        CheckNegEdition = 1501,
        SendBlackList = 1502,
        SendRemove = 1503,
        SendAdd = 1504,
        BlackListReply = 1505,
        BlackListReplyError = 1506,
        PinPadParamsReq = 1600,
        GetPinPadParams = 1601,
        GetPinPadCA = 1602,
        GetPinPadBin = 1603,
        RavSapak = 1701,
        DownloadReq = 1801,
        DownloadInfoReply = 1802,
        DownloadFileReq = 1803,
        DownloadFileReply = 1804,
        AuthReq = 2001,
        BusinessGuaranteeSPAPIClientCalc = 3101,
        OkResponse = 9000,
        StatusOk = 9001
    }

    /// <summary>
    /// Reason codes of a host error.
    /// </summary>
    public enum ReasonCodeTypes
    {
        TERMINAL_DATA_RESET = 1,
        TRANS_DATA_ALREADY_SENT = 2,
        CARD_BLOCKED = 3,
        FIELD_ERROR = 4
    }

    /// <summary>
    /// JENR.NegRestartCode: the kind of blacklist stream being received. NotFirstBlock is the
    /// request's restart code when a download resumes.
    /// </summary>
    public enum NegRestart
    {
        All = 1,
        RemoveUpdate = 2,
        AddUpdate = 3,
        /// <summary>
        /// The only value NegRequestMsg sends as RestartCode, used whenever the JENR restart code
        /// is nonzero.
        /// </summary>
        NotFirstBlock = 4
    }

    /// <summary>
    /// The batch stage kept in DATA.FinishTransac.
    /// </summary>
    public enum DataFinishTransac
    {
        Done = 0,
        ProcessBusinessCalc = 1,
        UpdateDat = 2,
        SendTransaction = 3,
        GetBlackList = 4,
        WorksFactor = 5,
        Download = 6
    }

    /// <summary>
    /// The one-digit UpdateType at the start of an 1804 block.
    /// </summary>
    public enum Download_1804_UpdateType
    {
        New = 1,
        Partial = 2,
        Same = 3,
        Old = 4,
        NotExist = 5
    }

    public enum Download_1804_LastBlock
    {
        /// <summary>
        /// The value of the one-digit LastBlock field on the final 1804 block.
        /// </summary>
        Last = 1
    }

    /// <summary>
    /// The lines of the progress window (TransEMVForm.SetDisplayProccessMsg).
    /// </summary>
    public static class EnumTransStatus
    {
        public const int ApplicationStart = 0;
        public const int WaitingForConnection = 1;
        public const int ErrOccurInTrans = 2;
        public const int DataWaiting = 11;
        public const int BlockPassedSuccessfully = 12;
    }
}
