/*
 * Public entry point for EMV authorization and batch-start calls. Each call rebuilds the terminal,
 * display and TransEMVProcess engine through resetAll. The request then runs either directly or,
 * when the terminal's DynamicPrint setting is on, on a BackgroundWorker while a progress dialog is
 * shown and the caller pumps messages. Failed setup and exceptions are logged and returned as
 * RESULT_FAILURE_COMMUNICATION.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TransStructures;
using PRUtility;
using Utils;

namespace TransEMV
{
	public class TransEMVDLL
	{
		string m_InfoText = "";
		public string InfoText
		{
			get { return m_InfoText; }
		}
		
		string workingDirectory = "";
		string downloadDirectory = "";
		
		public string contentData = "";
		
		bool bRunByWS;
		
		bool isCompleted;
		
		TranPTR tranPtr;
		
		ConfigApp Cnf = new ConfigApp();
		
		string LogFile = "";
		
		Terminal terminalData;
		TransEMVProcess transProcess;
		DisplayProc displayProc;
		TransReturnCode RetValue;
		BackgroundWorker BackgroundWorker1;
		
		LogInfo m_logInfo;
		
		public TransEMVDLL(string WD, bool isRunByWS = false)
		{
			// A non-empty WD gets a trailing backslash and its own LOGS folder; otherwise the log
			// goes to the configured log directory.
			if (WD != "")
			{
				if (WD.Substring(WD.Length - 1, 1) != "\\")
					WD += "\\";
				string logDir = WD + "LOGS\\";
				Helper.CreateDir(logDir);
				LogFile = logDir + "Trans.log";
			}
			else
				LogFile = Cnf.LogDirectoryPath + "Trans.log";
			
			m_logInfo = new LogInfo(Cnf.WriteTransLog ? LogFile : "", true);
			
			bRunByWS = isRunByWS;
			// When a TranPtr file exists, its first entry replaces WD; an empty TranPtr yields an
			// empty WD, so resetAll falls back to the configured directory.
			tranPtr = new TranPTR(WD != "" ? WD : Cnf.WorkingDirectory);
			if (tranPtr.IsExist)
				WD = tranPtr.GetCurrentTerminalPath();
			workingDirectory = WD;
		}
		
		public TransEMVDLL() : this("", false) {}
		
		public TransEMVDLL(string WD, string DownloadDirectory) : this(WD, false)
		{
			downloadDirectory = DownloadDirectory;
		}
		
		/// <summary>
		/// Builds a new terminal, display and engine for every request. When installation fails,
		/// transProcess is left null and the failure text is logged.
		/// </summary>
		void resetAll()
		{
			try
			{
				// Cleared first so that after a failed install the callers see null and return
				// RESULT_FAILURE_COMMUNICATION.
				transProcess = null;
				string WD = workingDirectory;
				terminalData = new Terminal(WD != "" ? WD :  Cnf.WorkingDirectory, null);
				string sErrTrace = "";
	            string sErrMsg;
				if (!terminalData.InstallTerminal(null, out sErrTrace, out sErrMsg, true))
				{
					m_InfoText = sErrTrace;
					Utils.Utils.FileWriteToLog(LogFile, m_InfoText);
					return;
				}
				if (tranPtr.IsExist)
					tranPtr.RavSapakRetailer = terminalData.Start.RetailerNumber;
				displayProc = new DisplayProc(terminalData.Start.DynamicPrint && !bRunByWS ? 1 : 0);
				transProcess = new TransEMVProcess(displayProc, tranPtr, WD, downloadDirectory, m_logInfo, Cnf);
			}
			catch (Exception ex) {
	            // Rethrown with the method name; AuthReq and StartBatch catch it, log it and
	            // return RESULT_FAILURE_COMMUNICATION.
	            throw new Exception("Exception in 'resetAll' " + ex.Message);
			}
		}
		private void InitializeBackgroundWorker() 
		{
			Application.DoEvents();
			// Reset so the caller's wait loop runs until this worker's completion handler.
			isCompleted = false;
			BackgroundWorker1 = new BackgroundWorker();
			BackgroundWorker1.DoWork += new DoWorkEventHandler(BackgroundWorker1_DoWork);
		    BackgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker1_RunWorkerCompleted);
		}
		
		/// <summary>
		/// Runs on a thread-pool thread; the argument's exact type picks the request, and any other
		/// type leaves e.Result null, which the completion handler maps to
		/// RESULT_BAD_TRANSACTION_CODE_IN_SERVICE_DATA.
		/// </summary>
		void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e) 
		{
			if (e.Argument.GetType() == typeof(AuthorizationRequest))
			{
				AuthorizationRequest AuthRequest = (AuthorizationRequest)e.Argument;
		    	e.Result = AuthRequest.AuthReq();
			}
			else if (e.Argument.GetType() == typeof(StartBatchRequest))
			{
				StartBatchRequest StartBatRequest = (StartBatchRequest)e.Argument;
		    	e.Result = StartBatRequest.StartBatch();
			}
		}

	    void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) 
	    {
			try
			{
				// The worker's Int32 result is unboxed here as the return code. An exception in the
				// worker is logged and maps to RESULT_FAILURE_COMMUNICATION, as without the window; a
				// null result or a failed cast maps to RESULT_BAD_TRANSACTION_CODE_IN_SERVICE_DATA.
				if (e.Error != null)
				{
					Utils.Utils.FileWriteToLog(LogFile, "Error:" + e.Error.Message);
					RetValue = TransReturnCode.RESULT_FAILURE_COMMUNICATION;
				}
				else if (e.Result != null)
					RetValue = (TransReturnCode)e.Result;
				else
					RetValue = TransReturnCode.RESULT_BAD_TRANSACTION_CODE_IN_SERVICE_DATA;
			}
			catch
			{
				RetValue = TransReturnCode.RESULT_BAD_TRANSACTION_CODE_IN_SERVICE_DATA;
			}
			// Set after RetValue because the caller's wait loop ends on it.
			isCompleted = true;
	    }
		
		public int AuthReq(byte[] InData, out byte[] OutData, out int ReasonCode, out int FieldInErr)
		{
			// Outputs start at null and -1 so every early return leaves them defined.
			OutData = null;
			ReasonCode = -1;
			FieldInErr = -1;
			try
			{
				resetAll();
				if (transProcess == null)
					return (int)TransReturnCode.RESULT_FAILURE_COMMUNICATION;
				// bDisplayWin ignores bRunByWS: under a web service the worker path is still
				// taken, but DisplayProc has no window and ShowDialog returns at once.
				bool bDisplayWin = terminalData != null && terminalData.Start != null ? terminalData.Start.DynamicPrint : false;
				m_InfoText = "";
				// A null input is only logged; the request still goes to the engine.
				if (InData == null)
				{
					Utils.Utils.FileWriteToLog(LogFile, "InData is null");
				}
				AuthorizationRequest AuthRequest = new AuthorizationRequest(terminalData, InData, transProcess);
				if (bDisplayWin)
				{
					InitializeBackgroundWorker();
			    	BackgroundWorker1.RunWorkerAsync(AuthRequest);
					displayProc.ShowDialog(false);
					// Pumps messages so the dialog stays live and the completion handler can run;
					// the loop exits once the worker is idle and isCompleted is set.
					while (BackgroundWorker1.IsBusy || !isCompleted)
					{
					    Application.DoEvents();
					}
				}
				else
					RetValue = (TransReturnCode)AuthRequest.AuthReq();
				// The request object holds what the engine filled by reference, on whichever
				// thread ran it.
				OutData = AuthRequest.OutData;
				ReasonCode = AuthRequest.ReasonCode;
				FieldInErr = AuthRequest.FieldInErr;
				m_InfoText = AuthRequest.InfoText;
				return (int)RetValue;
			}
			catch (Exception ex)
			{
				Utils.Utils.FileWriteToLog(LogFile, "AuthReq Error:" + ex.Message);
            	return (int)TransReturnCode.RESULT_FAILURE_COMMUNICATION;
			}
		}
		
		int StartBatch(string sTranFileName, string sTransactions, out StartBatchOut startBatchOut)
		{
			// Shared by the public overloads, which pass a file name, transaction text or neither.
			startBatchOut = null;
			try
			{
				resetAll();
				if (transProcess == null)
					return (int)TransReturnCode.RESULT_FAILURE_COMMUNICATION;
				bool bDisplayWin = terminalData != null && terminalData.Start != null ? terminalData.Start.DynamicPrint : false;
				StartBatchRequest StartBatRequest = new StartBatchRequest(terminalData, sTransactions, bRunByWS, transProcess, sTranFileName);
				if (bDisplayWin)
				{
					InitializeBackgroundWorker();
			    	BackgroundWorker1.RunWorkerAsync(StartBatRequest);
					displayProc.ShowDialog();
					while (BackgroundWorker1.IsBusy || !isCompleted)
					{
					    Application.DoEvents();
					}
				}
				else
					RetValue = (TransReturnCode)StartBatRequest.StartBatch();
				startBatchOut = StartBatRequest.StartBatchParam;
				
				contentData = StartBatRequest.sContentData;
				// Dropped after each batch; resetAll builds a fresh one on the next call.
				terminalData = null;

				return (int)RetValue;
			}
			catch (Exception ex)
			{
				Utils.Utils.FileWriteToLog(LogFile, "StartBatch Error:" + ex.Message);
            	return (int)TransReturnCode.RESULT_FAILURE_COMMUNICATION;
			}
		}
		
		public int StartBatch()
		{
			StartBatchOut startOut;
			return StartBatch(null, null, out startOut);
		}
	
		public int StartBatch(out StartBatchOut startBatchOut)
		{
			return StartBatch(null, null, out startBatchOut);
		}
		
		public int StartBatch(string sTranFileName)
		{
			StartBatchOut startOut;
			return StartBatch(sTranFileName, null, out startOut);
		}
		
		public int StartBatch(string sTranData, out StartBatchOut startBatchOut)
		{
			// A dot after the first character marks a file name: "batch.txt" goes to
			// sTranFileName, while "ABC" or ".txt" (dot at index 0) go to sTransactions.
			if (sTranData != null && sTranData.IndexOf(".") > 0)
				return StartBatch(sTranData, null, out startBatchOut);
			else
				return StartBatch(null, sTranData, out startBatchOut);
		}
	}
}
