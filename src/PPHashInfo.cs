namespace ModelInsideData
{
    /// <summary>
    /// The hashes of the PIN pad files the terminal holds ("" when it holds none).
    /// </summary>
    public class PPHashInfo
    {
        public string PinPadParamsHash = "";
        public string CAKeysHash = "";
        public string BinHash = "";
    }
}
