namespace Model
{
    /// <summary>
    /// Message 1802: the files the host has for download; null records when it lists none.
    /// </summary>
    public class DownloadInfo_1802
    {
        public RecordsDataDownload_1802[] records;
    }
}
