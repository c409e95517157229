namespace Model
{
    /// <summary>
    /// One file of the download list (1802).
    /// </summary>
    public class RecordsDataDownload_1802
    {
        public string File_Name;
        public string File_version;
        public string File_len;
        public string manuf_id;
        public string model;
        public string FVV;
        public string fvv_type;
    }
}
