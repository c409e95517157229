using System;

namespace ModelInsideData
{
    /// <summary>
    /// JENR.txt: what the terminal last received from the host.
    /// </summary>
    public class JENRInfo
    {
        /// <summary>
        /// The future validity date of one issuer (manpik), from messages 1059-1066.
        /// </summary>
        public class TkefimManpik
        {
            public int manpik;
            public DateTime TkefimFutureManpik;
        }

        public long Retailer;
        public int BlackListGen;
        public int NegRestartCode;
        public int ParammClalimVer;
        public TkefimManpik[] repeatTkefimManpik = new TkefimManpik[]
        {
            new TkefimManpik(), new TkefimManpik(), new TkefimManpik(), new TkefimManpik(),
            new TkefimManpik(), new TkefimManpik(), new TkefimManpik(), new TkefimManpik()
        };
    }
}
