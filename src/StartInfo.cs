using TransStructures;

namespace ModelInsideData
{
    /// <summary>
    /// START.txt: how the terminal is installed. Written by whoever installs the terminal.
    /// </summary>
    public class StartInfo
    {
        const int DefaultNegBlock = 500;

        public long RetailerNumber;
        public string Address = "";
        public int TcpipPort;
        public ConnectType ConnectByType = ConnectType.TCPIP;
        public string ThumbPrint = "";
        public bool DynamicPrint;
        public bool PrintOnScreen;
        public bool PrintOnPrinter;
        public string PrinterName = "";
        public string PrintFontName = "Courier New";
        public float PrintFontSize = 10;
        /// <summary>Days that transaction backups, statistics and old logs are kept; 0: none are made.</summary>
        public int BackUpTran;
        /// <summary>Records a blacklist block; 0 takes the default.</summary>
        public int SizeOfNegBlock;
        public bool AutoSetDateTime;
        /// <summary>Milliseconds a message box waits for an answer.</summary>
        public int MsgBxTimeOut = 30000;
        public bool ReceiptHebrewReverse;

        public string RetailerNumber_s
        {
            get { return RetailerNumber.ToString().PadLeft(7, '0'); }
        }

        public int GetNegBlockValue()
        {
            return SizeOfNegBlock > 0 ? SizeOfNegBlock : DefaultNegBlock;
        }
    }
}
