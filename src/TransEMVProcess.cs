/*
 * Runs a terminal's session with the host and updates its local files from the replies. StartBatch
 * takes a lock file and runs BatchByTerminal for each terminal folder reached through m_tranPtr.
 * Before each step it writes the current stage to DATA, so a failure can be reported by stage.
 * StartMsgRequest sends each request, hands every reply to ProcessResponseMsg to be saved under
 * CurWorkDirectory or copied into JENR, and acknowledges replies until one ends the exchange.
 * Afterwards the received black list pieces are merged into NEG files. The connection, the error
 * text and the black list generation are instance fields shared by every step.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Windows.Forms;
using PRUtility;

using TransStructures;
using TransModel;
using TransDAL;
using ModelInsideData;
using Model;
using BLL;

using Utils;



namespace TransEMV
{
    public class TransEMVProcess
    {
        /// <summary>
        /// Log file name. AuthReq and StartBatch append it to Cnf.LogDirectoryPath when
        /// Cnf.WriteTransLog is set; otherwise they pass an empty path to LogInfo.
        /// </summary>
        public const string TransLogFile = "Trans.log";
        /// <summary>
        /// Lock file name, created in CurWorkDirectory by StartBatch through LockApp. It is deleted
        /// at the end only when bLock says this run holds it.
        /// </summary>
        const string BATCH_FILE_LOCK = "TransLock.txt";
        /// <summary>
        /// While this is false, black list replies store no text data, ClearTempNegFile also
        /// deletes NEG.txt and NEGMIN.txt, StartBatch skips NegProcess, and CheckNecessaryFiles
        /// looks only at NEG.bin.
        /// </summary>
        bool NEG_TXT = false;
        /// <summary>
        /// One connection per run. ConnectHost builds it on first use, and BatchByTerminal reuses
        /// it across terminals while it stays connected. StartBatch and AuthReq disconnect it and
        /// set it back to null, so the next call builds a new one.
        /// </summary>
        TCPConnection tcpObject = null;
        /// <summary>
        /// Base folder for the file paths here. Paths are built by plain concatenation such as
        /// CurWorkDirectory + "NEG.bin", so the value has to end with a separator. The current
        /// TRANPTR terminal folder wins, then the folder given to the DLL constructor, then the
        /// configured one. Because it follows m_tranPtr.ind, moving the pointer changes where files
        /// are read and written.
        /// </summary>
        string CurWorkDirectory {
			get { 
							if (m_tranPtr.IsExist)
							{
								return m_tranPtr.GetCurrentTerminalPath();
							}
							if (m_WorkingDirectoryDLL != "")
							{
								return m_WorkingDirectoryDLL;
							}
							return Cnf.WorkingDirectory;			
				}
		}
        ConfigApp Cnf = null;
        /// <summary>
        /// True when transactions arrive as a string; StartBatch sets it for any non-null
        /// sTransactions, even an empty one. False when SendTransactions reads them from a tran
        /// file.
        /// </summary>
        bool m_bSendTranFlag = false;
        /// <summary>
        /// Set from StartBatch's bRunByWS. It suppresses the lock dialog, tran backups and the
        /// screen report, and skips the black list request for a single terminal.
        /// </summary>
        bool m_bRunByWebService = false;
        DisplayProc m_DisplayForm;
        /// <summary>
        /// Closing text shown at the end of StartBatch. NegHashProcess appends the received
        /// generation, RetCodeMngWithUpdateDump puts the main terminal's failure in front, and
        /// StartBatch prefixes the overall result.
        /// </summary>
        string m_finallyMsg = "";
        /// <summary>
        /// Makes the encryption failure message appear once per instance, however many files fail
        /// to encrypt.
        /// </summary>
        bool m_bErrInEnc = false;
        /// <summary>
        /// Multi-terminal pointer. When IsExist is false the run has one terminal. Otherwise ind 0
        /// is the terminal passed to StartBatch and higher indexes are further folders reached by
        /// NextPath; the loops here stop when NextPath returns -1.
        /// </summary>
        TranPTR m_tranPtr = null;
        /// <summary>
        /// Queried by SendTransactions. When it reports a requested session number and date,
        /// nothing is sent and only that session's report is requested.
        /// </summary>
        ApplicationArgs Args = new ApplicationArgs();
        /// <summary>
        /// Cleared when the host answers TRANS_DATA_ALREADY_SENT; RetCodeMngWithUpdateDump then
        /// leaves the stage description out of the failure text.
        /// </summary>
        bool m_MessageFinishTransac = true;
        /// <summary>
        /// Operator error text, one line per failure. It is built only through EditResumeFailed,
        /// which caps its length.
        /// </summary>
        string m_ResumeFailed = "";
        LogInfo m_LogInfo;
        /// <summary>
        /// Host black list generation seen in this run, taken from the first block of a download or
        /// from DynamicMishudarMasof. It is compared with fresh values to decide whether a
        /// half-finished download can continue, and stored in JENR once NEG.bin is rebuilt. It is
        /// -1 when a restart is pending but no DynamicMishudarMasof data could be read, so any host
        /// generation differs from it.
        /// </summary>
        int m_CurHostBlackListGen = 0;
        /// <summary>
        /// Text files written by ProcessResponseMsg that still wait for encryption. They are
        /// encrypted, and the list cleared, when a later reply is an OK or carries JENR update
        /// data.
        /// </summary>
        IList<string> listDataFilesToSecure = new List<string>();
        /// <summary>
        /// Set when another run holds the lock and a duplicate transmit is allowed. JENR, DATA and
        /// received files are then left untouched, and the batch stops after sending transactions.
        /// </summary>
        bool m_bDuplicateRun = false;
        /// <summary>
        /// Comma-separated names of received files, logged at the end of StartBatch. It is filled
        /// only in single-terminal runs.
        /// </summary>
        string m_listDataFiles = "";
        /// <summary>
        /// Working folder passed to the DLL constructor; an empty value leaves CurWorkDirectory on
        /// the configured folder.
        /// </summary>
        string m_WorkingDirectoryDLL="";
        /// <summary>
        /// Download folder from the DLL constructor; DownloadReq prefers it over
        /// Cnf.DownloadDirectory.
        /// </summary>
        string m_DownloadDirectory = "";
        /// <summary>
        /// Tran file to read when no transaction string is given. It may carry its own folder,
        /// which SendTransactions and BatchByTerminal split off.
        /// </summary>
        string m_TranFileToSend = "";
        /// <summary>
        /// Web-service records that failed conversion, joined with ';'. SendTransactions skips them
        /// and GetContentData returns them. A non-empty value turns a successful report into
        /// PartialMessage.
        /// </summary>
        string m_ContentData = "";


        /// <summary>
        /// Stand-alone constructor: the display, the configuration and TRANPTR are built here.
        /// m_LogInfo stays null until AuthReq or StartBatch creates it.
        /// </summary>
        public TransEMVProcess()
        {
            m_DisplayForm = new DisplayProc(EnumTransStatus.ApplicationStart);
            Cnf = new ConfigApp();
            m_tranPtr = new TranPTR(Cnf.WorkingDirectory);
        }

        /// <summary>
        /// Constructor for caller-supplied parts. Non-empty WD and DD override the working and
        /// download folders. A null logInfo is replaced on first use by AuthReq or StartBatch.
        /// </summary>
        public TransEMVProcess(DisplayProc displayForm, TranPTR tranPtr, string WD, string DD, LogInfo logInfo, ConfigApp cnf)
        {
			m_LogInfo = logInfo;
            Cnf = cnf;
            m_tranPtr = tranPtr;
            m_DisplayForm = displayForm;

            m_WorkingDirectoryDLL = WD;
            m_DownloadDirectory = DD;
        }

        /// <summary>
        /// Writes JENR through Terminal.UpdateJenr. A duplicate run reports success without
        /// writing. A write failure adds the returned text to the operator errors and returns
        /// false. An exception is only logged and also returns false, so callers simply abort on
        /// false.
        /// </summary>
        public bool UpdateJenr(Terminal terminalData)
        {
            try
            {
				if (m_bDuplicateRun) 
					return true;
                
				string sError;
                if (!terminalData.UpdateJenr(m_LogInfo, out sError))
                {
                    EditResumeFailed(sError);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, ex.Message,false);
                return false;
            }
            return true;
        }

		/// <summary>
		/// Records in DATA.FinishTransac the stage of the step about to run. The value is set in
		/// memory even in a duplicate run, so the failure report can still name the stage, but it
		/// is written to disk only outside that mode. A failed write returns UnknownError, and
		/// every caller stops on it.
		/// </summary>
		public TransReturnCode UpdateDATAFinishTransac(Terminal terminalData, DataFinishTransac finishTransac)
        {
			terminalData.Data.FinishTransac = ((int)finishTransac).ToString();
            if (m_bDuplicateRun)
                return TransReturnCode.Success;
			string sError="";
			if(!terminalData.UpdateDATA(m_LogInfo, out sError))
			{
				EditResumeFailed(sError);
				return TransReturnCode.UnknownError;
			}
			
            return TransReturnCode.Success;
        }

        /// <summary>
        /// Copies one LastTransmitBlock value to every further terminal. Index 1 is set before the
        /// first pass, so the main terminal at index 0 is skipped. Each folder's DATA is reread
        /// from disk and only that field is changed before writing, which keeps its other fields. A
        /// failure in one folder is logged and the loop goes on.
        /// </summary>
        public void UpdateLastTransmitBlock(Terminal terminalData, DateTime dt)
        {
            m_tranPtr.ind = 1;
            do
            {
                try
                {
                    // The Terminal is built from CurWorkDirectory, which follows m_tranPtr.ind, so
                    // each pass reads the folder the pointer now names.
                    Terminal tempTerm = new Terminal(CurWorkDirectory, terminalData);
                    string sErr;
                    tempTerm.ReadData(m_LogInfo, out sErr);
                    tempTerm.Data.LastTransmitBlock = dt;
                    tempTerm.UpdateDATA(m_LogInfo, out sErr);
                }
                catch (Exception ex)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "Update DATA Failed with Error :" + ex.Message);
                }
            }
            while (m_tranPtr.IsExist && m_tranPtr.NextPath() != -1);
        }

        /// <summary>
        /// Web-service counterpart of the black list step. It copies LastTransmitBlock from the
        /// DATA kept in Cnf.NegPath into this terminal and writes it. An empty NegPath does
        /// nothing, and errors are only logged.
        /// </summary>
        public void UpdateDataFromNegPath(Terminal term)
        {
            try
            {
                if (!string.IsNullOrEmpty(Cnf.NegPath))
                {
                    string sErr;
                    Terminal tempTerm = new Terminal(Cnf.NegPath, null);
                    tempTerm.ReadData(m_LogInfo, out sErr);
                    term.Data.LastTransmitBlock = tempTerm.Data.LastTransmitBlock;
                    term.UpdateDATA(m_LogInfo, out sErr);
                    Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "Update LastTransmitBlock");
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "UpdateDataFromNegPath Failed with Error : " + ex.Message);
            }
        }

        #region Check and Process Messages
        /// <summary>
        /// Parses a reply's text through reflection on the message class dataType. It calls the
        /// parameterless constructor, GetObject(text, true) to build the object, and
        /// GetDataFromObject to turn the object back into text. Non-empty regenerated text replaces
        /// DataMsg, so the file written later holds that form. A missing piece or a null parse
        /// returns null, which ProcessResponseMsg reports as a conversion failure. A failure of the
        /// second conversion is only logged, and the parsed object is still returned.
        /// </summary>
        private object GetEMVObjectByDataType(Type dataType, ref string DataMsg)
        {
            ConstructorInfo cnstMsg = dataType.GetConstructor(Type.EmptyTypes);
            if (cnstMsg == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Class Has no default constractor",false);
                return null;
            }

            object objMsg = cnstMsg.Invoke(new object[] { });
            if (objMsg == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Class Has problem with default constractor",false);
                return null;
            }
            
            MethodInfo mthGetObject = objMsg.GetType().GetMethod("GetObject");
            if (mthGetObject == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Method GetObject", false);
                return null;
            }
           
            object objData = mthGetObject.Invoke(objMsg, new object[] { DataMsg,true });
            
            if (objData == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Convert received Data to object -  " + mthGetObject.ReturnType.ToString(),true);
                return null;
            }

            try
            {
                // Optional step: when GetDataFromObject is missing or throws, DataMsg keeps the
                // received text.
                MethodInfo mthGetDataMsg = objMsg.GetType().GetMethod("GetDataFromObject");
                if (mthGetDataMsg == null)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Method GetDataFromObject",false);
                }
                else
                {
                    string newDataMsg = (string)mthGetDataMsg.Invoke(objMsg, new object[] { objData });
                    if (newDataMsg != null && newDataMsg != "")
                        DataMsg = newDataMsg;
                }
            }
            catch 
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem to get new string data from object",true);
            }

            return objData;

        }

        #endregion

        #region Send msg Process
        /// <summary>
        /// Appends one line to the operator error text and shows the whole text again. On non-main
        /// terminals the line is prefixed with the terminal number ind + 1, so ind 1 shows as
        /// terminal 2. Once more than ten lines exist, the "_ _ _" marker is added and every later
        /// call returns at the first check. Example: with ten lines an eleventh is still added; the
        /// next call counts eleven and adds only the marker.
        /// </summary>
        private void EditResumeFailed(string s)
        {
            if (m_ResumeFailed.IndexOf("_ _ _") != -1)
                return;
            if (m_ResumeFailed != "")
                m_ResumeFailed += "\r\n";
            // "\r\n".ToArray() is the pair of characters, so the split breaks on either one and
            // RemoveEmptyEntries drops the empty pieces between them. The result is the number of
            // lines.
            if (m_ResumeFailed.Split("\r\n".ToArray(),StringSplitOptions.RemoveEmptyEntries).Count() > 10)
            {
                m_ResumeFailed += "_ _ _";
            }
            else
            {
                if (m_tranPtr.IsExist && m_tranPtr.ind > 0)
                {
                    string ind = (m_tranPtr.ind + 1).ToString();
                    ind = "מסוף " + ind + " : ";
                    m_ResumeFailed += ind;
                }
                m_ResumeFailed += s;
            }
            
            // Without a display form the text is kept but not shown.
            if (m_DisplayForm != null)
                m_DisplayForm.DisplayMsg(m_ResumeFailed, EnumTransStatus.ErrOccurInTrans,true);
        }

        /// <summary>
        /// Saves one reply and applies its side effects; it returns false only when the exchange
        /// should stop with an error. It first decompresses, then handles the reply by kind: pin
        /// pad XML, black list blocks, typed data copied into JENR or DynamicMishudarMasof, or a
        /// download block streamed to its temp file. Finally the text goes to &lt;name&gt;.txt and
        /// any binary buffer to &lt;name&gt;.bin. An OK reply, or one carrying update data, also
        /// saves JENR and encrypts earlier text files. objRsp is set only for download file
        /// replies.
        /// </summary>
        private bool ProcessResponseMsg(Terminal terminalData, string DisplayText, TransEMVMsg RspMsg, bool bFirst, out object objRsp)
        {
            objRsp = null;
            string fileNameExt = "";
            string sWriteError = "";
            string data = null;
            byte[] dataBuf = null;
            // Sequence numbers above 1 are follow-on blocks of one file and are appended; sequence
            // 1 starts the file again. The black list and download branches below override this.
            bool Append = RspMsg.HeaderBody.MsgSeq > 1;
            string MaskingData = "";
            bool bInWorkDir = true;
            bool bLastBlock = true;
            BinaryWriter bwData = null;
            string sEncError = null;


            // if in duplicate mode, do not update anything
            if (m_bDuplicateRun)
                return true;
            

            // Non-OK replies are announced on the display by their numeric message id.
            if (RspMsg.HeaderBody.AppMsgId != (int)AppMsgID.OkResponse)
            {                           
	            MaskingData = "מתקבל מסר - " + RspMsg.HeaderBody.AppMsgId.ToString();

	            m_DisplayForm.DisplayMsg(MaskingData,EnumTransStatus.DataWaiting,true);
            
                if (RspMsg.HeaderBody.AppMsgId == (int)AppMsgID.DownloadFileReply)
                    MaskingData += "cc";
            }


            // Compressed payloads are expanded to UTF-8 text before any branch reads Data. Pin pad
            // messages are left as received.
            if (RspMsg.HeaderBody.Compressed && RspMsg.Header.MessageCode != (int)MessageCodeType.GetPinPad)
            {
                RspMsg.Data = Encoding.UTF8.GetString(Utils.Utils.CompressedStringToBytes(RspMsg.Data));
            }
            
            // A reply missing from the message table is still saved, under a file named after its
            // numeric id, so its raw Data is written below.
            if (RspMsg.MsgDtl == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Unknown messsage!!!",true);
				EditResumeFailed("מסר לא מזוהה, <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
				fileNameExt = RspMsg.HeaderBody.AppMsgId.ToString();
            }
            else
            {
                // JENR is saved and pending text files are encrypted only for an OK reply or for
                // one that updates JENR data. A failed JENR write stops processing.
                if (RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse 
                    || !string.IsNullOrEmpty(RspMsg.MsgDtl.UpdateData))
                {
                    if (terminalData.Jenr != null && !UpdateJenr(terminalData))
                        return false;
                    
                    if (RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse
                        && RspMsg.Header.MessageCode != (int)MessageCodeType.OkResponse
                        && RspMsg.Header.MessageCode != (int)MessageCodeType.Transaction
                        && RspMsg.Header.MessageCode != RspMsg.HeaderBody.Reason)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Unknown Checking message",true);
                    }
                    
				    // secure all data files
                    if (listDataFilesToSecure.Count > 0)
                    {
                        try
                        {
                            foreach (string fn in listDataFilesToSecure)
                            {
							    if (!PRUtility.SecurityUtility.EncryptAshEMVFile(fn, ref sEncError, Cnf.ProtectionScope)
                                || sEncError != "")
                                {
                                    if(sEncError != "")
                                        Utils.Utils.FileWriteToLog(m_LogInfo, sEncError,false);
                                    else
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + fn,false);
                                    if (!m_bErrInEnc)
                                    {
                                        EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                                        m_bErrInEnc = true;
                                    }
                                }
                            }

                            listDataFilesToSecure.Clear();
                        }
                        catch
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "ERROR ON ENCRYPTION",false);
                        }
                    }
            
			    }
                if (RspMsg.MsgDtl.FileName != "")
                {
                    // Handles pin pad replies for CA keys, the BIN table or parameters. The
                    // parameter data goes to <FileName>.xml, and data is set to the reply's hash,
                    // so the .txt file written below stores the hash. An unparsable reply or a
                    // failed write stops the batch.
                    if (RspMsg.Header.MessageCode == (int)MessageCodeType.GetPinPad
                        && (RspMsg.MsgDtl.AppCode == AppMsgID.GetPinPadCA 
						    || RspMsg.MsgDtl.AppCode == AppMsgID.GetPinPadBin 
						    || RspMsg.MsgDtl.AppCode == AppMsgID.GetPinPadParams))
                    {
					    PinPadRspMsg ppRsp = PinPadRspMsg.CreateIfMatch(RspMsg.Data);
					    if(ppRsp != null)
					    {
						    if (!Utils.Utils.FileWrite(CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml",
						                               Append, ppRsp.ParamData, ref sWriteError))
						    {
							    Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode) + "," + CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml",true);

							    EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml"));
							    
							    return false;
						    }
						    
						    data = ppRsp.DataHash;
					    }
					    else{
						    Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId.ToString(),false);
						    
						    EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",RspMsg.HeaderBody.AppMsgId.ToString()));
						    
						    return false;
					    }
                    }

				    
                    // Black list blocks. BlackListReply and BlackListReplyError restart the file;
                    // other blocks append. Error replies and authorization replies carry a leading
                    // part of NegSmallLen bytes, which is cut off before parsing. The text form is
                    // kept only when NEG_TXT is set; the hashed binary form always goes to
                    // dataBuf.
                    if (RspMsg.Header.MessageCode == (int)MessageCodeType.BlackList
                        || RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReply)
                    {
                        if (RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReply || RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReplyError)
                            Append = false;
                        else
                            Append = true;

                        byte[] negRsp; 
                        if (RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReplyError)
                        {
                            // Example: a 1000-byte buffer with a NegSmallLen of 40 leaves a
                            // 960-byte array holding bytes 40 to 999.
                            negRsp = new byte[RspMsg.BufData.Length - NegResponseData.NegSmallLen];
                            Array.Copy(RspMsg.BufData, NegResponseData.NegSmallLen, negRsp, 0, RspMsg.BufData.Length - NegResponseData.NegSmallLen);
                        }
                        else if (RspMsg.Header.MessageCode == (int)MessageCodeType.Authorization)
                        {
                            negRsp = new byte[RspMsg.BufData.Length - AuthMsg.NegSmallLen];
                            Array.Copy(RspMsg.BufData, AuthMsg.NegSmallLen, negRsp, 0, RspMsg.BufData.Length - AuthMsg.NegSmallLen);
                        }
                        else
                            negRsp = RspMsg.BufData;
                        NegResponseData negData = new NegResponseData(negRsp, RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReply || RspMsg.MsgDtl.AppCode == AppMsgID.BlackListReplyError);
					    
					    if(NEG_TXT)
						    data = negData.Data;
					    else
						    data = "";
					    dataBuf = HashNegFile.ConvertToHashData(negData.Data);

					    
					    
                        if (RspMsg.Header.MessageCode == (int)TransStructures.MessageCodeType.BlackList
                            && RspMsg.MsgDtl.AppCode != AppMsgID.BlackListReplyError)
                        {
                            // On the first block of this exchange, a pending restart is dropped
                            // when the host generation differs from the remembered one. The
                            // restart code becomes 0, ClearTempNegFile(0) deletes all three piece
                            // files, JENR is saved and block counting restarts. The host
                            // generation is then remembered for later checks.
                            if (bFirst)
                            {
                                if (terminalData.Jenr.NegRestartCode != 0 && negData.HostBlackListGen != m_CurHostBlackListGen)
                                {
                                    terminalData.Jenr.NegRestartCode = 0;
                                    ClearTempNegFile(terminalData.Jenr.NegRestartCode);
                                    if (!UpdateJenr(terminalData))
                                        return false;
                                    terminalData.ReceiveBlock = 0;
                                }
                                m_CurHostBlackListGen = negData.HostBlackListGen;
                            }
                            try
                            {
                                // ReceiveBlock counts the blocks of the current download.
                                // RetCodeMngWithUpdateDump uses it to report after which block a
                                // failure came. An exception here affects only the display and is
                                // logged.
                                terminalData.ReceiveBlock += 1;
                                m_DisplayForm.DisplayMsg("בלוק - " + terminalData.ReceiveBlock.ToString(), EnumTransStatus.BlockPassedSuccessfully, true);
                            }
                            catch (Exception ex)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "HERE!!!!! : " + ex.Message,true);
                            }
                            // The first block decides the restart code that is stored in JENR: the
                            // full list, removes or adds. It is saved at once so an interrupted
                            // run can resume the same kind of download. NegReq maps these values
                            // back to the same message ids.
                            if (terminalData.ReceiveBlock == 1)
                            {
                                if (RspMsg.MsgDtl.AppCode == AppMsgID.SendBlackList)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestart.All;
                                else if (RspMsg.MsgDtl.AppCode == AppMsgID.SendRemove)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestart.RemoveUpdate;
                                else if (RspMsg.MsgDtl.AppCode == AppMsgID.SendAdd)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestart.AddUpdate;

                                if (!UpdateJenr(terminalData))
                                    return false;
                            }

                            // The last block resets the counter, so a later download starts again
                            // at block 1.
                            if (negData.LastBlock)
                                terminalData.ReceiveBlock = 0;
                        }
                    }

				    #region New Message Parsing
                    try
				    {
	                    // Typed parsing: the reply's DataType parses Data, and a null result stops
	                    // the batch. When UpdateData and FieldInDataType are set, that field of
	                    // the parsed object is copied into JENR. Ids in the TkefimFutureManpik3 to
	                    // TkefimFutureManpik11 range go through SetJenrTkefimFutureManpik keyed by
	                    // message id; all others go through SetJenrByField by name.
	                    if (RspMsg.MsgDtl.DataType != null)
	                    {
	                        object msg = GetEMVObjectByDataType(RspMsg.MsgDtl.DataType, ref RspMsg.Data);

						    if (msg == null)
	                        {
							    EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",RspMsg.HeaderBody.AppMsgId.ToString()));
	                            return false;
	                        }
	
						    try
						    {
							    if (msg != null &&
                                    RspMsg.MsgDtl.UpdateData != "" &&
	                                RspMsg.MsgDtl.FieldInDataType != "")
							    {
                                    // GetField returns null for an unknown name, so a wrong
                                    // FieldInDataType throws here and is reported as an update
                                    // failure.
                                    object fValue = msg.GetType().GetField(RspMsg.MsgDtl.FieldInDataType).GetValue(msg);
                                    
                                    if (RspMsg.HeaderBody.AppMsgId >= (int)AppMsgID.TkefimFutureManpik3 && RspMsg.HeaderBody.AppMsgId <= (int)AppMsgID.TkefimFutureManpik11)
								    {
									    terminalData.SetJenrTkefimFutureManpik(RspMsg.HeaderBody.AppMsgId, fValue);					
								    }
								    else
								    {
								        terminalData.SetJenrByField(RspMsg.MsgDtl.UpdateData, fValue);								
								    }
							    }
							    // The DynamicMishudarMasof object is kept on the terminal;
							    // BatchByTerminal later reads its download flag.
							    if (msg != null 
                                    && RspMsg.HeaderBody.AppMsgId == (int)AppMsgID.DynamicMishudarMasof
							        && typeof(DynamicMishudarMasofInfo) == msg.GetType())
							    {
							        terminalData.DynamicMishudarMasof = (DynamicMishudarMasofInfo)msg;

                                    // With AutoSetDateTime the system clock is set from the host
                                    // time. The display timer is stopped before the change and
                                    // started again after it.
                                    if (terminalData.Start.AutoSetDateTime)
                                    {
                                        DateTime dt = ((DynamicMishudarMasofInfo) msg).GetDT();
                                        m_DisplayForm.AutoSetDT_StopTimer(dt);
                                        Utils.Utils.AutoSetDateTime(dt);
                                        m_DisplayForm.AutoSetDT_StartTimer();
                                    }

                                    // Same generation check as for the first black list block, but
                                    // without deleting files. When NegReq later runs with the zero
                                    // code, ClearTempNegFile removes every piece.
                                    if (terminalData.Jenr.NegRestartCode != 0 
                                        && ((DynamicMishudarMasofInfo)msg).BlackListGen != m_CurHostBlackListGen)
                                    {
                                        terminalData.Jenr.NegRestartCode = 0;
                                        if (!UpdateJenr(terminalData))
                                            return false;
                                    }
							    }
						    }
						    catch(Exception ex)
						    {
							    Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Update data  of Message " + RspMsg.HeaderBody.AppMsgId +" , "+RspMsg.MsgDtl.UpdateData +" : "+ ex.Message,true);
							    
							    EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",RspMsg.HeaderBody.AppMsgId.ToString()));

	                            return false;
						    }
	                    }
				    }
				    catch(Exception ex)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId + " : " + ex.Message,true);

                        return false;

                    }
				    #endregion
				    
                    fileNameExt = RspMsg.MsgDtl.FileName;
                }
                else if (RspMsg.Header != null
                         && RspMsg.Header.MessageCode == (int)MessageCodeType.DownloadCheck
                         && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadFileReply)
                {
				    DownloadReceiveFile_1804 msg = DownloadReceiveFile_1804.CreateIfMatch(RspMsg.Data, RspMsg.BufData);
				    if(msg != null)
				    {
					    objRsp = msg;
					    // Only new and partial updates carry file data. Other types store nothing and
					    // end the method with an empty file name.
					    if (msg.UpdateType == (int)Download_1804_UpdateType.New || msg.UpdateType == (int)Download_1804_UpdateType.Partial)
					    {
                            m_DisplayForm.DisplayMsg("בלוק - " + msg.BlockNumber.ToString(), EnumTransStatus.BlockPassedSuccessfully, true);
                            // Only the first block in one StartMsgRequest call overwrites; later
                            // blocks append. The temp name is used as given, without
                            // CurWorkDirectory. The open writer is reused between blocks through
                            // terminalData.curDownloadBW.
                            if (!bFirst)
                                Append = true;
						    
	                        data = "";
	                        dataBuf = msg.Data;

						    fileNameExt = terminalData.DNDfile.GetTempReceiveFileName(msg.FileName);
	                        
	                        bInWorkDir = false;

	                        bLastBlock = msg.LastBlock == (int)Download_1804_LastBlock.Last;

	                        if (terminalData.curDownloadBW != null)
	                            bwData = terminalData.curDownloadBW;
					    }
					    else
						    fileNameExt = "";
				    }
                    else{
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId,false);
					    
					    EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",RspMsg.HeaderBody.AppMsgId.ToString()));
					    
					    return false;
                    }
                }
            }
			
			// An empty name means there is nothing to store, as for download replies of other
			// update types.
			if(fileNameExt == "")
				return true;

            string sFilePath = "";

            // data stays null when no branch produced its own text, so the received Data is
            // written. An empty string from a branch means the text output is suppressed.
            if (data == null)
                data = RspMsg.Data;

            // The .txt path is also remembered below for encryption.
            if (data != "")
            {
                sFilePath = CurWorkDirectory + fileNameExt + ".txt";
                if (!Utils.Utils.FileWrite(sFilePath, Append, data, ref sWriteError))
                {
					Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode) + ", " + sWriteError,true);

                    EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", sFilePath));
                    return false;
                }
            }

            if (dataBuf != null)
            {
                // Work-folder names get CurWorkDirectory in front, and ".bin" when they have no
                // extension. bwData and bLastBlock pass the open writer through FileWrite; when
                // this is not the last block, the writer is stored on the terminal for the next
                // one. Write failures on authorization replies are only logged.
                string sFn = (bInWorkDir) ? (CurWorkDirectory + fileNameExt) : fileNameExt;
                if (String.IsNullOrEmpty(Path.GetExtension(sFn)))
                    sFn += ".bin";

                if (!Utils.Utils.FileWrite(sFn,
                    Append, dataBuf, ref sWriteError, 
                    ref bwData, bLastBlock))
                {
					Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode) + ", " + sWriteError,true);
					
					if (RspMsg.Header.MessageCode != (int)MessageCodeType.Authorization)
					{
						EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", sFn));
						return false;
					}
                }
                if (!bLastBlock)
                    terminalData.curDownloadBW = bwData;

                try
                {
                    // Only the first received file of an exchange is listed, and only in
                    // single-terminal runs. Naming errors are ignored.
                    if (bFirst && !m_tranPtr.IsExist)
                        m_listDataFiles += (!String.IsNullOrEmpty(m_listDataFiles) ? ", " : "") +
                                           Path.GetFileNameWithoutExtension(sFn);
                }
                catch 
                {
                    
                }
            }
				
            // Each text path is queued once for encryption; appending more blocks to the same file
            // does not queue it again. Example: blocks 1 and 2 of one file both arrive here with
            // the same path, and only the first adds it.
            if (sFilePath != "" && !listDataFilesToSecure.Contains(sFilePath))
            {
                if (sFilePath != "")
                    listDataFilesToSecure.Add(sFilePath);

				try
                {
                    if (!m_tranPtr.IsExist)
                        m_listDataFiles += (!String.IsNullOrEmpty(m_listDataFiles) ? ", " : "") +
                                           Path.GetFileNameWithoutExtension(sFilePath);
                }
                catch 
                {
                    
                }
            }
            
            
            return true;
        }

        /// <summary>
        /// Opens the shared connection, building it on first use from START's address and port. For
        /// CERT_SSL the thumbprint loses its spaces and the first seven characters of
        /// RetailerNumber_s are passed; a shorter number throws and ends in UnknownError. A
        /// CHostException gives ConnectionFailed, with its code kept in DetailsErrDump for the
        /// report, or ClosedByUser when the user closed the display.
        /// </summary>
        private TransReturnCode ConnectHost(Terminal terminalData, string connectHeaderTxt = "")
        {
            try
            {
                m_DisplayForm.DisplayMsg("התחברות...", EnumTransStatus.WaitingForConnection, true);

                if (terminalData.Start == null)
                {
                    throw new Exception("Problem with START data");
                }

                string thumbPrint = "";
                string retailerNumber = "";
                if (terminalData.Start.ConnectByType == ConnectType.CERT_SSL)
                {
                    thumbPrint = terminalData.Start.ThumbPrint.Replace(" ", "");
                    retailerNumber = terminalData.Start.RetailerNumber_s.Substring(0, 7);
                }

                // An existing connection object is kept; only Connect runs again, with the header
                // text.
                if (tcpObject == null)
                {
                    tcpObject = new TCPConnection(m_LogInfo, terminalData.Start.Address, terminalData.Start.TcpipPort, terminalData.Start.ConnectByType == ConnectType.CERT_SSL, thumbPrint, m_DisplayForm, retailerNumber);
                }
                tcpObject.Connect(connectHeaderTxt);
            }
			catch(CHostException ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, ex.Message,true);
                if (m_DisplayForm.isClosedByUser())
                    return TransReturnCode.ClosedByUser;

                string sErrorCode = ex.GetErrorMsg();
                if(sErrorCode != "")
                {
                    terminalData.DetailsErrDump = sErrorCode;
                    sErrorCode = "תקלת תקשורת " + sErrorCode;
                }
                else
                    sErrorCode = "תקלת תקשורת";
                EditResumeFailed(sErrorCode);
                return TransReturnCode.ConnectionFailed;
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Exit With Error: " + ex.Message,false);
                EditResumeFailed("ארעה שגיאה !");
                return TransReturnCode.UnknownError;
            }
            return TransReturnCode.Success;
        }

        /// <summary>
        /// Runs one request/reply conversation. Each reply is checked for a host error and
        /// processed by ProcessResponseMsg. It then either ends the loop or is answered with an
        /// AckMsg that asks for the next reply. MsgID is passed by ref, so the caller's counter
        /// follows the ids used here. outResult receives the reply the caller needs, such as the
        /// batch result, the download info or the authorization answer.
        /// </summary>
        private TransReturnCode StartMsgRequest(string DisplayText, 
                                                TransEMVMsg ReqMsg, 
                                                Terminal terminalData,
                                                ref int MsgID,
                                                OptionalOut<TransEMVMsg> outResult = null,
                                                bool bClearMsgDisplay = true)
        {
            bool bErrOccur = false;
            bool bFirstRecvMessage = true;
            try
            {
                m_DisplayForm.DisplayMsg(DisplayText + ", נא להמתין ...", EnumTransStatus.WaitingForConnection, bClearMsgDisplay);

                TransEMVMsg RspMsg = null;
				
                if (terminalData.Start == null)
                {
                    throw new Exception("Problem with 'START' data");
                }
                if (tcpObject == null)
                {
                    throw new Exception("TCPIP Error");
                }

                // The loop also ends when SendRequest returns null. That case falls to the failure
                // check after the loop.
                do
                {
                    RspMsg = tcpObject.SendRequest(ReqMsg);

                    if (RspMsg != null)
                    {
						// These message codes only add a disconnect line; processing continues.
						if (RspMsg.Header.MessageCode == (int)MessageCodeType.CheckHebaMessage
						    || RspMsg.Header.MessageCode == (int)MessageCodeType.HostMessage)
							EditResumeFailed("ניתוק מהמרכז");
						
						
                        // Header.Error is text, and a value above zero is a host error. The reason
                        // code text is shown when known; otherwise the raw error, reason and field
                        // numbers are shown. TERMINAL_DATA_RESET clears JENR and DATA and reruns
                        // CheckNecessaryFiles, and TRANS_DATA_ALREADY_SENT hides the stage in the
                        // report. An error on an authorization request still goes through
                        // processing, so AuthReq can return its reason code; any other error ends
                        // the loop.
                        if (Convert.ToInt32(RspMsg.Header.Error) > 0)
                        {
							string rcText = TransError.GetReasonCodeText(RspMsg.HeaderBody.Reason);
                            if(rcText == "")
                                EditResumeFailed("קוד שגיאה : '<ER>', קוד סיבה : '<RC>', שדה מספר : <FE>"
								                 .Replace("<ER>", RspMsg.Header.Error)
								                 .Replace("<RC>", RspMsg.HeaderBody.Reason.ToString())
								                 .Replace("<FE>", RspMsg.HeaderBody.FieldInErr.ToString()));
                            else
                            {
                                EditResumeFailed(rcText+"("+RspMsg.HeaderBody.Reason.ToString()+")");
                                terminalData.DetailsErrDump = rcText;
                            }
                            if (RspMsg.HeaderBody.Reason == (int)ReasonCodeTypes.TERMINAL_DATA_RESET)
                            {
                                terminalData.ResetJenr();
                                terminalData.ResetData();

                                CheckNecessaryFiles(ref terminalData);
                            }
                            if (RspMsg.HeaderBody.Reason == (int)ReasonCodeTypes.TRANS_DATA_ALREADY_SENT)
                                m_MessageFinishTransac = false;
                            bErrOccur = true;
                            if (RspMsg.Header.MessageCode != (int)MessageCodeType.Authorization 
                                || RspMsg.MsgDtl.AppCode != AppMsgID.AuthReq)
                                break;
                        }

                        // bFirstRecvMessage is true only for the first reply of this call.
                        // ProcessResponseMsg uses it to start new files and to check the black
                        // list generation once.
                        object obj = null;
                        if (!ProcessResponseMsg(terminalData, DisplayText, RspMsg, bFirstRecvMessage, out obj))
                        {
                            bErrOccur = true;
                            break;
                        }
                        
                        bFirstRecvMessage = false;

						// Replies in this list end the exchange. Only the batch result
						// (Transaction with TransactionBatchResult) and the download info reply
						// are handed to outResult; other closing replies just break. Reason 9999
						// with an OK app code also closes a Transaction exchange.
						if (RspMsg.Header.MessageCode == (int)MessageCodeType.OkResponse
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.Transaction
						        && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse
						        && RspMsg.HeaderBody.Reason == 9999)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.Transaction
						        && RspMsg.MsgDtl.AppCode == AppMsgID.StatusOk)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.Transaction
						        && RspMsg.MsgDtl.AppCode == AppMsgID.TransactionBatchResult)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.DownloadCheck
						        && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadInfoReply)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.BusinessGuaranteeSPAPI
						        && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.BlackList
						        && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.GetPinPad
						        && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.HostMessageResp
						        && RspMsg.MsgDtl.AppCode == AppMsgID.StatusOk)
						    || (RspMsg.Header.MessageCode == (int)MessageCodeType.DownloadCheck
						        && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse)
						   )
						{
							if (outResult != null
							    && ((RspMsg.Header.MessageCode == (int)MessageCodeType.Transaction
							         && RspMsg.MsgDtl.AppCode == AppMsgID.TransactionBatchResult)
							        || (RspMsg.Header.MessageCode == (int)MessageCodeType.DownloadCheck
							            && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadInfoReply)))
								outResult.Result = RspMsg;
							break;
						}

                        // During a black list edition check, each reply is copied to outResult, so
                        // it ends up holding the last one.
                        if (ReqMsg.Header.MessageCode == (int)MessageCodeType.BlackList
                            && ReqMsg.HeaderBody.AppMsgId == (int)AppMsgID.CheckNegEdition)
                            outResult.Result = RspMsg;

                        if( RspMsg.Header.MessageCode == (int)MessageCodeType.BusinessGuaranteeSPAPI
								&& RspMsg.MsgDtl.AppCode == AppMsgID.BusinessGuaranteeSPAPIClientCalc)
                            outResult.Result = (TransEMVMsg)RspMsg.Clone();
						
						// An OK app code with reason 0 ends the exchange, even for message codes
						// not in the list above.
						if(RspMsg.MsgDtl != null
						   && RspMsg.HeaderBody.Reason == 0
						   && RspMsg.MsgDtl.AppCode == AppMsgID.OkResponse)
							break;

						// The authorization answer ends the exchange and is returned, also when it
						// carried a host error.
						if(RspMsg.MsgDtl != null 
						   && RspMsg.Header.MessageCode == (int)MessageCodeType.Authorization
						   && RspMsg.MsgDtl.AppCode == AppMsgID.AuthReq)
						{
							if (outResult != null)
								outResult.Result = RspMsg;
							break;
						}

                        // A download ends on its last block, or when the update type says no data
                        // follows (NotExist, Same, Old). bNewData tells DownloadReq whether a temp
                        // file was written. Earlier blocks of New or Partial updates fall through
                        // to the ack.
                        if (RspMsg.MsgDtl != null
                           && RspMsg.Header.MessageCode == (int)MessageCodeType.DownloadCheck
                           && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadFileReply
                           && obj != null)
                        {
                            if (((DownloadReceiveFile_1804) obj).LastBlock == (int) Download_1804_LastBlock.Last
                                || ((DownloadReceiveFile_1804) obj).UpdateType == (int) Download_1804_UpdateType.NotExist
                                || ((DownloadReceiveFile_1804) obj).UpdateType == (int) Download_1804_UpdateType.Same
                                || ((DownloadReceiveFile_1804) obj).UpdateType == (int) Download_1804_UpdateType.Old)
                            {
                                outResult.Result = RspMsg;
                                outResult.bNewData = (((DownloadReceiveFile_1804)obj).UpdateType == (int)Download_1804_UpdateType.New
                                    || ((DownloadReceiveFile_1804)obj).UpdateType == (int)Download_1804_UpdateType.Partial);

							    break;
                            }
						}


						// Each ack uses the reply's id plus one. Example: a reply with ReplyID 7
						// sets MsgID to 8, and the ack goes out with id 8, echoing the reply's
						// message code, app id and sequence.
						MsgID = RspMsg.Header.ReplyID + 1;
						ReqMsg = new AckMsg(RspMsg.Header.MessageCode,
						                    RspMsg.HeaderBody.AppMsgId,
						                    MsgID,
						                    RspMsg.HeaderBody.MsgSeq);       

                    }
                }
                while (RspMsg != null);

                if (m_DisplayForm.isClosedByUser())
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Terminated By the User", true);
					return TransReturnCode.ClosedByUser;
				}

                if (ReqMsg == null)
                    return TransReturnCode.Success;
                // Leaving the loop through a null reply, or after a host or processing error,
                // gives UnknownError.
                if (RspMsg == null || bErrOccur)
                    return TransReturnCode.UnknownError;

            }
			catch(CHostException ex)
            {
                // Same handling as in ConnectHost: the error code is kept in DetailsErrDump and
                // the result is ConnectionFailed unless the user closed the display.
                Utils.Utils.FileWriteToLog(m_LogInfo,ex.Message,true);

                if (m_DisplayForm.isClosedByUser())
                    return TransReturnCode.ClosedByUser;
                string sErrorCode = ex.GetErrorMsg();
                if(sErrorCode != "")
                {
                    terminalData.DetailsErrDump = sErrorCode;
                    sErrorCode = "תקלת תקשורת " + sErrorCode;
                }
                else
                    sErrorCode = "תקלת תקשורת";
                EditResumeFailed(sErrorCode);

                return TransReturnCode.ConnectionFailed;
            }
			catch (Exception ex)
            {
				Utils.Utils.FileWriteToLog(m_LogInfo, "Exit With Error: " + ex.Message,false);
                EditResumeFailed("ארעה שגיאה !");
                // An ExceptionUIMessage adds its own operator text after the generic line.
                if(ex.GetType() == typeof(ExceptionUIMessage))
                    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);
                return TransReturnCode.UnknownError;
            }

            return TransReturnCode.Success;
        }
        #endregion

        /// <summary>
        /// Web-service records skipped by the last SendTransactions, separated by ';'. It is empty
        /// when every record was sent.
        /// </summary>
        public string GetContentData()
        {
            return m_ContentData;
        }
        
        /// <summary>
        /// Sends one batch of transactions and fetches the summary report. A 1401 header opens the
        /// batch, records go out in 1402 blocks, and a 1403 check with running totals closes it;
        /// the host's check reply decides success. On success the tran file is removed and the
        /// statistics and DATA are updated. The report is then requested and written to the report
        /// file, also when there was nothing to send. Returns PartialMessage when web records were
        /// skipped, and UnknownError when the check failed.
        /// </summary>
        public TransReturnCode SendTransactions(Terminal terminalData, string sTransactions, ref int MsgID,
            OptionalOut<StartBatchOut> outParm = null)
        {
            bool bSuccessOK = false;
            bool bNoTransactionsToSend = false;
            if (terminalData.Data == null)
            {
                throw new Exception("Problem with 'DATA' data");
            }
            if (terminalData.Start == null)
            {
                throw new Exception("Problem with 'START' data");
            }
            
            
            TransactionCheckingMsg reqChkMsg = null;
            TransactionOKResponse obRsp = null;
            TransactionReportReq reqReportMsg = null;
            TransactionReportRsp repRspMsg = null;
            OptionalOut<TransEMVMsg> respSendTransaction = new OptionalOut<TransEMVMsg>();
            OptionalOut<TransEMVMsg> respReport= new OptionalOut<TransEMVMsg>();
            TransReturnCode retCode;
            

            StatisInfo tranStatis = null;

			EmvTran.clsISO isoMsg = null;
            EmvTran.clsTran cTran = null;
            long sessionNumToBack = 0;
            string[] tranArr = null;
            string tranFolder = "";
            StreamWriter swBackupTran = null;
            String tranBackupName = "";
            string errBackup = "";
            String manufID = "";
            DateTime currDate = DateTime.Now.Date;
            int tranPtr = 0;
            try
            {
                m_DisplayForm.DisplayMsg("שידור עסקאות", EnumTransStatus.WaitingForConnection, true);

                // A requested session number means this call only asks for that session's report;
                // sessionNumToBack and currDate then come from Args.
                if (Args.IsSessionNumberReq(ref sessionNumToBack, ref currDate))
                    bNoTransactionsToSend = true;

                // The web service without a transaction string has nothing to send.
                if (!m_bSendTranFlag && m_bRunByWebService)
                    bNoTransactionsToSend = true;
                
                if (!bNoTransactionsToSend)
                {
					isoMsg = new EmvTran.clsISO();
                    cTran = new EmvTran.clsTran();
                    cTran.retailerNum = terminalData.Start.RetailerNumber_s;
                    if (!m_bSendTranFlag)
                    {
						// A file name with a folder is split into name and folder, and a backslash
						// is added to the folder. Without a folder the working folder is used. If
						// splitting throws, the whole value is used as the name.
						if(m_TranFileToSend != null)
						{
							try{
								tranFolder = "";
                                
								cTran.fileName = Path.GetFileName(m_TranFileToSend);
                                tranFolder = Path.GetDirectoryName(m_TranFileToSend);
                                if (String.IsNullOrEmpty(tranFolder))
                                {
                                    tranFolder = CurWorkDirectory;
                                }
                                else if (tranFolder.Substring(tranFolder.Length - 1, 1) != "\\")
                                {
                                    tranFolder += "\\";
                                }

                                cTran.folderName = tranFolder;
							}catch
							{
								cTran.fileName = m_TranFileToSend;
							}
						}
						else
							cTran.folderName = CurWorkDirectory;

						cTran.openR();
                        // Status -6 is handled as the not-found case, as its log text says:
                        // nothing is sent and the report still runs. Any other non-zero status
                        // stops the batch.
                        if (cTran.status != 0)
                        {
                            if (cTran.status == -6)
                            {
                                bNoTransactionsToSend = true;
                                if(!string.IsNullOrEmpty(m_TranFileToSend))
                                    Utils.Utils.FileWriteToLog(m_LogInfo, "'" + cTran.folderName + m_TranFileToSend +
                                                                          "' File NOT FOUND",false);
                            }
                            else
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Open TRAN file Failed with error : " + cTran.sException,false);

								EditResumeFailed("שגיאה בקריאה מקובץ <FN>"
                                                 .Replace("<FN>", cTran.folderName+cTran.fileName));
                                return TransReturnCode.UnknownError;
                            }
                        }
                        else
                        {
                            try
                            {
                                // An empty tran file also means there is nothing to send. A
                                // failure to read its size is ignored.
                                FileInfo fi = new FileInfo(Path.Combine(cTran.folderName, cTran.fileName));
                                if (fi.Length == 0)
                                    bNoTransactionsToSend = true;
                            }
                            catch
                            {
                                
                            }
                        }
                    }
                    else   // from Ws DLL
                    {                    
                        if (string.IsNullOrEmpty(sTransactions))
                            bNoTransactionsToSend = true;
                        else
                        {                        
                            // Records are separated by ';', and empty pieces between separators
                            // are dropped.
                            tranArr = sTransactions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
							if(tranArr == null)
							{
								Utils.Utils.FileWriteToLog(m_LogInfo, "'sTransactions' Parameter is invalid", false);
								return TransReturnCode.UnknownError;
							}
							try{
								Utils.Utils.FileWriteToLog(m_LogInfo, "Transactions Number Of Characters: " + sTransactions.Length + ", Number Of Transactions: " + tranArr.Length, false);
							}catch
							{
							}
                        }
                    }

                    // A backup file is made only when there is something to send, START.BackUpTran
                    // is above zero and the web service is not in use. The unique file goes to the
                    // folder the records come from.
                    if (!bNoTransactionsToSend && terminalData.Start.BackUpTran > 0 &&
                        !m_bRunByWebService)
                    {
                        tranBackupName = Utils.Utils.CreateUniqFile(m_bSendTranFlag ? CurWorkDirectory : cTran.folderName, "tran");
                    }
                }
                /**************************************/
                // send transaction start tran message //
                /**************************************/

                if (!bNoTransactionsToSend)
                {
                    TransactionHeaderMsg reqTranMsg = null;

					// MsgID is raised before each new request, and StartMsgRequest moves it
					// further for every ack.
					MsgID++;
                    reqTranMsg = new TransactionHeaderMsg((int)MessageCodeType.Transaction,
                                                          (int)AppMsgID.Transaction_1401,
                                                          MsgID,
                                                          terminalData.Data,
                                                          terminalData.Start);

                    // If the header fails, nothing has been read yet and its code is returned as
                    // is.
                    retCode = StartMsgRequest("שידור עסקאות", reqTranMsg, terminalData, ref MsgID);
                    
                    if (retCode != TransReturnCode.Success)
                    {
                        return retCode;
                    }
                    
                    // Statistics are keyed by the file number and open date carried in the header.
                    tranStatis = new StatisInfo(reqTranMsg.FileNumber, reqTranMsg.DateOpenFile);

                    /*********************************************/
                    // build and send transactions body messages //
                    /*********************************************/
                    byte[] tranBuf = null;
                    string tranStr = "";
                    int readRetVal = 0;
                    int rdTotal = 0;
                    int rdTotInBlock = 0;
                    int j = 0;
                    TransactionBodyMsg reqBodyTranMsg = null;
                    int TranBlock = 0;
                    bool curMaxSpace = false;
                    bool noMoreTransaction = false;
                    SoftwareTypeInfo curSoftware = new SoftwareTypeInfo(false);


                    // One check message collects the totals for the whole batch, across every body
                    // block.
                    reqChkMsg = new TransactionCheckingMsg((int)MessageCodeType.Transaction, (int)AppMsgID.Transaction_1403);


                    // Each pass handles one record. curMaxSpace means the last record did not fit
                    // its block: it stays in tranBuf, is not reread, and goes into a fresh block
                    // on the next pass.
                    do
                    {
                        if (!curMaxSpace)
                        {
                        	string curTran = "";
                            // String source: tranPtr walks tranArr. Past the end, tranBuf is set
                            // to null, which marks the end of input.
                            if (m_bSendTranFlag)
                            {
                                if (tranPtr == tranArr.Length)
                                {
                                    tranBuf = null;
                                    readRetVal = 0;
                                }
                                else
                                {
                                	curTran = tranArr[tranPtr];

                                    readRetVal = cTran.convertTranRecord(tranArr[tranPtr], ref tranBuf, ref isoMsg);
                                }
                            }
                            else
                            {
                                 readRetVal = cTran.readAndConvert( ref tranStr, ref tranBuf, ref isoMsg);
                                 curTran = tranStr;
                            }
                            noMoreTransaction = (tranBuf == null);
                            // A record that fails conversion is logged with its position and a UID
                            // taken from its text. From a file, the batch stops. Under the web
                            // service, the raw record is added to m_ContentData and skipped, and
                            // the loop goes on with the next one.
                            if (readRetVal < 0)
                            {
                    			string sExceptionText = "";
                    			string sUIDText = "";
                                if (!String.IsNullOrEmpty(cTran.sException))
                                {
                                    sExceptionText = " Exception: " + cTran.sException;
                                }
                                if(curTran != "")
                                {
                                    sUIDText = " UID:" + Utils.Utils.GetStringFromBase64(curTran,0,23);
                                }
                                
                            	Utils.Utils.FileWriteToLog(m_LogInfo, "Get transaction record(" + (tranPtr + 1) + ")" + sUIDText + " failed, return code:"
                                                 + readRetVal + sExceptionText,false);
                                EditResumeFailed("רשומת תנועה לא תקינה");

                                if (!m_bRunByWebService)
                                    return TransReturnCode.UnknownError;
                                else
                                {
                                    noMoreTransaction = false;
                                    if(m_ContentData != "")
                                        m_ContentData += ";";
                                    m_ContentData += tranArr[tranPtr];
                                    tranPtr++;
                                    continue;
                                }	
                            }
                        }
                        // A new 1402 block starts when the count in the block is a multiple of
                        // Cnf.MaxTranInBlock (including 0 at the start) or after an overflow.
                        // Example with MaxTranInBlock 50: after the 50th record the block is sent,
                        // and on the next pass 50 % 50 == 0 starts block 2 and resets the
                        // counters. A MaxTranInBlock of 0 throws DivideByZeroException, which ends
                        // in UnknownError.
                        if ((rdTotInBlock % Cnf.MaxTranInBlock == 0) || curMaxSpace)
                        {
                            TranBlock++;
                            reqBodyTranMsg = new TransactionBodyMsg((int) MessageCodeType.Transaction,
                                                                    (int) AppMsgID.Transaction_1402, ++MsgID,
                                                                    Cnf.MaxTranInBlock, TranBlock);
                            j = 0;
                            rdTotInBlock = 0;
                        }
                        if (curMaxSpace)
                            curMaxSpace = false;
                        if (readRetVal == 0 && tranBuf != null)
                        {
                            // Blocks are capped at 29000 bytes of record data. Example: with j at
                            // 28500, a 600-byte record would reach 29100. It is held back, the
                            // current block is sent, and the record opens the next block at j = 0.
                            if ((j + tranBuf.Length) > 29000)
                            {
                                curMaxSpace = true;

                            }
                            else
                            {
                            	
                                rdTotal++;
                                tranPtr++;

                                rdTotInBlock++;
                                // The block total adds each record's amount field, converted to
                                // Int64.
                                reqBodyTranMsg.BlockTotal += Convert.ToInt64(isoMsg.transAmount_04.value);
                                reqBodyTranMsg.RecordsData[rdTotInBlock - 1] = new TransactionsRecordsData(tranBuf);

                                j += tranBuf.Length;

                                // For Check - Do not reset or close this object
                                reqChkMsg.SetTotalTransSum(isoMsg.tranType_03.value, isoMsg.transAmount_04.value);


                                // For Statistics File
                                tranStatis.SetSolek(Convert.ToInt32(isoMsg.messageSpecs_59.solek.value),
                                                    isoMsg.currency_49.value,
                                                    isoMsg.tranType_03.value,
                                                    isoMsg.transAmount_04.value,
                                                    isoMsg.mti_00.value);

								// The manufacturer id is logged when a record's id differs from
								// this software's id and from the last one logged. The last id
								// logged is later passed to the report writer.
								if(isoMsg.softwareDetails_115 != null
								   && isoMsg.softwareDetails_115.manufId != null
								   && curSoftware.ManufID != isoMsg.softwareDetails_115.manufId.value
								   && manufID != isoMsg.softwareDetails_115.manufId.value)
								{
									manufID = isoMsg.softwareDetails_115.manufId.value;
									
                                    Utils.Utils.FileWriteToLog(m_LogInfo, " (" + (tranPtr + 1) + ") " + "*** " + manufID + " ***",false);
								}
								
								
                                // write to tran backup file
                                if (terminalData.Start.BackUpTran > 0 &&
                                    !string.IsNullOrEmpty(tranBackupName)
                                    && !m_bRunByWebService)
                                {
                                    string stmp = "";
                                    // Before re-encoding for the backup, '*' in track 2 and the
                                    // PAN becomes '9'. The totals were already taken. A conversion
                                    // or write failure is only logged.
                                    isoMsg.track2Data_35.value = isoMsg.track2Data_35.value.Replace('*', '9');
                                    isoMsg.pan_02.value = isoMsg.pan_02.value.Replace('*', '9');
                                    int n = cTran.convertFromIso(isoMsg, ref stmp);
                                    if (n == 0)
                                    {
                                        if (!Utils.Utils.FileWriteLine(tranBackupName, true, stmp,
                                                                       ref swBackupTran, ref errBackup))
                                        {
                                            Utils.Utils.FileWriteToLog(m_LogInfo, "Write to backup tran file failed : " + errBackup, false);
                                        }
                                    }
                                    else
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Convert For Masking Failed: " + n + " " + cTran.sException, false);

                                }
                            }
                        }

                        // A block is sent when it is full, when input is exhausted, or on
                        // overflow, but never when it is empty. The body reply's code feeds the
                        // loop condition, so a failed block ends the loop.
                        if ((rdTotInBlock % Cnf.MaxTranInBlock == 0 || tranBuf == null) || curMaxSpace)
                            if (rdTotInBlock != 0)
                            {
                                reqBodyTranMsg.CreateBuffData(rdTotInBlock, j);

                                retCode = StartMsgRequest("שידור עסקאות", reqBodyTranMsg, terminalData, ref MsgID,
                                                          null, false);
							
								m_DisplayForm.DisplayMsg("מס' עסקאות ששודרו - " + rdTotal + ", בלוק - " + TranBlock.ToString(),
								                         EnumTransStatus.DataWaiting, true);
                            }

                        // Once the input is exhausted and its blocks went through, the checking
                        // message with the running totals (1403) is sent. Its reply decides success.
                        if (tranBuf == null && retCode == TransReturnCode.Success)
                        {
                            // The check message takes the next id, and its reply goes to
                            // respSendTransaction.
                            reqChkMsg.Header.MessageID = ++MsgID;
                            retCode = StartMsgRequest("שידור עסקאות", reqChkMsg, terminalData, ref MsgID,
                                                      respSendTransaction, true);
                            if (retCode == TransReturnCode.Success && respSendTransaction != null && respSendTransaction.Result != null)
                            {
                                obRsp = TransactionOKResponse.CreateIfMatch(respSendTransaction.Result.BufData);
                                if (obRsp == null)
                                {
                                    Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + 
                                                                          respSendTransaction.Result.HeaderBody.AppMsgId.ToString(),false);
						
									EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",
                                                                                      respSendTransaction.Result.HeaderBody.AppMsgId.ToString()));
                                }

								// Success needs a clean exchange, a parsable reply and the host's
								// OK. When the host disagrees, its record counts and sums are
								// shown beside the terminal's.
								bSuccessOK = (retCode == TransReturnCode.Success
								    && obRsp != null
								    && obRsp.bOK());
                                if (obRsp != null && !obRsp.bOK())
                                {
                                    string sMsg = "תקלה בקליטת העסקאות\r\n"+
												  "מספר רשומות במסוף: " + obRsp.SessionInfo.tNumRecs+ "\r\n"+
                                                  "מספר רשומות במרכז: " + obRsp.SessionInfo.hNumRecs+ "\r\n"+
                                                  "סכום עסקאות חיוב במסוף: " + obRsp.SessionInfo.tCreditSums+ "\r\n"+
                                                  "סכום עסקאות חיוב במרכז: " + obRsp.SessionInfo.hCreditSums+ "\r\n"+
                                                  "סכום עסקאות זיכוי במסוף: " + obRsp.SessionInfo.tDebitSums+ "\r\n"+
                                                  "סכום עסקאות זיכוי במרכז: " + obRsp.SessionInfo.hDebitSums;
                                    EditResumeFailed(sMsg);
                                }
                                
                                // On success the caller gets the host session number and the check
                                // totals.
                                if (bSuccessOK && outParm != null)
                                {
                                    outParm.Result.ReceiptNo = obRsp.SessionNumber;
									outParm.Result.NumberOfRec = reqChkMsg.NumberOfRec;
									outParm.Result.TotalCreditTransSum = reqChkMsg.TotalCreditTransSum;
									outParm.Result.TotalDebitTransSum = reqChkMsg.TotalDebitTransSum;
                                }
                                   
                            }

                        }        
                    }
                    while (!noMoreTransaction && retCode == TransReturnCode.Success);
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Send transactions failed with exception : " + ex.Message,false);
                EditResumeFailed("ארעה שגיאה !");
                return TransReturnCode.UnknownError;
            }
            finally
            {
                // Only the file source has a reader to close. The backup writer of either source is
                // closed, and the backup file is wiped whenever the batch did not succeed.
                if (!m_bSendTranFlag)
                {
                    if (cTran != null)
                        cTran.closeR();
                }
                if(swBackupTran != null)
                    swBackupTran.Close();
                if (!bSuccessOK && !String.IsNullOrEmpty(tranBackupName))
                {
                    errBackup = "";
                    Utils.Utils.WipeFile(tranBackupName, ref errBackup);
                    if (!string.IsNullOrEmpty(errBackup))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE  file error :" + errBackup, false);
                    }
                }   
            }

            if (bSuccessOK)
            {
                string tmpTranName = "";
                // The file source is renamed to <name>.tmp, replacing an older .tmp. If that
                // fails, tmpTranName is empty and the original name is wiped instead below.
                if (!m_bSendTranFlag)
                {
                    try
                    {
                        tmpTranName = cTran.folderName + cTran.fileName + ".tmp";
                        if (File.Exists(tmpTranName))
                            File.Delete(tmpTranName);
                        File.Move(cTran.folderName + cTran.fileName, tmpTranName);
                    }
                    catch
                    {
                        tmpTranName = "";
                    }
                }

                // The statistics entry gets the host session number and the current time.
                tranStatis.SessionNumber = obRsp.SessionNumber;
                tranStatis.Date = DateTime.Now;
                // update statisXfile
                StatisXml stXml = new StatisXml(CurWorkDirectory,"");
                // With backups on outside the web service, the tran file of a file source is
                // wiped. The statistics file is then updated with the backup name, using
                // BackUpTran as the retention value. Older backups that StatisXml returns in
                // delList are wiped from the tran folder. Otherwise only the totals XML is
                // produced for the caller, and the tran file of a file source is wiped.
                if (terminalData.Start.BackUpTran > 0 &&
                    !m_bRunByWebService)
                {
                    try
                    {
                        if (!m_bSendTranFlag)
                        {
                            errBackup = "";
                            Utils.Utils.WipeFile(!string.IsNullOrEmpty(tmpTranName) ? tmpTranName :
                                                     cTran.folderName + cTran.fileName, ref errBackup);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE tran file error :" + ex.Message, false);
                        EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
						                 .Replace("<FN>", "תנועות"));
                    }
                    tranStatis.BackupFileName = Path.GetFileName(tranBackupName);
                    List<string> delList = null;
					string totalXml = (outParm != null) ? outParm.Result.TotalXml : null;
					
					if (!stXml.WriteToStatisInfo(tranStatis, terminalData.Start.BackUpTran,
                                        m_bDuplicateRun, ref delList, ref totalXml))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write Data To Statis File Failed", false);
                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'"
                                         .Replace("<FN>", StatisXml.STATIS_FILE+"\\"+ StatisXml.TOTAL_FILE));
                    }
                    if (outParm != null)
                        outParm.Result.TotalXml = totalXml;
                    
                    try
                    {
                        if (delList != null)
                        {
                            foreach (string s in delList)
                            {
                                if (File.Exists(cTran.folderName + s))
                                {
                                    errBackup = "";
                                    Utils.Utils.WipeFile(cTran.folderName + s, ref errBackup);

                                    if (!string.IsNullOrEmpty(errBackup))
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete backup file Error: " + errBackup, false);
                                    }
                                    else
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete backup file : " + cTran.folderName + s, false);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete OLD Tran File Failed : " + ex.Message, false);
                    }
                }
                else
                {
					if (outParm != null)
						outParm.Result.TotalXml = stXml.GetStatisObjXML(tranStatis);

                    if (!m_bRunByWebService && !m_bSendTranFlag)
                    {
                        try
                        {
                            errBackup = "";
                            Utils.Utils.WipeFile(!string.IsNullOrEmpty(tmpTranName)? tmpTranName : cTran.folderName + cTran.fileName, ref errBackup);
                        }
                        catch (Exception ex)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE tran file error :" + ex.Message, false);
                            EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
							                 .Replace("<FN>", "תנועות"));
                        }
                    }
                }
            }

            try{

                // DATA is updated after success, or when no tran.txt exists outside the web
                // service. Success raises the file number and sets the transmit time. A missing
                // tran.txt clears the file open date to DateTime.MinValue. A duplicate run writes
                // nothing.
                if (bSuccessOK || (!File.Exists(CurWorkDirectory + "tran.txt")
                    && !m_bRunByWebService))
                {
                    if (bSuccessOK)
                    {
						terminalData.Data.IncrementFileNumber();
                        terminalData.Data.LastTransmitTransaction = DateTime.Now;
                    }

                    if(!File.Exists(CurWorkDirectory + "tran.txt"))
                        terminalData.Data.FileOpenDate = DateTime.MinValue;

                    string s;
                    if (!m_bDuplicateRun && !terminalData.UpdateDATA(m_LogInfo, out s))
                    {
                        EditResumeFailed(s);
                    }

                }
                
            }
            catch
            {
                EditResumeFailed("תקלה בעדכון קובץ '<FN>'"
                                 .Replace("<FN>", terminalData.DATAPath));
            }

            // The report is requested after success or when there was nothing to send. The session
            // is the host's new one, or the one from Args.
            if (bSuccessOK || bNoTransactionsToSend)
            {
                // Transaction report
                m_DisplayForm.DisplayMsg("דו\"ח סיכום תנועות", EnumTransStatus.WaitingForConnection, true);
                if (obRsp != null)
                    sessionNumToBack = obRsp.SessionNumber;

                MsgID++;
                reqReportMsg =
                    new TransactionReportReq(MsgID,
                                             sessionNumToBack, currDate,
                                             terminalData.Start.RetailerNumber);
                retCode = StartMsgRequest("דו\"ח סיכום תנועות", reqReportMsg, terminalData, ref MsgID,
                                          respReport, true);
                if (retCode == TransReturnCode.Success && respReport != null && respReport.Result != null)
                {
                    // The report reply is decoded with Cnf.ReceiveEncoding; an unparsable reply
                    // fails the method.
                    repRspMsg = TransactionReportRsp.CreateIfMatch(respReport.Result.BufData,
                                                                   Encoding.GetEncoding(Cnf.ReceiveEncoding));
                    if (repRspMsg == null)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + 
                                                              respReport.Result.HeaderBody.AppMsgId.ToString(),false);
						
						EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>",
                                                                          respReport.Result.HeaderBody.AppMsgId.ToString()));

						return TransReturnCode.UnknownError;
                    }
                    
                    TransModel.TransReport tranReport =
                            new TransModel.TransReport(repRspMsg.ReportText);
                    TransReportFile trfile = terminalData.GetTransReport(true);

                    string fileError = "";
                    // The report is written to the terminal's report file with the last
                    // manufacturer id. The caller gets the display text or the original text,
                    // depending on ReceiptHebrewReverse.
                    bool bWriteReportToFile= trfile.WriteNewReport(tranReport, ref fileError, m_bDuplicateRun,manufID);

                    if (outParm != null)
                    {
                        if (!terminalData.Start.ReceiptHebrewReverse)
                        {
                            outParm.Result.TransactionsReport  = tranReport.data;
                        }
                        else
                        {
                            outParm.Result.TransactionsReport = tranReport.originalData;
                        }
                    }
                    

                    if (!bWriteReportToFile)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write Transactions report failed with Error: " + fileError, false);
                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", "דו\"ח סיכום תנועות"));
                    }
                    if (bWriteReportToFile
                        && terminalData.Start.PrintOnScreen
                        && !m_bRunByWebService)
                    {
                        // The screen report runs on its own thread, so the batch goes on while the
                        // form is open.
                        Thread tshow = new Thread(OpenTransReportForm);
                        tshow.Start(tranReport.data);
                    }

					// check if all messages received succesfully
					if(String.IsNullOrEmpty(m_ContentData))
						return TransReturnCode.Success;
					return TransReturnCode.PartialMessage;

                }
                // The report exchange failed, and its code is returned.
                return retCode;
            }

            // Reached when transactions were due but the check did not succeed.
            return TransReturnCode.UnknownError;
        }


        /// <summary>
        /// Sends one authorization request wrapping InData and returns the host's buffer in
        /// OutData, with its reason code and field in error. The connection is always closed and
        /// set to null, and the display is always closed. OutInfoText receives the log's info text.
        /// A reply with a non-zero reason still returns Success. Failures return the connection or
        /// StartMsgRequest code, with the reply's reason when a reply arrived.
        /// </summary>
        public TransReturnCode AuthReq(Terminal terminalData,
                                       byte[] InData,
                                       ref byte[] OutData,
                                       ref int ReasonCode,
                                       ref int FieldInErr,
                                       ref string OutInfoText)
        {
            int MsgID = 0;
            try
            {
                // A log is created here when the constructor got none.
                if (m_LogInfo == null)
                    m_LogInfo = new LogInfo(Cnf.WriteTransLog ? Cnf.LogDirectoryPath + TransLogFile : "", true);
                
                if (terminalData.Start == null)
                {
                    throw new Exception("Problem with START data");
                }

                m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, EnumTransStatus.ApplicationStart, true);

                AuthMsg ReqMsg = new AuthMsg((int)MessageCodeType.Authorization,
                                             (int)AppMsgID.AuthReq,
                                             InData);

                OptionalOut<TransEMVMsg> rspMsg = new OptionalOut<TransEMVMsg>();
                TransReturnCode retCode = TransReturnCode.Success;
                try
                {
                    retCode = ConnectHost(terminalData," *** AuthReq *** "+terminalData.Start.RetailerNumber_s+
                                                                           (!string.IsNullOrEmpty(CurWorkDirectory) ? (" WD="+CurWorkDirectory  ) : ""));
                    if (retCode == TransReturnCode.Success)
                    {
                        retCode = StartMsgRequest("בקשה לאישור", ReqMsg, terminalData, ref MsgID,rspMsg,true);
                    }

                    if (retCode != TransReturnCode.Success)
                    {
                        // Without a reply, ReasonCode becomes -1 when the request was sent;
                        // otherwise it keeps the caller's value.
                        if (rspMsg.Result != null && rspMsg.Result.HeaderBody != null)
                        {
                            ReasonCode = rspMsg.Result.HeaderBody.Reason;
                            FieldInErr = rspMsg.Result.HeaderBody.FieldInErr;
                        }
                        else if (tcpObject != null && tcpObject.isSendOK)
                        {
                            ReasonCode = -1;
                        }
                        // ClosedByUser skips the communication error message.
                        if (retCode != TransReturnCode.ClosedByUser)
                            m_DisplayForm.DisplayMsg("תקלה בתקשורת", EnumTransStatus.ErrOccurInTrans, true);
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = "+((int)retCode).ToString(),false);
                        return retCode;
                    }


                    if (rspMsg.Result != null && rspMsg.Result.HeaderBody != null)
                    {
                        OutData = rspMsg.Result.BufData;
                        ReasonCode = rspMsg.Result.HeaderBody.Reason;
                        if (ReasonCode != 0)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "*** Error !!! ReasonCode  = " + ReasonCode.ToString(),false);
                        }
                        FieldInErr = rspMsg.Result.HeaderBody.FieldInErr;

                    }

                    return TransReturnCode.Success;
                }
            	catch (Exception ex)
                {
					Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = "+((int)TransReturnCode.UnknownError).ToString()+"  ,Exit With Error: " + ex.Message,true);

                    return TransReturnCode.UnknownError;
                }
                finally
                {
                    // Setting the field to null makes the next call build a fresh connection.
                    tcpObject.Disconnect(false, true, null);
                    tcpObject = null;
                }
            }
            catch (Exception ex)
            {
				Utils.Utils.FileWriteToLog(m_LogInfo,  "Return Code = "+((int)TransReturnCode.UnknownError).ToString()+"  ,Exit With Error: " + ex.Message,false);

                return TransReturnCode.UnknownError;
            }
            finally
            {
                // Runs even on failure, so the caller always gets the info text collected so far.
                OutInfoText = m_LogInfo.m_InfoText;
                try{
                    if (m_DisplayForm != null)
                        m_DisplayForm.CloseDialog();
                }catch{}
            }
        }

        /// <summary>
        /// Asks the host for the black list, resuming a broken download when JENR holds a restart
        /// code. That code picks the piece file being filled: full list, removes or adds. Its size
        /// in blocks gives the blocks already received, and the generation comes from
        /// DynamicMishudarMasof instead of JENR. The reply blocks are saved by ProcessResponseMsg
        /// through StartMsgRequest. Setup errors, including ClearTempNegFile failures, return
        /// UnknownError.
        /// </summary>
        private TransReturnCode NegReq(ref int MsgID, Terminal terminalData)
        {
            m_DisplayForm.DisplayMsg("קובץ חסומים", EnumTransStatus.WaitingForConnection, true);

            TransReturnCode ret = TransReturnCode.Success;
               
            if (terminalData.Jenr == null)
            {
                throw new Exception("Problem with 'JENR' data");
            }
            if (terminalData.Jenr == null)
            {
                throw new Exception("Problem with 'START' data");
            }
            int gen = 0;
            DynamicMishudarMasofInfo dynInfo = null;
            if (terminalData.Jenr.NegRestartCode != 0)
            {
                dynInfo = terminalData.GetDynamicMishudarMasof(m_LogInfo);
                if (dynInfo == null)
                {
                    throw new Exception("Problem With 'DynamicMishudarMasof' data");
                }

            }
            // get terminal last block number
            terminalData.ReceiveBlock = 0;
            NegRequestMsg ReqMsg = null;
            
            try
            {
                if (terminalData.Jenr.NegRestartCode != 0)
                {
                    MsgDetails mDtl = null;
                    if (terminalData.Jenr.NegRestartCode == (int)NegRestart.All)
                        mDtl = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.SendBlackList);
                    else if (terminalData.Jenr.NegRestartCode == (int)NegRestart.RemoveUpdate)
                        mDtl = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.SendRemove);
                    else if (terminalData.Jenr.NegRestartCode == (int)NegRestart.AddUpdate)
                        mDtl = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.SendAdd);

                    // Example: a NEG block value of 100 and a record length of 20 give 2000-byte
                    // blocks. A 5000-byte piece file holds 2 blocks plus a remainder, so
                    // ReceiveBlock is 3 and the request starts at block 4. A zero product becomes
                    // 1, which counts bytes as blocks. An unrecognised restart code leaves mDtl
                    // null and fails the request.
                    int blockLen = terminalData.Start.GetNegBlockValue() * TransModel.NegHashInfo.GetLength();
                    if (blockLen == 0)
                        blockLen = 1;

                    gen = dynInfo.BlackListGen;
                    long fSize = Utils.Utils.GetFileSize(CurWorkDirectory + mDtl.FileName + ".bin");
                    terminalData.ReceiveBlock = (int)(fSize/blockLen);
                    if (fSize % blockLen != 0)
                        terminalData.ReceiveBlock++;
                }
                else
                {
                    gen = terminalData.Jenr.BlackListGen;
                }

                // The web service always sends generation 0.
                if (m_bRunByWebService)
                    gen = 0;
                
                ReqMsg = new NegRequestMsg((int)MessageCodeType.BlackList,
                                           (int)AppMsgID.CheckNegEdition,
                                           terminalData.Start,
                                           gen,
                                           terminalData.Jenr.NegRestartCode);
                MsgID++;
                ReqMsg.Header.MessageID = MsgID;

                // A NotFirstBlock restart with nothing received asks from block 0; otherwise the
                // request asks for the block after those received.
                if (terminalData.ReceiveBlock == 0 && ReqMsg.RestartCode == (int)NegRestart.NotFirstBlock)
                {
                    ReqMsg.StartBlockNo = terminalData.ReceiveBlock; // sendAll
                }
                else
                {
                    ReqMsg.StartBlockNo = terminalData.ReceiveBlock + 1;
                }
				
				// Piece files that do not match the restart code are deleted before the request;
				// with code 0, all of them are.
				ClearTempNegFile(terminalData.Jenr.NegRestartCode);
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo,"Error Before get BlackList :" + ex.Message,false);
                
                EditResumeFailed("ארעה שגיאה בקליטת חסומים");
                if(ex.GetType() == typeof(ExceptionUIMessage))
                    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);
                return TransReturnCode.UnknownError;
            }

            OptionalOut<TransEMVMsg> RspMsg = new OptionalOut<TransEMVMsg>();

            ret = StartMsgRequest("קובץ חסומים", ReqMsg, terminalData,
                                  ref MsgID, RspMsg, true);

            return ret;

        }

        /// <summary>
        /// Builds NEG.bin from the binary black list pieces received in this run. A full list is
        /// used as it is. Otherwise the current NEG.bin is copied to TNEG.bin without the removed
        /// cards, with the added ones appended. The result must hold ParammClalim's
        /// num_of_neg_records records; it then replaces NEG.bin, is encrypted, and the host
        /// generation goes into JENR with the restart code cleared. Failures return UnknownError,
        /// after which StartBatch zeroes the generation.
        /// </summary>
        private TransReturnCode NegHashProcess(Terminal terminalData)
		{
			string tError = "";
			// Piece names are the numeric message ids plus .bin, as ProcessResponseMsg wrote them
			// under CurWorkDirectory.
			string NegHashTemp = CurWorkDirectory + ((int) AppMsgID.SendBlackList).ToString() +
			                     ".bin";
			string NegHashRemove = CurWorkDirectory + ((int) AppMsgID.SendRemove).ToString() +
			                       ".bin";
			string NegHashAdd = CurWorkDirectory + ((int) AppMsgID.SendAdd).ToString() +
			                    ".bin";

			string finalNeg = CurWorkDirectory + "NEG.bin";
			string calcFileName = CurWorkDirectory + "TNEG.bin";

			bool bRcvSendAll = File.Exists(NegHashTemp);
			bool bRcvRemove = File.Exists(NegHashRemove);
			bool bRcvAdd = File.Exists(NegHashAdd);

			// When nothing was received, only the last transmit time is set, in memory; the next
			// DATA write stores it.
			if (!(bRcvSendAll || bRcvRemove || bRcvAdd))
			{
				terminalData.Data.LastTransmitBlock = DateTime.Now;
				return TransReturnCode.Success;
			}


			ParammClalimInfo pc = terminalData.GetParamClalim(m_LogInfo);
            if (pc == null)
            {
                throw new Exception("Problem With 'ParammClalim' data");
            }
		
            

			string sMsgError = "תקלה בקבלת קובץ חסומים, דור <NG>"
			                   .Replace("<NG>", m_CurHostBlackListGen.ToString());

			string dataFilePath = "";
			// first full list
			if (bRcvSendAll)
			{
				dataFilePath = NegHashTemp; 
			}
			else 
		    if (bRcvRemove || bRcvAdd)
		    {
				Utils.Utils.FileWriteToLog(m_LogInfo, "NegHashProcess",false);

				HashNegFile negFile = null;
				HashNegFile removeFile = null;
				HashNegFile addFile = null;
				HashNegFile calcFile = null;

				try
				{
					NegHashInfo negBuf, removeBuf, addBuf;
					negBuf = removeBuf = addBuf = null;

					// From here on the flag means an existing NEG.bin; without one, only the adds
					// are written.
					bRcvSendAll = File.Exists(finalNeg);
					if(bRcvSendAll)
						negFile = new HashNegFile(finalNeg);
					if(bRcvRemove)
						removeFile = new HashNegFile(NegHashRemove);
					if(bRcvAdd)
						addFile = new HashNegFile(NegHashAdd);
					
					try
					{
						// The old TNEG.bin is removed first. A failure is shown and rethrown to
						// the catch below.
						File.Delete(calcFileName);
					}
					catch(Exception ex)
					{
						EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
						                 .Replace("<FN>", calcFileName));
						throw ex;
					}
					calcFile = new HashNegFile(calcFileName);
					calcFile.OpenFile(true, FileAccess.Write);

					if(bRcvSendAll)
						negFile.OpenFile(false, FileAccess.Read);
					if(bRcvRemove)
					{
						removeFile.OpenFile(false, FileAccess.Read);
						// The remove list is read into memory and shrinks as matches are found.
						// The count logged after the copy shows how many removes matched no card.
						removeFile.ReadRecords();
					}
					if(bRcvRemove)
						Utils.Utils.FileWriteToLog(m_LogInfo, removeFile.negRecs.Count.ToString(),false);

					// build new file
					do
					{
						// Existing records are copied in file order unless a remove matches their
						// card number. The adds are then appended after all copied records.
						negBuf = bRcvSendAll ? negFile.ReadNextRecord() : null;
						if(negBuf != null)
						{
							if(bRcvRemove && removeFile.FindNegCardAndRemove(negBuf.CardNumber)) // if card removed
								continue;
							calcFile.WriteRecord(negBuf);
						}
					}while(negBuf != null);
					if(bRcvRemove)
						Utils.Utils.FileWriteToLog(m_LogInfo, removeFile.negRecs.Count.ToString(),false);
					if(bRcvAdd)
					{
						addFile.OpenFile(false, FileAccess.Read);
						addBuf = addFile.ReadNextRecord();
						while(addBuf != null)
						{
							calcFile.WriteRecord(addBuf);
							addBuf = addFile.ReadNextRecord();
						}
					}
					
				}
				catch(Exception ex)
			    {
			        Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed \r\n********** " + ex.Message, false);

					EditResumeFailed(sMsgError);

					if(ex.GetType() == typeof(ExceptionUIMessage))
					    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);
					
					return TransReturnCode.UnknownError;
				}
				finally
				{
				    if(negFile != null)
				        negFile.CloseFile();
				    if(removeFile != null)
				        removeFile.CloseFile();
				    if(addFile != null)
				        addFile.CloseFile();
				    if(calcFile != null)
				        calcFile.CloseFile();
				    if(tError != "")
				    {
				        Utils.Utils.FileWriteToLog(m_LogInfo,"Create Neg File process Failed with Error: " + tError, false);
				        EditResumeFailed(sMsgError);
				    }
				}
				dataFilePath = calcFileName;
		    }
			// check file size
            try
            {
                long fSize = Utils.Utils.GetFileSize(dataFilePath);
				
                // The size must give exactly num_of_neg_records records of HASH_LEN + 1 bytes
                // under integer division. Example with a HASH_LEN of 16 and 1000 records: sizes
                // from 17000 to 17016 pass, and 16999 fails.
                if (pc.num_of_neg_records != fSize / (NegHashInfo.HASH_LEN + 1))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo,"Error ***  number of cards in received  neg file, different then terminal settings(num_of_neg_records)",false);
                    
                    EditResumeFailed(sMsgError);
    	            EditResumeFailed("גודל הקובץ '<FN>' לא תקין"
    	                             .Replace("<FN>", dataFilePath));
    				
                    return TransReturnCode.UnknownError;
                }

                try
                {
                    // NEG.bin is deleted before the move because File.Move does not overwrite an
                    // existing file.
                    if (File.Exists(finalNeg))
                        File.Delete(finalNeg);


                }
                catch(Exception ex)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  DELETE Exists Neg File with Error: "+ex.Message,false);
                    
    				EditResumeFailed(sMsgError);
    	            EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
    	                             .Replace("<FN>", finalNeg));
    				
                    return TransReturnCode.UnknownError;
                }
                try
                {
                    File.Move(dataFilePath, finalNeg);
                }
                catch(Exception ex)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  Rename new Neg File To NEG.bin failed, with Error: "+ex.Message,false);

    				EditResumeFailed(sMsgError);		
    	            EditResumeFailed("שינוי השם לקובץ <FN> נכשלה"
    	                             .Replace("<FN>", dataFilePath));
    				
                    return TransReturnCode.UnknownError;
                }

            }
            catch(Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** finish create NEG.bin failed, with Error: "+ex.Message,false);
                
				EditResumeFailed(sMsgError);		

				return TransReturnCode.UnknownError;
            }

            // encrypt
            dataFilePath = "";
            // An encryption failure is logged and shown once but does not fail the method.
            // dataFilePath is reused to receive the error text.
            if(!PRUtility.SecurityUtility.EncryptAshEMVFile(finalNeg, ref dataFilePath, Cnf.ProtectionScope)
               || dataFilePath != "")
            {
                if(dataFilePath != "")
                    Utils.Utils.FileWriteToLog(m_LogInfo, dataFilePath,false);
                else
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + finalNeg,false);
                if (!m_bErrInEnc)
                {
                    EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                    m_bErrInEnc = true;
                }
            }
            
            // update JENR
            try
            {
                // The generation is stored only after NEG.bin was replaced, and the restart code
                // is cleared, so the next NegReq sends this generation without a restart.
                terminalData.Jenr.BlackListGen = m_CurHostBlackListGen;
                terminalData.Jenr.NegRestartCode = 0;

                if (!UpdateJenr(terminalData))
                    return TransReturnCode.UnknownError;

                // The text is appended to the closing message without a separator.
                m_finallyMsg += "התקבל דור " 
                                + terminalData.Jenr.BlackListGen;

                terminalData.Data.LastTransmitBlock = DateTime.Now;
                string sErr = "";
                if (!terminalData.UpdateDATA(m_LogInfo, out sErr))
                {
                    EditResumeFailed(sMsgError);
                    EditResumeFailed(sErr);
                    return TransReturnCode.UnknownError;
                }

                TransReportFile tfReport = terminalData.GetTransReport(true);
                if (tfReport != null && !tfReport.WriteReport("התקבל דור " 
                                + terminalData.Jenr.BlackListGen, out sErr, false))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, sErr,false);
                }
            }
            catch(Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** Update JENR / DATA files failed with Error: "+ex.Message,false);
                EditResumeFailed(sMsgError);
                if(ex.GetType() == typeof(ExceptionUIMessage))
                    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);
            }

            return TransReturnCode.Success;

        }
        
        /// <summary>
        /// Text counterpart of NegHashProcess, run only when NEG_TXT is set. It builds NEG.txt by
        /// merging the sorted existing, remove and add lists, checks the record count and encrypts
        /// the result. JENR is not touched here; NegHashProcess, which runs next, updates it.
        /// </summary>
        private TransReturnCode NegProcess(Terminal terminalData)
        {
			string tError = "";

            if (terminalData.Jenr == null)
            {
                throw new Exception("Problem with 'JENR' data");
            }

            ParammClalimInfo pc = terminalData.GetParamClalim(m_LogInfo);
            if (pc == null)
            {
                throw new Exception("Problem With 'ParammClalim' data");
            }

            // Piece names are the numeric message ids plus .txt, as ProcessResponseMsg wrote them.
            string NegTemp = CurWorkDirectory + ((int) AppMsgID.SendBlackList).ToString() + ".txt";
            string NegRemove = CurWorkDirectory + ((int) AppMsgID.SendRemove).ToString() + ".txt";
            string NegAdd = CurWorkDirectory + ((int) AppMsgID.SendAdd).ToString() + ".txt";
            string finalNeg = CurWorkDirectory + "NEG.txt";
            string calcFileName = CurWorkDirectory + "TNEG.txt";


            bool bRcvSendAll = File.Exists(NegTemp);
            bool bRcvRemove = File.Exists(NegRemove);
            bool bRcvAdd = File.Exists(NegAdd);

            if (!(bRcvSendAll || bRcvRemove || bRcvAdd))
            {
                // nothing received
                return TransReturnCode.Success;
            }

			string sMsgError = "תקלה בקבלת קובץ חסומים, דור <NG>"
			                   .Replace("<NG>", m_CurHostBlackListGen.ToString());
            string dataFilePath = "";
            // first full list
            if (bRcvSendAll)
            {
                dataFilePath = NegTemp;
            }
            else 
			if (bRcvRemove || bRcvAdd)
			{
				NegFile negFile = null;
				NegFile removeFile = null;
				NegFile addFile = null;
				NegFile calcFile = null;

				try
				{
					NegInfo negRec = null;
					NegInfo removeRec = null;
					NegInfo addRec = null;

					// From here on the flag means an existing NEG.txt.
					bRcvSendAll = File.Exists(finalNeg);
					if(bRcvSendAll)
						negFile = new NegFile(finalNeg);
					if(bRcvRemove)
						removeFile = new NegFile(NegRemove);
					if(bRcvAdd)
						addFile = new NegFile(NegAdd);

					// This delete has no catch of its own; a failure ends in the catch below like
					// any build error.
					File.Delete(calcFileName);
					calcFile = new NegFile(calcFileName);
					calcFile.OpenFile(true, FileAccess.Write);

					if(bRcvSendAll)
					{
						negFile.OpenFile(false, FileAccess.Read);
						negRec = negFile.ReadNextRecord();
					}
					if(bRcvRemove)
					{
						removeFile.OpenFile(false, FileAccess.Read);
						removeRec = removeFile.ReadNextRecord();
					}
					if(bRcvAdd)
					{
						addFile.OpenFile(false, FileAccess.Read);
						addRec = addFile.ReadNextRecord();
					}

					// merge the sorted lists into the new file
					do
					{
						// Adds go out before any existing card that is equal or greater. An
						// existing card equal to the current remove is dropped together with it; a
						// smaller one is kept; a larger one advances the remove list. Example:
						// existing 1, 3, 5 with remove 3 and add 4 gives 1, 4, 5. Every list must
						// be sorted in CardNumber's CompareTo order.
						while(addRec != null
						      && (negRec == null || negRec.CardNumber.CompareTo(addRec.CardNumber) >= 0))
						{
							calcFile.WriteRecord(addRec);
							addRec = addFile.ReadNextRecord();
						}

						if(removeRec != null && negRec != null)
						{
							if(negRec.CardNumber.CompareTo(removeRec.CardNumber) == 0)
							{
								negRec = negFile.ReadNextRecord();
								removeRec = removeFile.ReadNextRecord();
							}
							else if(negRec.CardNumber.CompareTo(removeRec.CardNumber) < 0)
							{
								calcFile.WriteRecord(negRec);
								negRec = negFile.ReadNextRecord();
							}
							else
							{
								removeRec = removeFile.ReadNextRecord();
							}
						}
						else if(negRec != null)
						{
							calcFile.WriteRecord(negRec);
							negRec = negFile.ReadNextRecord();
						}
						else if(removeRec != null)
						{
							removeRec = removeFile.ReadNextRecord();
						}
					}while(negRec != null || removeRec != null || addRec != null);
				}
				catch(Exception ex)
			    {
			        Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed \r\n********** " + ex.Message, false);

					EditResumeFailed(sMsgError);

					if(ex.GetType() == typeof(ExceptionUIMessage))
					    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);
					
					return TransReturnCode.UnknownError;
				}
				finally
				{
				    if(negFile != null)
				        negFile.CloseFile();
				    if(removeFile != null)
				        removeFile.CloseFile();
				    if(addFile != null)
				        addFile.CloseFile();
				    if(calcFile != null)
				        calcFile.CloseFile();
				    if(tError != "")
				    {
				        Utils.Utils.FileWriteToLog(m_LogInfo,"Create Neg File process Failed with Error: " + tError, false);
				        EditResumeFailed(sMsgError);
				    }
				}
                dataFilePath = calcFileName;
            }


            // check file size
            try
            {
                long fSize = Utils.Utils.GetFileSize(dataFilePath);

                // Each text record takes twice GetDataLength() bytes, and the count must match
                // num_of_neg_records under integer division.
                if (pc.num_of_neg_records != fSize / (NegResponseData.GetDataLength() * 2))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo,"Error ***  number of cards in received  neg file, different then terminal settings(num_of_neg_records)",false);
                    
    				EditResumeFailed(sMsgError);
    	            EditResumeFailed("גודל הקובץ '<FN>' לא תקין"
    	                             .Replace("<FN>", dataFilePath));
    				
                    return TransReturnCode.UnknownError;
                }

                try
                {
                    if (File.Exists(finalNeg))
                        File.Delete(finalNeg);


                }
                catch(Exception ex)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  DELETE Exists Neg File with Error: "+ex.Message,false);
                    
    				EditResumeFailed(sMsgError);
    	            EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
    	                             .Replace("<FN>", finalNeg));
    				
                    return TransReturnCode.UnknownError;
                }
                try
                {
                    File.Move(dataFilePath, finalNeg);
                }
                catch(Exception ex)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  Rename new Neg File To NEG.txt failed, with Error: "+ex.Message,false);

    				EditResumeFailed(sMsgError);		
    	            EditResumeFailed("שינוי השם לקובץ <FN> נכשלה"
    	                             .Replace("<FN>", dataFilePath));
    				
                    return TransReturnCode.UnknownError;
                }

            }
            catch(Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** finish create NEG.txt failed, with Error: "+ex.Message,false);
                
				EditResumeFailed(sMsgError);		

				return TransReturnCode.UnknownError;
            }

            // encrypt
            dataFilePath = "";
            if(!PRUtility.SecurityUtility.EncryptAshEMVFile(finalNeg, ref dataFilePath, Cnf.ProtectionScope)
               || dataFilePath != "")
            {
                if(dataFilePath != "")
                    Utils.Utils.FileWriteToLog(m_LogInfo, dataFilePath,false);
                else
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + finalNeg,false);
                if (!m_bErrInEnc)
                {
                    EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                    m_bErrInEnc = true;
                }
            }

            return TransReturnCode.Success;

        }
		
		/// <summary>
		/// Deletes the black list piece files, in both forms, that do not belong to restart kind
		/// rc. Tracing the conditions: All keeps the full list, RemoveUpdate keeps the removes,
		/// AddUpdate keeps the removes and the adds, and 0 or any other value deletes all three.
		/// Without NEG_TXT, NEG.txt and NEGMIN.txt are deleted too. File.Delete ignores missing
		/// files. Other errors are rethrown as ExceptionUIMessage naming the path being deleted.
		/// </summary>
		private void ClearTempNegFile(int rc)
		{
            string s = "";
			try
			{
				Utils.Utils.FileWriteToLog(m_LogInfo, "ClearTempNegFile NegRestartCode:"+rc.ToString(), false);
				if(rc != (int)NegRestart.All)
				{
					s = CurWorkDirectory + ((int) AppMsgID.SendBlackList).ToString() + ".txt";
					File.Delete(s);
					s = CurWorkDirectory + ((int) AppMsgID.SendBlackList).ToString() + ".bin";
					File.Delete(s);
				}
				if(rc != (int)NegRestart.AddUpdate && rc != (int)NegRestart.RemoveUpdate)
				{
					s = CurWorkDirectory + ((int) AppMsgID.SendRemove).ToString() + ".txt";
    				File.Delete(s);
					s = CurWorkDirectory + ((int) AppMsgID.SendRemove).ToString() + ".bin";
					File.Delete(s);
				}
				if(rc != (int)NegRestart.AddUpdate)
				{
					s = CurWorkDirectory + ((int) AppMsgID.SendAdd).ToString() + ".txt";
    				File.Delete(s);
					s = CurWorkDirectory + ((int) AppMsgID.SendAdd).ToString() + ".bin";
					File.Delete(s);
				}
				if(!NEG_TXT)
				{
					File.Delete(CurWorkDirectory + "NEG.txt");
					File.Delete(CurWorkDirectory + "NEGMIN.txt");
				}
				
			}
			catch(Exception ex)
			{
				throw new ExceptionUIMessage("Clear Temp Neg Files Faild with Error:" + ex.Message,
				                             "תקלה במחיקת הקובץ - " + s);
			}
		}

        /// <summary>
        /// Requests PIN pad parameters, sending the PPHash hashes for the configuration, CA key and
        /// BIN files. CheckNecessaryFiles has already blanked any hash whose file is missing or
        /// whose retailer changed. The replies are saved as XML by ProcessResponseMsg.
        /// </summary>
        private TransReturnCode PINPADParamsReq(ref int MsgID, Terminal terminalData)
        {
            m_DisplayForm.DisplayMsg("פרמטרים ל PINPAD" , EnumTransStatus.WaitingForConnection, true);


            PinPadParamsReqMsg ReqMsg = null;
            try
            {
                MsgID++;
                ReqMsg = new PinPadParamsReqMsg(
                    MsgID,
                    terminalData.Start);

                if (terminalData.PPHash != null)
                {
                    ReqMsg.PinPadParamsHash = terminalData.PPHash.PinPadParamsHash;
                    ReqMsg.CAKeysHash = terminalData.PPHash.CAKeysHash;
                    ReqMsg.BinHash = terminalData.PPHash.BinHash;
                }
            }
            catch(Exception ex)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Request PIN PAD Params failed with Error: " + ex.Message, false);
                EditResumeFailed("תקלה בקבלת פרמטרים ל  PINPAD ");

                return TransReturnCode.UnknownError;
            }

            return StartMsgRequest("עדכון פרמטרים ל - PinPad",ReqMsg,terminalData, ref MsgID,null,true);

        }


        /// <summary>
        /// Checks for software updates. The 1801 reply lists files. For each one, a 1803 request
        /// carries the local version data from download.xml, and the 1804 blocks are written to a
        /// temp file by ProcessResponseMsg. New data must match the listed length and FVV before it
        /// replaces the final file and is recorded in download.xml. After the last file an ack
        /// closes the exchange. Any failure returns at once, and exceptions are rethrown as a plain
        /// Exception with the message.
        /// </summary>
        private TransReturnCode DownloadReq(ref int MsgID,Terminal terminalData)
        {
			try
			{
				string msg = "";
				TransReturnCode ret = TransReturnCode.Success;
				OptionalOut<TransEMVMsg> respObj = new OptionalOut<TransEMVMsg>();

				if (terminalData.Start == null)
					throw new ExceptionUIMessage("Problem with 'START' data",
					                             "שגיאה בקובץ START");

				m_DisplayForm.DisplayMsg("עדכון גירסה", EnumTransStatus.WaitingForConnection, true);

				MsgID++;
				DownloadReqMsg_1801 reqMsg = new DownloadReqMsg_1801(MsgID, terminalData.Start);
				ret = StartMsgRequest("עדכון גירסה", reqMsg, terminalData, ref MsgID, respObj, true);

				if (ret == TransReturnCode.Success && respObj.Result != null)
				{
                    // The 1802 info is parsed from the reply text. With no records nothing is
                    // downloaded, and ret stays the 1801 result.
                    DownloadInfo_1802 d = new BLL.Download_1802().GetObject(respObj.Result.Data, false);
                    
                    if (d.records != null)
					{
						int j = 0;

                        // Download folder: the constructor's first, then the configured one, else
                        // empty.
                        string DownloadPath = "";
                        if (!String.IsNullOrEmpty(m_DownloadDirectory))
                            DownloadPath = m_DownloadDirectory;
                        else if (!String.IsNullOrEmpty(Cnf.DownloadDirectory))
                            DownloadPath = Cnf.DownloadDirectory;

						terminalData.DNDfile = new DownloadFiles(CurWorkDirectory, DownloadPath);

                        // An unreadable download.xml is deleted, so the update continues without
                        // local version data; only a failed delete stops it.
                        if (terminalData.DNDfile.GetDownloadDoc() == null)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "GetDownloadDoc failed ", false);
                            EditResumeFailed("שגיאה בקריאה מקובץ <FN>"
                                             .Replace("<FN>", terminalData.DNDfile.filePath));

                            if (terminalData.DNDfile.DeleteFile() != 0)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Delete download.xml file failed", false);
                                EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'"
                                                 .Replace("<FN>", terminalData.DNDfile.filePath));

                                return TransReturnCode.UnknownError;
                            }
                        }
						
						foreach(RecordsDataDownload_1802 r in d.records)
						{
							j ++;
                            TransModel.DownloadInfo downInfo = terminalData.DNDfile.GetDownloadInfoByFile(r.File_Name, r.manuf_id, r.model, ref msg);
							
							if(!string.IsNullOrEmpty(msg))
							{
                                Utils.Utils.FileWriteToLog(m_LogInfo, "GetDownloadInfoByFile  failed with error " + msg, false);
                                EditResumeFailed("שגיאה בקריאה מקובץ <FN>"
                                                 .Replace("<FN>", terminalData.DNDfile.filePath));
                                
								return TransReturnCode.UnknownError;
							}
							
							MsgID++;
                            DownloadFileReq_1803 reqFileDown = new DownloadFileReq_1803(MsgID, terminalData.Start);
							reqFileDown.FileName = r.File_Name;
							reqFileDown.ManufId = r.manuf_id;
							reqFileDown.Model = r.model;
							// Without local data, the request goes out without version, length and
							// FVV.
							if(downInfo != null)
							{
								reqFileDown.FileVersion = downInfo.FileVersion;
								reqFileDown.FileLen = downInfo.FileLen.ToString();
								reqFileDown.FVV = downInfo.FVV;
								reqFileDown.FvvType = downInfo.FvvType;
							}

							OptionalOut<TransEMVMsg> respFileDown = new OptionalOut<TransEMVMsg>();
							// The writer is cleared so the first block of this file opens a new
							// one.
							terminalData.curDownloadBW = null;
							ret = StartMsgRequest("עדכון גירסה", reqFileDown, terminalData, ref MsgID, respFileDown, true);
							if(ret == TransReturnCode.Success)
							{
								// When bNewData is false the host sent nothing new, and the local
								// files stay as they are.
								if(respFileDown.bNewData)
								{
									string tmpFileName = terminalData.DNDfile.GetTempReceiveFileName(r.File_Name);
									
									FileInfo fi = new FileInfo(tmpFileName);
                                    if (fi == null)
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Download File not found - " + tmpFileName, false);

                                        return TransReturnCode.UnknownError;
                                    }
									// The temp file must have exactly the listed length. A
									// non-numeric length throws and is rethrown.
									if(fi.Length != long.Parse(r.File_len))
									{
	                                    Utils.Utils.FileWriteToLog(m_LogInfo, "Compare Download File Length failed with Error: File Length are not equal", false);

	                                    return TransReturnCode.UnknownError;
	    							
									}
									
									if(!DownloadFiles.CompareFVV(r.FVV, r.fvv_type, tmpFileName, ref msg))
									{
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "CompareFVV failed with Error: " + msg, false);

	                                    return TransReturnCode.UnknownError;
									}
									
                                    try
                                    {
                                        // The final file is replaced by deleting it and moving the
                                        // temp file onto its name.
                                        if (File.Exists(tmpFileName))
                                        {
                                            File.Delete(terminalData.DNDfile.GetReceiveFileName(r.File_Name));
                                            File.Move(tmpFileName, terminalData.DNDfile.GetReceiveFileName(r.File_Name));
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Rename '" + tmpFileName + "' file failed - " + ex.Message, false);

                                        return TransReturnCode.UnknownError;
                                    }

                                    if (!terminalData.DNDfile.WriteToDownloadFileInfo(r.File_Name, r.File_version,
                                            long.Parse(r.File_len), r.manuf_id, r.model, r.FVV, r.fvv_type, ref msg))
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write To Download.xml failed with Error: " + msg, false);

                                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>",
                                                                                      terminalData.DNDfile.
                                                                                          filePath));
                                        return TransReturnCode.UnknownError;
                                    }
								}
							}
							else
								return ret;
							
							
							
							// Only after the last listed file is an ack sent, echoing the last
							// reply's app id and sequence.
							if(j == d.records.Length)
							{
								MsgID++;
								ret = StartMsgRequest("עדכון גירסה", 
								                      new AckMsg((int)MessageCodeType.DownloadCheck,
								                                 respFileDown.Result.HeaderBody.AppMsgId,
								                                 MsgID,
								                                 respFileDown.Result.HeaderBody.MsgSeq), 
								                      terminalData, ref MsgID, null, true);
							}
							
						}
					}
				}
				
				
				return ret;
			}
			catch(Exception ex)
			{
				throw new Exception("DownloadReq Exception :"+ex.Message);
            }
            finally
            {
                // Any writer left open by an interrupted download is closed.
                if (terminalData.curDownloadBW != null)
                    terminalData.curDownloadBW.Close();
                terminalData.curDownloadBW = null;
            }
        }

        /// <summary>
        /// Resets JENR fields and deletes local files that no longer fit the terminal. Message
        /// table entries are read in order until the first whose code is at or above Transaction.
        /// An entry with UpdateData and FieldInDataType names the JENR field for itself and for the
        /// following entries without them. If one of their .txt files is missing, that field is
        /// reset once, to MinValue or 0. Files of a different or unset retailer are deleted. The
        /// NEG generation and PIN pad hashes are then brought in line with the files present.
        /// </summary>
        public void CheckNecessaryFiles(ref Terminal terminalData)
        {
            string s = "";
            FieldInfo jenrField = null;
            bool bBuildJenr = false;
            foreach (MsgDetails m in TransHdrBody.AppCode)
            {
                // Entries after the first one at or above Transaction are never checked, so the
                // table's order matters.
                if ((int)m.MsgCode >= (int)MessageCodeType.Transaction)
                    break;
                if (!string.IsNullOrEmpty(m.FileName))
                {
                    if (!string.IsNullOrEmpty(m.UpdateData) && !string.IsNullOrEmpty(m.FieldInDataType))
                    {
                        s = m.UpdateData;
                        bBuildJenr = false;
                    }

                    string file = CurWorkDirectory + m.FileName + ".txt";
                    
                    if (s != "" && !File.Exists(file) && !bBuildJenr)
                    {
						if(m.AppCode >= AppMsgID.TkefimFutureManpik3 && m.AppCode <= AppMsgID.TkefimFutureManpik11)
						{
							terminalData.SetJenrTkefimFutureManpik((int)m.AppCode, DateTime.MinValue);					
						}
						else
						{
							// UpdateData must name a field of JENRInfo; fields that are neither
							// DateTime nor int are left unchanged.
							jenrField = typeof(JENRInfo).GetField(s);
							if(jenrField.FieldType == typeof(DateTime))
								terminalData.SetJenrByField(jenrField.Name, DateTime.MinValue);
							else if(jenrField.FieldType == typeof(int))
								terminalData.SetJenrByField(jenrField.Name, 0);
						}
                        bBuildJenr = true;
                    }
                    if (File.Exists(file))
                    {
                        // check if retailer changed
                        if(terminalData.Jenr.Retailer == 0
                           || terminalData.Jenr.Retailer != terminalData.Start.RetailerNumber)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE file '" + file + "' failed:" + ex.Message, false);
                            }
                        }
                    }
                }
            }

            // check blacklist files
            string f = CurWorkDirectory + "NEG.bin";
            string f2 = CurWorkDirectory + "NEG.txt";
            // && binds tighter than ||: the generation resets when NEG.bin is missing, or when
            // NEG.txt is missing while NEG_TXT is set.
            if (!File.Exists(f) || !File.Exists(f2) && NEG_TXT)
            {
                terminalData.Jenr.BlackListGen = 0;
            }
            // if black list gen is 0 - delete file
            else if (terminalData.Jenr.BlackListGen == 0 && File.Exists(f))
                File.Delete(f);


            // checked PinPad files
            string[] ppl = PPConst.GetPPConst();
            // A changed or unset retailer clears all three hashes and deletes every PIN pad XML
            // file. Otherwise only the hash of a missing file is cleared.
            if(terminalData.Jenr.Retailer == 0
                || terminalData.Jenr.Retailer != terminalData.Start.RetailerNumber)
            {
                terminalData.PPHash.PinPadParamsHash = "";
                terminalData.PPHash.CAKeysHash = "";
                terminalData.PPHash.BinHash = "";
                foreach (string t in ppl)
                {
                    string filePath = CurWorkDirectory + t + ".xml";
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch(Exception ex)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE file '" + filePath + "' failed:" + ex.Message, false);
                    }
                }

            }
            else
            {
                foreach (string t in ppl)
                {
                    string filePath = CurWorkDirectory + t + ".xml";
                    if (!File.Exists(filePath))
                    {
                        if (t == "Config")
                            terminalData.PPHash.PinPadParamsHash = "";
                        if (t == "CAKey")
                            terminalData.PPHash.CAKeysHash = "";
                        if (t == "BinTable")
                            terminalData.PPHash.BinHash = "";
                    }
                }
            }
        }

        /// <summary>
        /// Writes a failure line for terminalData and returns retCode unchanged; for Success it
        /// writes nothing. The line is built from the error kind and from the stage stored in
        /// DATA.FinishTransac, looked up in FinishTransacDesc. It goes to the terminal's report
        /// dump together with DetailsErrDump. For the main terminal it is put in front of
        /// m_finallyMsg; for a child terminal it is added to the operator errors and to the
        /// parent's report after the folder name.
        /// </summary>
        private TransReturnCode RetCodeMngWithUpdateDump(TransReturnCode retCode, Terminal terminalData)
        {
            if (terminalData.Data == null)
                return retCode;
            
            if (terminalData.Start == null)
                return retCode;

            string sErr;
            TransReportFile tfReport = terminalData.GetTransReport(true);

            // if error occurs update dump file
            if (retCode != TransReturnCode.Success)
            {
                string sReportFinishMsg = "";
                int nFinishMsgInd = 0;
                string FinishMsgTail = "";
                if (int.TryParse(terminalData.Data.FinishTransac, out nFinishMsgInd))
                {
                    // Index 0 and values outside the table give no stage text. The stage text is
                    // also left out after TRANS_DATA_ALREADY_SENT.
                    if (nFinishMsgInd >= 1 
                        && nFinishMsgInd < TransStructures.AshEMVCodes.FinishTransacDesc.Count
                        && m_MessageFinishTransac)
                    {
                        sReportFinishMsg = TransStructures.AshEMVCodes.FinishTransacDesc[nFinishMsgInd];
                    }
                    
                    // For the black list stage with blocks received, the stage becomes the
                    // download kind and a tail names the block reached. Example: a disconnect
                    // after block 3 of an add update reads as the disconnect text, then the block
                    // 3 tail, then the kind.
                    if (nFinishMsgInd == (int)DataFinishTransac.GetBlackList
                        && terminalData.ReceiveBlock > 0)
                    {
                        FinishMsgTail = "לאחר בלוק "+terminalData.ReceiveBlock.ToString() + " ";
                        if (terminalData.Jenr != null)
                        {
                            if (terminalData.Jenr.NegRestartCode == (int)NegRestart.All)
                                sReportFinishMsg = "מלא";
                            else if (terminalData.Jenr.NegRestartCode == (int)NegRestart.RemoveUpdate)
                                sReportFinishMsg = "ביטולים";
                            else if (terminalData.Jenr.NegRestartCode == (int)NegRestart.AddUpdate)
                                sReportFinishMsg = "תוספות";
                        }
                    }
                }
                string s = "";
                // The ProcessBusinessCalc stage, set before connecting, gives the plain failure
                // text without the block tail, whatever the code.
                if (nFinishMsgInd == (int)DataFinishTransac.ProcessBusinessCalc)
                {
                    s = "תקלה ";
                    if (sReportFinishMsg != "")
                        s += ("ב" + sReportFinishMsg);
                }
                else if (retCode == TransReturnCode.ConnectionFailed)
                {
                    s = "ניתוק ";
                    if (sReportFinishMsg != "")
                        s += (FinishMsgTail + "ב" + sReportFinishMsg);
                }
                else if (retCode == TransReturnCode.ClosedByUser)
                {
                    s = "ניתוק ע\"י המשתמש ";
                    if (sReportFinishMsg != "")
                        s += (FinishMsgTail + "ב" + sReportFinishMsg);
                }
                else
                {
                    s = "ארעה שגיאה ";
                    if (sReportFinishMsg != "")
                        s += (FinishMsgTail + "ב" + sReportFinishMsg);
                }

                if (tfReport != null)
                {
                	string sDump = s;
					if(terminalData.DetailsErrDump != "")
						sDump += "\r\n" + terminalData.DetailsErrDump;
                    if (!tfReport.WriteReport(sDump, out sErr, m_bDuplicateRun))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, sErr, false);
                    }
                }

                if(terminalData.ParentTerminal == null)
                {
                    if(m_finallyMsg != "")
                        s += "\r\n";
                    m_finallyMsg = s + m_finallyMsg;
                }
                else{
                    EditResumeFailed(s);


                    TransReportFile tfParentReport = terminalData.ParentTerminal.GetTransReport(false);
                    if (tfParentReport != null && !tfParentReport.WriteReport(CurWorkDirectory + Environment.NewLine + s,
                                                 out sErr, m_bDuplicateRun))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, sErr, false);
                    }
                }
                
                
            }

            if (retCode != TransReturnCode.Success)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = "+((int)retCode).ToString(),false);
            }
            return retCode;
        }

        /// <summary>
        /// Runs one terminal's session. Each step first stores its stage in DATA, so an
        /// interruption can be reported. The order is: connect, 1001 parameters, transactions,
        /// black list request, PIN pad parameters, optional download, Done, and a RavSapak request
        /// when more terminals follow. The first failure is returned at once. A duplicate run stops
        /// after the transactions.
        /// </summary>
        private TransReturnCode BatchByTerminal(Terminal terminalData, 
                                                ref int MsgID,
                                                string sTransactions,
												OptionalOut<StartBatchOut> outParm = null)
        {
			TransReturnCode retCode = TransReturnCode.Success;
			m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, 
			                         EnumTransStatus.ApplicationStart, true);

            if (terminalData.Start == null)
            {
                throw new ExceptionUIMessage("Problem with 'START' data",
                                             "שגיאה בקובץ START");
            }

            if (terminalData.Jenr == null)
            {
                throw new ExceptionUIMessage("Problem with 'JENR' data",
                                             "שגיאה בקובץ JENR");
            }

            if (terminalData.Data == null)
            {
                throw new ExceptionUIMessage("Problem with 'DATA' data",
                                             "שגיאה בקובץ DATA");
            }
			string error = null;
            
            // delete report file
            if (!m_bDuplicateRun)
            {
                // The report dump is cleared at the start so it holds only this run's lines; a
                // duplicate run keeps it.
                TransReportFile tfReport = terminalData.GetTransReport(true);
                if (tfReport != null && !tfReport.DeleteDump(out error))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, error, false);
                }
            }

            // check retailer number
            if (terminalData.Start.RetailerNumber != terminalData.Jenr.Retailer)
            {
                if (m_bDuplicateRun)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "retailer number changed , check retailer",false);

					EditResumeFailed("מספר מסוף שונה, לא ניתן לשדר מקבילי");
					
                    return TransReturnCode.UnknownError;
                }
                if (terminalData.Jenr.Retailer != 0)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "reset JENR file, retailer changed, " + terminalData.Jenr.Retailer + " : "
                                    + terminalData.Start.RetailerNumber,false);
                }
                EmvTran.clsTran cTran = new EmvTran.clsTran();
				if(m_TranFileToSend != null)
					cTran.fileName = m_TranFileToSend;
				
				// A file name with a folder of its own is read there, as SendTransactions does.
				cTran.folderName = String.IsNullOrEmpty(Path.GetDirectoryName(cTran.fileName)) ? CurWorkDirectory : "";

                if (File.Exists(cTran.folderName + cTran.fileName))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "'" + cTran.folderName + cTran.fileName + "' file exists and retailer number changed , check retailer",false);

					EditResumeFailed("נמצא קובץ תנועות, כאשר מספר מסוף שונה");
        
                    return TransReturnCode.UnknownError;
                }

                // delete cash file - have to do it before reset Jenr
                if (terminalData.Jenr.Retailer != 0)
                {
                    try{

                        if (File.Exists(CurWorkDirectory + StatisXml.STATIS_FILE))
                        {
                            File.Delete(CurWorkDirectory + StatisXml.STATIS_FILE + ".bak");
                            File.Move(CurWorkDirectory + StatisXml.STATIS_FILE,
                                      CurWorkDirectory + StatisXml.STATIS_FILE + ".bak");
                        }
                    }
                    catch(Exception ex)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Rename '" + CurWorkDirectory +
                                        StatisXml.STATIS_FILE + "' file failed - "+ex.Message,false);
                    }
                }


                // A refusal returns before this point, so the old JENR stays in place.
                terminalData.ResetJenr();
                terminalData.ResetData();
            }
            
            if (!m_bDuplicateRun)
            {
                CheckNecessaryFiles(ref terminalData);
            }

            // The retailer is stored in memory; the next UpdateJenr writes it.
            if (terminalData.Jenr.Retailer == 0)
                terminalData.Jenr.Retailer = terminalData.Start.RetailerNumber;

            // Only the main terminal, or a single terminal outside the web service, asks for the
            // black list. With a restart pending, the host generation is taken from
            // DynamicMishudarMasof, or set to -1 when that cannot be read, so ProcessResponseMsg
            // can tell whether the pieces still match.
            if((m_tranPtr.IsExist && m_tranPtr.ind == 0)
				|| (!m_tranPtr.IsExist && !m_bRunByWebService))
			{
			    if (terminalData.Jenr.NegRestartCode != 0)
			    {
			        DynamicMishudarMasofInfo dmm = terminalData.GetDynamicMishudarMasof(m_LogInfo);
			        if (dmm != null)
			        {
			            m_CurHostBlackListGen = dmm.BlackListGen;
			        }
			        else
			            m_CurHostBlackListGen = -1;
			    }
			}

            // update Data to START
			retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.ProcessBusinessCalc);
			if (retCode != TransReturnCode.Success)
			{
				return retCode;
			}

            // create tcp/ip connection
            if(tcpObject != null && !tcpObject.Connected)
            {
                tcpObject.Disconnect(false, true, null);
                tcpObject = null;
            }
            if (tcpObject == null || !tcpObject.Connected)
            {
                retCode = ConnectHost(terminalData, "");
                if (retCode != TransReturnCode.Success)
                {
                    return retCode;
                }
            }

            // update Data to START - 2
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.UpdateDat);
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            // The 1001 request is built from JENR and START; error text from its constructor stops
            // the batch.
            TransBatchMsg sendMsg = new TransBatchMsg((int) MessageCodeType.BusinessCalcInfo,
                                                      (int) AppMsgID.BusinessCalcInfo,
                                                      terminalData.Jenr,
                                                      terminalData.Start, m_bRunByWebService,
                                                      ref error);
            if (!String.IsNullOrEmpty(error))
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Create 1001 message failed with Error:"+ error, false);
                return TransReturnCode.UnknownError;
            }
            
            retCode = StartMsgRequest("עדכון פרמטרים", sendMsg, terminalData, ref MsgID);
            if (retCode != TransReturnCode.Success)
            {
				return retCode;
			}

            // update Data to START - 3
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.SendTransaction);
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            retCode = SendTransactions(terminalData, sTransactions, ref MsgID, outParm);
            
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            // A duplicate run ends after the transactions and changes no black list, PIN pad or
            // download data.
            if (m_bDuplicateRun)
                return TransReturnCode.Success;

            if ((m_tranPtr.IsExist && m_tranPtr.ind == 0)
				|| (!m_tranPtr.IsExist && !m_bRunByWebService))
            {

                // update Data to START - 4
                retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.GetBlackList);
                if (retCode != TransReturnCode.Success)
                {
                    return retCode;
                }

                // Exceptions from NegReq, such as missing JENR data, become UnknownError.
                try
                {
                    // black list
                    retCode = NegReq(ref MsgID, terminalData);
                }
                catch
                {
                    retCode = TransReturnCode.UnknownError;
                }
                if (retCode != TransReturnCode.Success)
                {
                    return retCode;
                }
            }

            // update Data to START - 5
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.WorksFactor);
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            // pinpad params
            retCode = PINPADParamsReq(ref MsgID, terminalData);
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            if (!m_tranPtr.IsExist || m_tranPtr.ind == 0)
            {
                // Downloads run only for the main or single terminal, and only when the last
                // DynamicMishudarMasof reply set download to "1".
                if(terminalData.DynamicMishudarMasof != null
                    && terminalData.DynamicMishudarMasof.download == "1")
                {
                    // update Data to START - 6
                    retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Download);
                    if (retCode != TransReturnCode.Success)
                    {
                        return retCode;
                    }
				    retCode = DownloadReq(ref MsgID, terminalData);
                }
            }
            
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            // update Data to START - 0
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Done);
            
            // When another terminal follows, a RavSapak request goes out with this retailer.
            // Example: with three terminals, ind 0 and 1 send it and ind 2 does not.
            if (m_tranPtr.IsExist 
                && (m_tranPtr.ind+1) < m_tranPtr.Length)
            {
                MsgID++;
                retCode = StartMsgRequest("רב ספק",
                                new RavSapakRequestMsg(MsgID,
                                    terminalData.Start.RetailerNumber),
                                terminalData,ref MsgID);
                if (retCode != TransReturnCode.Success)
                {
                    return retCode;
                }
            }
            
            if (retCode != TransReturnCode.Success)
            {
                return retCode;
            }

            return TransReturnCode.Success;
        }

        /// <summary>
        /// Entry point for a batch. It records how transactions are supplied, prepares the log,
        /// takes the folder lock and runs BatchByTerminal for each terminal. A main-terminal
        /// failure stops the loop; a child failure is reported and the loop goes on. The connection
        /// is then closed, and received black list pieces are turned into NEG files. This happens
        /// after success, or after a failure that came after the black list request. Finally the
        /// lock is released, the report printed if configured, and the closing message shown.
        /// </summary>
        public TransReturnCode StartBatch(Terminal terminalData, 
			String tranFileName, String sTransactions,  bool bRunByWS,
			OptionalOut<StartBatchOut> outParm = null)
        {
            TransReturnCode retCode = TransReturnCode.Success;
            LockApp lockApp = null;
            m_finallyMsg = "";

            m_bSendTranFlag = (sTransactions != null);
            m_bRunByWebService = bRunByWS;
			m_TranFileToSend = tranFileName;
            bool bLock = false;
            
            try
            {
                if (m_LogInfo == null)
                    m_LogInfo = new LogInfo(Cnf.WriteTransLog ? Cnf.LogDirectoryPath + TransLogFile : "", true);

                if (m_LogInfo != null)
                {
                    // The log is trimmed to Cnf.MaxSizeLogFile. Outside the web service, old logs
                    // are deleted with BackUpTran as the retention value.
                    Utils.Utils.CheckMaxFileSize(m_LogInfo.LogFile, Cnf.MaxSizeLogFile);
                    if (!bRunByWS && terminalData != null && terminalData.Start != null)
                        LogInfo.DeleteOldFilesByDate(m_LogInfo.LogFile, TransLogFile, terminalData.Start.BackUpTran);
                }

                // Used only for the manufacturer id in the start line.
                SoftwareTypeInfo curSoftware = new SoftwareTypeInfo(bRunByWS);

                String sTerm = (terminalData.Start != null) ? " *** " + terminalData.Start.RetailerNumber_s : "";
                sTerm += (!string.IsNullOrEmpty(tranFileName))? " *** TR="+tranFileName : "";
                sTerm += (!string.IsNullOrEmpty(sTransactions))? " *** sTranData " : "";
                
                Utils.Utils.FileWriteToLog(m_LogInfo, "Start BATCH *** WD="+ CurWorkDirectory + sTerm + " *** Version: "+ curSoftware.ManufID + "16.22 ***", false);
				
                if (terminalData == null)
                {
                    throw new ExceptionUIMessage("Terminal Object is NULL",
                                                 "ארעה שגיאה !");
                }


                if (terminalData.Start == null)
                {
                    throw new ExceptionUIMessage("Problem with 'START' data",
                                                 "שגיאה בקובץ START");
                }

				
				
				m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, 
					EnumTransStatus.ApplicationStart, true);

                // The lock file prevents two batches in one folder. If it is held, a duplicate run
                // (no file updates) is allowed when configured with a transaction string.
                // Otherwise the operator is asked. A timed-out dialog, returned as None, counts as
                // yes; under the web service the code only waits and then continues without the
                // lock.
                lockApp = new LockApp(CurWorkDirectory + BATCH_FILE_LOCK,Cnf.TransLockDeleteExpire);
                string tLErr = "";
                bLock = lockApp.Open(ref tLErr);
                if(!bLock)
                {
                    if(Cnf.DuplicateTransmit && m_bSendTranFlag)
                    {
                        m_bDuplicateRun = true;
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Duplicate Run Mode",false);
                    }
                    else
                    {
	                    Utils.Utils.FileWriteToLog(m_LogInfo, "Create '"+CurWorkDirectory +BATCH_FILE_LOCK+
	                                    "' file failed - "+ tLErr, false);
	
						string msg = "קובץ '<FN>' קיים,\r\n יתכן ותוכנית שידור הופעלה יותר מפעם אחת".Replace("<FN>", CurWorkDirectory +BATCH_FILE_LOCK);
						if(bRunByWS)
						{
                            // The web service only waits MsgBxTimeOut and goes on with bLock
                            // false, so the lock file held by the other run is left alone at the
                            // end.
                            Thread.Sleep(terminalData.Start.MsgBxTimeOut);
						}
						else
						{
                            DialogResult dr = Utils.AutoClosingMessageBox.Show(null, msg + ", האם ברצונך להמשיך?",
                                                                   "תקשורת שב\"א", terminalData.Start.MsgBxTimeOut,
									MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button2);
							// A yes or a timeout sets bLock although the file belongs to another
							// run, so this run deletes that file when it ends.
							if(
							    dr == DialogResult.Yes
							    || dr == DialogResult.None)
							    bLock = true;
							if(!bLock)
	                        {
	                            EditResumeFailed(msg);
	                            return TransReturnCode.UnknownError;
							}
						}
                    }
                }
                    
                    
                // Earlier operator text is cleared before the terminal loop.
                m_ResumeFailed = "";
                // One message id counter runs across all terminals and is passed by ref to each
                // step.
                int index = 0;
                
                do
                {
                    Terminal t = null;
                    try
                    {
                        // The main terminal uses the object passed in. Other terminals are built
                        // from their folder with the main one as parent and then loaded by
                        // InstallTerminal; a load failure counts as an error.
                        if ((!m_tranPtr.IsExist || m_tranPtr.ind == 0))
                        {
                            t = terminalData;
                           
                        }
                        else
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "*** START: " + CurWorkDirectory + " ***");
                            t = new Terminal(CurWorkDirectory, terminalData);
                            
                        }

                        string e;
                        
                        string err;
                        if(!t.InstallTerminal(m_LogInfo,out e, out err, false))
                        {
                            retCode = TransReturnCode.UnknownError;
                            EditResumeFailed(err);
                        }
                        else
                        {
                            // send transaction process
                            retCode = BatchByTerminal(t, ref index, sTransactions,outParm);

							
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on the main terminal is rethrown to the outer catch; on a
                        // child terminal it is logged and counted as a failure.
                        if (!m_tranPtr.IsExist || m_tranPtr.ind == 0)
                            throw ex;
                        Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "BATCH failed, 'TRANPTR' index = " + m_tranPtr.ind + (ex.Message != "" ? ", with ERROR: " + ex.Message : ""));

                        retCode = TransReturnCode.UnknownError;
                    }

                    // && binds tighter than ||: the loop stops on a failure of a single or main
                    // terminal, or on ClosedByUser anywhere. A child failure is written to its
                    // report, marked on the pointer, and reset to Success so the next terminal
                    // runs.
                    if((!m_tranPtr.IsExist || m_tranPtr.IsExist && m_tranPtr.ind == 0)
						&& retCode != TransReturnCode.Success
						|| retCode == TransReturnCode.ClosedByUser)
					{
						break;
					}

					if (retCode != TransReturnCode.Success)
					{
						RetCodeMngWithUpdateDump(retCode, t);
						m_tranPtr.UpdateError();
						retCode = TransReturnCode.Success;
					}

                }
                while(m_tranPtr.IsExist && m_tranPtr.NextPath() != -1);
				
				if(tcpObject != null)
				{
                    tcpObject.Disconnect(true, (retCode == TransReturnCode.Success), null);
					tcpObject = null;
				}
                // Black list files are processed after success, or when the main DATA still shows
                // WorksFactor, meaning the PIN pad step failed after the black list blocks were
                // in. A duplicate run skips this.
                if (!m_bDuplicateRun
                    && (retCode == TransReturnCode.Success
                        || (terminalData.Data != null
                            && terminalData.Data.FinishTransac == ((int)DataFinishTransac.WorksFactor).ToString())))
                {
	                TransReturnCode r = TransReturnCode.Success;
	
                    if (m_tranPtr.IsExist)
                    {
                        // The pointer goes back to the main terminal, so CurWorkDirectory names
                        // its folder.
                        m_tranPtr.ind = 0;
						m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, 
							EnumTransStatus.ApplicationStart, true);
                    }

                    if (terminalData.Jenr == null)
					{
						throw new Exception("Problem with 'JENR' data");
					}
					
                    // NEG files are built here outside the web service or when there are several
                    // terminals. If building fails, the restart code and generation in JENR are
                    // zeroed, so the next NegReq sends generation 0 without a restart.
                    if(!m_bRunByWebService || m_tranPtr.IsExist)
					{
						m_DisplayForm.DisplayMsg("עיבוד קבצי חסומים", EnumTransStatus.WaitingForConnection, true);
						m_DisplayForm.DisplayMsg("נא להמתין ...", EnumTransStatus.DataWaiting, true);


                        DateTime dtLt = terminalData.Data.LastTransmitBlock;

                        // update Data to START - 4
                        retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.GetBlackList);
                        if (retCode != TransReturnCode.Success)
                        {
                            return retCode;
                        }

                        if (NEG_TXT)
                        {
                            r = NegProcess(terminalData);
                            if (r != TransReturnCode.Success)
                            {
                                terminalData.Jenr.NegRestartCode = 0;
                                terminalData.Jenr.BlackListGen = 0;
                                UpdateJenr(terminalData);
                            }
                        }
                        r = NegHashProcess(terminalData);
						
						if (r != TransReturnCode.Success)
                        {
                            terminalData.Jenr.NegRestartCode = 0;
							terminalData.Jenr.BlackListGen = 0;
							UpdateJenr(terminalData);
                        }

                        // A newer last-transmit date is copied to the other terminals' DATA files.
                        if (m_tranPtr.IsExist && terminalData.Data.LastTransmitBlock.Date > dtLt.Date)
                        {
                            UpdateLastTransmitBlock(terminalData, terminalData.Data.LastTransmitBlock);
                        }

                        m_DisplayForm.DisplayMsg("", EnumTransStatus.DataWaiting, true);

					}
                    else if (m_bRunByWebService)
                    {
                        UpdateDataFromNegPath(terminalData);
                    }
				
					// Done is written only when both the batch and the NEG build succeeded.
					if (r == TransReturnCode.Success && retCode == TransReturnCode.Success)
					{
						r = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Done);
					}

                    // A NEG build failure changes the result only when Cnf.NegPath is set and
                    // differs from the working folder; otherwise the batch still reports success.
                    if (!String.IsNullOrEmpty(Cnf.NegPath) && Cnf.NegPath != CurWorkDirectory
                        && retCode == TransReturnCode.Success)
                    {
                        retCode = r;
                    }
                }

                if (retCode != TransReturnCode.Success)
                {
                    RetCodeMngWithUpdateDump(retCode, terminalData);
                }

                // The lock is released here on the normal path, and lockApp is set to null so the
                // finally block does not delete it again.
                if (lockApp != null && bLock)
				{
					string err2 = "";
	                if(!lockApp.Delete(ref err2))
	                {
	                    Utils.Utils.FileWriteToLog(m_LogInfo, err2 != ""? err2 : "Delete TransLock File failed", false);
	                }
	                lockApp = null;
				}
                // The report file is printed when START asks for it, whatever the result.
                if (terminalData.Start.PrintOnPrinter)
                {
                    TransReportFile tfReport = terminalData.GetTransReport(false);
                    if (tfReport != null)
                    {
                        string tfError = null;
                        Utils.PrintToPrinter ptp = new PrintToPrinter(CurWorkDirectory + tfReport.FileName,
                                                                      terminalData.Start.PrinterName,
                                                                      terminalData.Start.PrintFontName,
                                                                      terminalData.Start.PrintFontSize);
                        ptp.Print(ref tfError);
                    }
                }
            }
			catch (Exception ex)
            {
				// Any exception ends as UnknownError. It adds the exception's operator text when
				// it is an ExceptionUIMessage, a generic line when there is no other text, and a
				// dump entry for the main terminal.
				Utils.Utils.FileWriteToLog(m_LogInfo, "StartBatch function failed, Error Message: " + ex.Message, false);

  				if (ex.GetType() == typeof(ExceptionUIMessage))
                    EditResumeFailed(((ExceptionUIMessage)ex).UIMessage);

                if (m_ResumeFailed == "")
                    EditResumeFailed("ארעה שגיאה !");

                retCode = TransReturnCode.UnknownError;
                RetCodeMngWithUpdateDump(retCode, terminalData);
            }
            finally
            {
                if (lockApp != null && bLock)
                {
                    string err2="";
                    
                        if(!lockApp.Delete(ref err2))
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, err2 != ""? err2 : "Delete TransLock File failed", false);
                        }
                        lockApp = null;

                }
			}


			if(!m_tranPtr.IsExist && !string.IsNullOrEmpty(m_listDataFiles))
			{
                Utils.Utils.FileWriteToLog(m_LogInfo, "Received Files : " + m_listDataFiles,false);
			}
            
            // The closing text has three forms: failure, success with some child terminals failed,
            // and full success.
            if (retCode != TransReturnCode.Success 
				|| (m_tranPtr.IsExist && m_tranPtr.ErrorOccur()))
			{
				if(retCode == TransReturnCode.Success)
					m_finallyMsg = "תקשורת הסתיימה " + "\r\n" + m_finallyMsg;
				else
					m_finallyMsg = "תקשורת נכשלה - " + m_finallyMsg;
			}
			else
				m_finallyMsg = "תקשורת הסתיימה בהצלחה" + "\r\n" + m_finallyMsg;

            try
            {
                // The caller gets the full report dump, reversed or not according to
                // ReceiptHebrewReverse; errors here are ignored.
                if (terminalData != null && terminalData.Start != null
                    && outParm != null)
                {
                    TransReportFile tfReport = terminalData.GetTransReport(false);
                    if (tfReport != null)
                    {
                        if (!terminalData.Start.ReceiptHebrewReverse)
                            outParm.Result.TransactionsReport = tfReport.DumpData;
                        else
                            outParm.Result.TransactionsReport = tfReport.DumpDataRev;
                    }
                }
            }
			catch{}
            m_DisplayForm.DisplayMsg(m_finallyMsg,EnumTransStatus.WaitingForConnection, true);

            // The dialog stays open when PrintOnScreen is set.
            if (terminalData != null && terminalData.Start != null && !terminalData.Start.PrintOnScreen)
            {
                m_DisplayForm.CloseDialog();
            }

            return retCode;
        }

        /// <summary>
        /// Thread entry for the screen report. data must be a string, and ShowDialog holds that
        /// thread until the form is closed.
        /// </summary>
        void OpenTransReportForm(object data)
        {
            TransReportForm tr = new TransReportForm();
            tr.txtReport = (String) data;
            tr.ShowDialog();
        }
    }
}
