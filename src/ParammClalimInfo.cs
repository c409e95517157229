namespace Model
{
    /// <summary>
    /// Message 1003: the general parameters' version and the number of cards on the host's
    /// blacklist.
    /// </summary>
    public class ParammClalimInfo
    {
        public int Version;
        public int num_of_neg_records;
    }
}
