/*
 * Carries one authorization's input and collects the output bytes, reason code, error field and
 * info text that TransEMVProcess.AuthReq fills by reference.
 */
namespace TransEMV
{
	public class AuthorizationRequest
	{
		public byte[] InData;
		public byte[] OutData;
		public int ReasonCode;
		public int FieldInErr;
		public string InfoText;
		
		Terminal terminalData;
		TransEMVProcess emvDll;
		
		public AuthorizationRequest(Terminal terminal, byte[] buff, TransEMVProcess dllProc)
		{
			InData = buff;
			emvDll = dllProc;
			terminalData = terminal;
		}
		
		public int AuthReq()
		{
			return (int)emvDll.AuthReq(terminalData, InData, ref OutData, ref ReasonCode, ref FieldInErr, ref InfoText);
		}
	}
}
