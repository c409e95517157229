/*
 * Holds one terminal's settings loaded from files in its working directory: START, JENR and DATA
 * records, PinPad hash strings and some records read on demand. Each file is read through a BLL
 * class created on first use. InstallTerminal loads START, then JENR, then DATA; for a terminal
 * with a parent it copies the parent's connection settings and last transmit block, then computes
 * the hashes. Callers edit JENR and DATA in memory and save them with UpdateJenr and UpdateDATA.
 * START and DATA are read once per instance, while JENR is reread on each install.
 */
using System;
using System.Linq;
using Utils;
using ModelInsideData;
using TransStructures;
using TransDAL;
using System.IO;

namespace TransEMV {
    public class Terminal {
        private const string JENRFileName = "JENR.txt";
        private const string DATAFileName = "DATA.txt";

        private string WorkingDirectory;

        public BinaryWriter curDownloadBW;

        private Terminal parentTerminal = null;

        private StartInfo start = null;
        private JENRInfo jenr = null;
        private DataInfo data = null;
        private PPHashInfo ppHash = null;
        private Model.DynamicMishudarMasofInfo dynamicMishudarMasof = null;

        private BLL.Start bllStart = null;
        private BLL.JENR bllJENR = null;
        private BLL.Data bllData = null;
        private BLL.DynamicMishudarMasof bllDynamicMishudarMasof = null;
        private BLL.ParammClalim bllParammClalim = null;

        private int receiveBlock = -1;

		private string detailsErrDump = "";

        private TransReportFile transReport = null;
        private DownloadFiles dndFile = null;

        /// <summary>
        /// WD is joined to file names by plain concatenation, so it must end with a separator; for
        /// example, C:\T1\ gives C:\T1\JENR.txt. receiveBlock stays -1 until a caller sets
        /// ReceiveBlock.
        /// </summary>
        public Terminal( string WD, Terminal parentT = null ) {
            this.parentTerminal = parentT;
            this.WorkingDirectory = WD;
            this.receiveBlock = -1;
        }

        public StartInfo Start {
            get { return start; }
        }

        public JENRInfo Jenr {
            get { return jenr; }
        }

        
		public string DetailsErrDump
		{
			get { return detailsErrDump; }
			set { detailsErrDump = value; }
		}


        public DataInfo Data {
            get { return data; }
        }
        
        public PPHashInfo PPHash {
            get { return ppHash; }
        }

        public int ReceiveBlock {
            get { return this.receiveBlock; }
            set { this.receiveBlock = value; }
        }

        public string JenrPath {
            get { return WorkingDirectory + JENRFileName; }
        }

        public Model.DynamicMishudarMasofInfo DynamicMishudarMasof
        {
            get { return dynamicMishudarMasof; }
            set { dynamicMishudarMasof = value; }
        }

        public DownloadFiles DNDfile
        {
            get { return dndFile; }
            set { dndFile = value; }

        }

        public string DATAPath {
            get { return WorkingDirectory + DATAFileName; }
        }

        public Terminal ParentTerminal { get { return parentTerminal; } }

        /// <summary>
        /// Returns false at the first file that fails, with resumeErr holding a fixed message for
        /// that file. errTrace comes from START and then DATA, so a JENR failure leaves the empty
        /// value from START. With bStartOnly only START is read and the hashes are not computed.
        /// </summary>
        public bool InstallTerminal(LogInfo logInfo, out string errTrace, out string resumeErr, bool bStartOnly = false ) {
            
            resumeErr = "";
            if (!ReadStartData(logInfo, out errTrace, out resumeErr)) {
                if (string.IsNullOrEmpty(resumeErr))
                {
                    resumeErr = "שגיאה בקובץ START"; 
                }
                return false;
            }
            if ( bStartOnly )
                return true;

            if (!ReadJENRData(logInfo)) {
                resumeErr = "שגיאה בקובץ JENR";
                return false;
            }
            if (!ReadData(logInfo, out errTrace)) {
                resumeErr = "שגיאה בקובץ DATA";
                return false;
            }

            // This runs after the child's own files are read, so the parent's values overwrite the
            // child's. The parent must already be installed for its Start and data to be present.
            if (this.parentTerminal != null) {
                //PinPad - USE Parent StartData
                if (this.parentTerminal.Start != null) SetParentStartData(this.parentTerminal.Start);
                //PinPad - USE Parent receiveBlockNumber(at last transmit)
                if (this.parentTerminal.data != null) this.data.LastTransmitBlock = this.parentTerminal.data.LastTransmitBlock;
            }

            // Needs jenr and start, which the successful reads above guarantee.
            InitPPHashData();

            return true;
        }

        /// <summary>
        /// Unlike START and DATA, JENR is reread on every call, which replaces any in-memory edits.
        /// A non-empty err counts as failure even when a record came back, and the error text
        /// itself is not logged.
        /// </summary>
        private bool ReadJENRData(LogInfo logInfo) {
            // Read ID from Terminal File
            try {
                if (bllJENR == null) bllJENR = new BLL.JENR();
                string err = "";
                jenr = bllJENR.GetJENRInfo(ref err, this.WorkingDirectory);
                if (jenr == null || err != "")
                    throw new Exception(err);

            } catch {
                Utils.Utils.FileWriteToLog(logInfo, "Get data from JENR file failed ", true);
                return false;
            }
            return true;
        }

        public void ResetJenr() {
            jenr = new JENRInfo();
        }

        /// <summary>
        /// Sets a public field of the current JENR record by its exact name through reflection.
        /// jenr must exist first, from ReadJENRData or ResetJenr. An unknown name makes GetField
        /// return null and the call throw, and SetValue rejects a value of the wrong type.
        /// </summary>
        public void SetJenrByField(string UpdateField, object value) {
            typeof(JENRInfo).GetField(UpdateField).SetValue(jenr, value);
        }

        
        /// <summary>
        /// Maps each message ID to its manpik number and a slot from 0 to 7 in repeatTkefimManpik;
        /// an unknown ID changes nothing. For example, TkefimFutureManpik7 with a date writes that
        /// date and manpik 7 to slot 3, while DateTime.MinValue writes manpik 0 to slot 3. A value
        /// that is not a DateTime sets only the manpik number and leaves the slot's date; a null
        /// value throws.
        /// </summary>
        public void SetJenrTkefimFutureManpik(int AppMsgId, object myValue) {
            int manpik = 0;
            int pos = -1;
            switch (AppMsgId) {
                case (int)AppMsgID.TkefimFutureManpik3: 
                    manpik = 3; 
                    pos = 0;
                    break;
                case (int)AppMsgID.TkefimFutureManpik4: 
                    manpik = 4;
                    pos = 1;
                    break;
                case (int)AppMsgID.TkefimFutureManpik5:
                    manpik = 5;
                    pos = 2;
                    break;
                case (int)AppMsgID.TkefimFutureManpik7: 
                    manpik = 7; 
                    pos = 3;
                    break;
                case (int)AppMsgID.TkefimFutureManpik8: 
                    manpik = 8; 
                    pos = 4;
                    break;
                case (int)AppMsgID.TkefimFutureManpik9: 
                    manpik = 9; 
                    pos = 5;
                    break;
                case (int)AppMsgID.TkefimFutureManpik10: 
                    manpik = 10; 
                    pos = 6;
                    break;
                case (int)AppMsgID.TkefimFutureManpik11: 
                    manpik = 11; 
                    pos = 7;
                    break;
            }

            if (pos != -1) {
                if (myValue.GetType() == typeof(DateTime)) {
                    jenr.repeatTkefimManpik[pos].TkefimFutureManpik = (DateTime)myValue;
                    if ((DateTime)myValue == DateTime.MinValue) manpik = 0;
                }
                jenr.repeatTkefimManpik[pos].manpik = manpik;
            }
        }

        /// <summary>
        /// Fails when the write returns false or reports any error text. The detailed error goes to
        /// the log, and resumeErr gets a fixed message with the JENR path in place of &lt;FN&gt;;
        /// exceptions are handled the same way.
        /// </summary>
        public bool UpdateJenr(LogInfo logInfo, out string resumeErr)
        {
            resumeErr = "";
            try {
                if (bllJENR == null) bllJENR = new BLL.JENR();
                string err;
                if (!bllJENR.WriteChangesToJENRInfo(jenr, out err, this.WorkingDirectory) || err != "") {
                    if (err == "") err = "Error writing file '" + this.JenrPath+"'";
                    Utils.Utils.FileWriteToLog(logInfo, err, false);
                    resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", this.JenrPath);
                    return false;
                }
            } catch (Exception e) {
                Utils.Utils.FileWriteToLog(logInfo, e.Message, false);
                resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", this.JenrPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true at once if START was already loaded, so a later call never refreshes it. On
        /// failure it logs through logInfo.LogFile when logInfo is given and leaves resumeErr
        /// empty, so InstallTerminal supplies its own message.
        /// </summary>
        public bool ReadStartData(LogInfo logInfo, out string err, out string resumeErr)
        {
            resumeErr = "";
            err = "";
            if (start != null)
                return true;
            try
            {
                if (bllStart == null) bllStart = new BLL.Start();
                start = bllStart.GetStartInfo(ref err, this.WorkingDirectory);
                if (start == null || err != "")
                {
                    if (err == "")
                        err = "file is not exists or empty Path = '" + this.WorkingDirectory + "'";
                    throw new Exception(err);
                }                
            }
            catch (Exception e)
            {
                if (logInfo != null) Utils.Utils.FileWriteToLog(logInfo.LogFile, "Get data from 'START' file failed with Error : " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies only these connection and print settings onto this terminal's own START record,
        /// which must already be loaded. It always turns AutoSetDateTime off for that record.
        /// </summary>
        public void SetParentStartData(StartInfo parentStart) {
            start.BackUpTran = parentStart.BackUpTran;
            start.PrintOnScreen = parentStart.PrintOnScreen;
            start.DynamicPrint = parentStart.DynamicPrint;
            start.SizeOfNegBlock = parentStart.SizeOfNegBlock;
            start.Address = parentStart.Address;
            start.TcpipPort = parentStart.TcpipPort;
            start.AutoSetDateTime = false;
        }

        /// <summary>
        /// Cached like START: once data is set, later calls return true without reading the file. A
        /// non-empty err counts as failure.
        /// </summary>
        public bool ReadData(LogInfo logInfo, out string err)
        {
            err = "";
            if (data != null)
                return true;
            try
            {
                if (bllData == null) bllData = new BLL.Data();
                data = bllData.GetDataInfo(ref err, this.WorkingDirectory);
                if (data == null || err != "")
                    throw new Exception(err);                
            }
            catch (Exception e)
            {                
                if (logInfo != null) Utils.Utils.FileWriteToLog(logInfo.LogFile, "Get data from DATA file failed with Error : " + e.Message);
                return false;
            }
            return true;
        }

        public bool UpdateDATA(LogInfo logInfo, out string resumeErr)
        {
            resumeErr = "";
            try
            {
                if (bllData == null) bllData = new BLL.Data();
                string err;
                // Only the return value decides failure here. err is used just for the log text
                // when the write fails.
                if (!bllData.WriteChangesToDataInfo(data, out err, this.WorkingDirectory))
                {
                    if (err == "") err = "Error writing file '" + this.DATAPath + "'";
                    Utils.Utils.FileWriteToLog(logInfo, err, false);
                    resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", this.DATAPath);
                    return false;
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(logInfo, e.Message, false);
                resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", this.DATAPath);
                return false;
            }
            return true;
        }


        public void ResetData() {
            data = new DataInfo();
        }

        /// <summary>
        /// Rebuilds the hash record on every call and fills it only when the JENR retailer equals
        /// the START retailer number. Each file is read only if it exists: a missing file leaves
        /// that field at PPHashInfo's default, and a failed read sets it to empty. Always returns
        /// true; jenr and start must be loaded first.
        /// </summary>
        public bool InitPPHashData() {
            ppHash = new PPHashInfo();
            string Config = this.WorkingDirectory + "Config.txt";
            string CAKey = this.WorkingDirectory + "CAKey.txt";
            string BinTable = this.WorkingDirectory + "BinTable.txt";

            // Check if Retailer Append PinPad
            if (jenr.Retailer == start.RetailerNumber) {
                if (System.IO.File.Exists(Config))
                    if (!Utils.Utils.FileRead(Config, ref ppHash.PinPadParamsHash))
                        ppHash.PinPadParamsHash = "";

                if (System.IO.File.Exists(CAKey))
                    if (!Utils.Utils.FileRead(CAKey, ref ppHash.CAKeysHash))
                        ppHash.CAKeysHash = "";

                if (System.IO.File.Exists(BinTable))
                    if (!Utils.Utils.FileRead(BinTable, ref ppHash.BinHash))
                        ppHash.BinHash = "";
            }

            return true;
        }

        /// <summary>
        /// Reads the record again on each call and does not store it in DynamicMishudarMasof. On an
        /// exception it logs whatever err held at that point and returns null.
        /// </summary>
        public Model.DynamicMishudarMasofInfo GetDynamicMishudarMasof(LogInfo logInfo)
        {
            string err = "";
            if ( this.bllDynamicMishudarMasof == null ) this.bllDynamicMishudarMasof = new BLL.DynamicMishudarMasof();
            Model.DynamicMishudarMasofInfo mishudarMasofInfo = null;
            try
            {
                mishudarMasofInfo = bllDynamicMishudarMasof.GetDynamicMishudarMasof(ref err, this.WorkingDirectory);

            }
            catch
            {
                if (logInfo != null)
                    Utils.Utils.FileWriteToLog(logInfo, "Get data from DynamicMishudarMasof file failed with error: " + err, true);
            }

            return mishudarMasofInfo;
        }

        /// <summary>
        /// Works like GetDynamicMishudarMasof: it reads on each call, returns null after a logged
        /// exception and caches nothing.
        /// </summary>
        public Model.ParammClalimInfo GetParamClalim(LogInfo logInfo)
        {
            string err = "";
            if (this.bllParammClalim == null) this.bllParammClalim = new BLL.ParammClalim();

            Model.ParammClalimInfo paramClalim = null;
            try { paramClalim = bllParammClalim.GetParammClalim(ref err, this.WorkingDirectory); }
            catch
            {
                if (logInfo != null)
                    Utils.Utils.FileWriteToLog(logInfo, "Get data from ParammClalim file failed with error: " + err, true);
            }

            return paramClalim;
        }



        /// <summary>
        /// Creates the report object once, on the first call with bCreate true, from START's
        /// retailer number, so START must be loaded by then. With bCreate false it returns an
        /// existing report or null.
        /// </summary>
        public TransReportFile GetTransReport(bool bCreate = true)
        {
            if (this.transReport == null && bCreate)
                this.transReport = new TransReportFile(this.WorkingDirectory, this.start.RetailerNumber_s);

            return this.transReport;
        }

        

    }
}
