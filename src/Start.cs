using System.IO;
using ModelInsideData;

namespace BLL
{
    /// <summary>
    /// Reads START.txt, the XML of StartInfo.
    /// </summary>
    public class Start
    {
        const string FileName = "START.txt";

        /// <summary>
        /// Null, with err set, when the file is missing or bad.
        /// </summary>
        public StartInfo GetStartInfo(ref string err, string workingDirectory)
        {
            StartInfo start = null;
            if (!File.Exists(workingDirectory + FileName))
                err = "file '" + workingDirectory + FileName + "' not found";
            else
                Utils.Utils.XmlFileRead(workingDirectory + FileName, ref start, ref err);
            return start;
        }
    }
}
