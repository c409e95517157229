namespace TransModel
{
    /// <summary>
    /// What download.xml holds of one received file.
    /// </summary>
    public class DownloadInfo
    {
        public string FileVersion;
        public long FileLen;
        public string FVV;
        public string FvvType;
    }
}
