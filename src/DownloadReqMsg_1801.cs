using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1801, which asks for the list of files to download: retailer.
    /// </summary>
    public class DownloadReqMsg_1801 : TransEMVMsg
    {
        public DownloadReqMsg_1801(int messageID, StartInfo start)
            : base((int)MessageCodeType.DownloadCheck, (int)AppMsgID.DownloadReq, messageID)
        {
            Data = start.RetailerNumber_s;
        }
    }
}
