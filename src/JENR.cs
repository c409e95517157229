using System.IO;
using ModelInsideData;

namespace BLL
{
    /// <summary>
    /// Reads and writes JENR.txt, the XML of JENRInfo; a missing file is a new terminal.
    /// </summary>
    public class JENR
    {
        const string FileName = "JENR.txt";

        public JENRInfo GetJENRInfo(ref string err, string workingDirectory)
        {
            JENRInfo jenr = new JENRInfo();
            if (File.Exists(workingDirectory + FileName))
                Utils.Utils.XmlFileRead(workingDirectory + FileName, ref jenr, ref err);
            return jenr;
        }

        public bool WriteChangesToJENRInfo(JENRInfo jenr, out string err, string workingDirectory)
        {
            err = "";
            return Utils.Utils.XmlFileWrite(workingDirectory + FileName, jenr, ref err);
        }
    }
}
