using System.IO;
using ModelInsideData;

namespace BLL
{
    /// <summary>
    /// Reads and writes DATA.txt, the XML of DataInfo; a missing file is a new terminal.
    /// </summary>
    public class Data
    {
        const string FileName = "DATA.txt";

        public DataInfo GetDataInfo(ref string err, string workingDirectory)
        {
            DataInfo data = new DataInfo();
            if (File.Exists(workingDirectory + FileName))
                Utils.Utils.XmlFileRead(workingDirectory + FileName, ref data, ref err);
            return data;
        }

        public bool WriteChangesToDataInfo(DataInfo data, out string err, string workingDirectory)
        {
            err = "";
            return Utils.Utils.XmlFileWrite(workingDirectory + FileName, data, ref err);
        }
    }
}
