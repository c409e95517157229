namespace TransStructures
{
    /// <summary>
    /// Identifies this software, by how it runs, against the manufacturer id of a transaction.
    /// </summary>
    public class SoftwareTypeInfo
    {
        public string ManufID;

        public SoftwareTypeInfo(bool bRunByWS)
        {
            ManufID = bRunByWS ? "02" : "01";
        }
    }
}
