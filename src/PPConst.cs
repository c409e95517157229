namespace TransStructures
{
    public static class PPConst
    {
        /// <summary>
        /// The PIN pad files, each kept as name.xml with its hash in name.txt.
        /// </summary>
        public static string[] GetPPConst()
        {
            return new string[] { "Config", "CAKey", "BinTable" };
        }
    }
}
