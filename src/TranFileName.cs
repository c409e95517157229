/*
 * Holds one transaction file name, given to the constructor.
 */
namespace TransEMV
{
	public class TranFileName
	{
		public string FileName = "";
		public TranFileName(string s)
		{
			FileName = s;
		}
	}
}
