/*
 * Packages a batch-start call for a worker thread: StartBatch passes the terminal, file name,
 * transaction text and web-service flag to TransEMVProcess.StartBatch, then copies the engine's
 * content data, leaving results in public fields.
 */
namespace TransEMV
{
	public class StartBatchRequest
	{
		TransEMVProcess emvDLL;
		string sTransactions;
		string sTranFileName;
		bool bRunByWS;
		Terminal terminalData;
		
		public TransStructures.StartBatchOut StartBatchParam;
		
		public string sContentData = "";
		
		public StartBatchRequest(Terminal terminal, string sTrans, bool bWS, TransEMVProcess dllProc, string tranFileName)
		{
			emvDLL = dllProc;
			sTransactions = sTrans;
			bRunByWS = bWS;
			terminalData = terminal;
			sTranFileName = tranFileName;
			StartBatchParam = new TransStructures.StartBatchOut();
		}

		public int StartBatch()
		{
			TransStructures.OptionalOut<TransStructures.StartBatchOut> startBatchOut = null;
			// StartBatchParam is the holder the engine fills; if it is null, no output holder is
			// passed.
			if (StartBatchParam != null)
			{
				startBatchOut = new TransStructures.OptionalOut<TransStructures.StartBatchOut>();
				startBatchOut.Result = StartBatchParam;
			}
			TransStructures.TransReturnCode ret = emvDLL.StartBatch(terminalData, sTranFileName, sTransactions, bRunByWS, startBatchOut);
			sContentData = emvDLL.GetContentData();
			return (int)ret;
		}
	}
}
