using System;

namespace ModelInsideData
{
    /// <summary>
    /// DATA.txt: the terminal's transmission state.
    /// </summary>
    public class DataInfo
    {
        public long FileNumber;
        public DateTime FileOpenDate;
        public DateTime LastTransmitTransaction;
        public DateTime LastTransmitBlock;
        /// <summary>The batch stage reached (DataFinishTransac); "0" when the last batch ended.</summary>
        public string FinishTransac = "0";

        public void IncrementFileNumber()
        {
            FileNumber++;
        }
    }
}
