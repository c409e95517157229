using System;
using System.IO;
using TransModel;

namespace TransDAL
{
    /// <summary>
    /// The report file of a batch: the transactions report and the lines the batch adds to it
    /// (the blacklist generation received, errors). DumpData holds what this batch wrote, in
    /// logical order, DumpDataRev the same with Hebrew lines in visual order. With
    /// bDuplicateRun nothing is written to disk.
    /// </summary>
    public class TransReportFile
    {
        string m_WorkingDirectory;

        public string FileName;
        public string DumpData = "";
        public string DumpDataRev = "";

        public TransReportFile(string workingDirectory, string retailer)
        {
            m_WorkingDirectory = workingDirectory;
            FileName = "Report" + retailer + ".txt";
        }

        bool Append(string text, string textRev, ref string err, bool bDuplicateRun)
        {
            DumpData += text + "\r\n";
            DumpDataRev += textRev + "\r\n";
            try
            {
                if (!bDuplicateRun)
                    File.AppendAllText(m_WorkingDirectory + FileName, text + "\r\n");
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public bool WriteReport(string text, out string err, bool bDuplicateRun)
        {
            err = "";
            return Append(text, new TransReport(text).data, ref err, bDuplicateRun);
        }

        /// <summary>
        /// The transactions report; a manufacturer id other than this software's heads it.
        /// </summary>
        public bool WriteNewReport(TransReport report, ref string err, bool bDuplicateRun, string manufID)
        {
            if (!string.IsNullOrEmpty(manufID) && !WriteReport("*** " + manufID + " ***", out err, bDuplicateRun))
                return false;
            return Append(report.data, report.originalData, ref err, bDuplicateRun);
        }

        public bool DeleteDump(out string err)
        {
            err = "";
            DumpData = DumpDataRev = "";
            try
            {
                File.Delete(m_WorkingDirectory + FileName);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }
    }
}
