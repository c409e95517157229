/*
 * Builds the 1803 download-check request that names one file and reports the terminal's copy of
 * it. Fields start as "" so unset ones still keep their slot between the pipes. ToString rebuilds
 * Data on every call from the current values and the StartInfo's retailer number, then defers to
 * the base ToString.
 */
using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1803, which asks for one file with what the terminal holds of it:
    /// retailer|FileName|ManufId|Model|FileVersion|FileLen|FVV|FvvType.
    /// </summary>
    public class DownloadFileReq_1803 : TransEMVMsg
    {
        public string FileName = "";
        public string ManufId = "";
        public string Model = "";
        public string FileVersion = "";
        public string FileLen = "";
        public string FVV = "";
        public string FvvType = "";
        StartInfo start;

        public DownloadFileReq_1803(int messageID, StartInfo startInfo)
            : base((int)MessageCodeType.DownloadCheck, (int)AppMsgID.DownloadFileReq, messageID)
        {
            start = startInfo;
        }

        public override string ToString()
        {
            Data = string.Join("|", start.RetailerNumber_s, FileName, ManufId, Model, FileVersion, FileLen, FVV, FvvType);
            return base.ToString();
        }
    }
}
