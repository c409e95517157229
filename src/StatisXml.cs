using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TransStructures;

namespace TransDAL
{
    /// <summary>
    /// The statistics of the batches sent (STATIS_FILE, a list of StatisInfo kept for the
    /// backup days) and of the last one (TOTAL_FILE).
    /// </summary>
    public class StatisXml
    {
        public const string STATIS_FILE = "Statis.xml";
        public const string TOTAL_FILE = "Total.xml";

        string m_WorkingDirectory;
        string m_StatisFile;

        /// <summary>
        /// statisFile: the list's file name, STATIS_FILE when empty.
        /// </summary>
        public StatisXml(string workingDirectory, string statisFile)
        {
            m_WorkingDirectory = workingDirectory;
            m_StatisFile = string.IsNullOrEmpty(statisFile) ? STATIS_FILE : statisFile;
        }

        public string GetStatisObjXML(StatisInfo info)
        {
            using (StringWriter w = new StringWriter())
            {
                new XmlSerializer(typeof(StatisInfo)).Serialize(w, info);
                return w.ToString();
            }
        }

        /// <summary>
        /// Adds info to the list and drops the batches older than backupDays, handing back
        /// their backup files in delList; totalXml gets info's XML. With bDuplicateRun no file
        /// is written.
        /// </summary>
        public bool WriteToStatisInfo(StatisInfo info, int backupDays, bool bDuplicateRun,
                                      ref List<string> delList, ref string totalXml)
        {
            try
            {
                string path = m_WorkingDirectory + m_StatisFile;
                XmlSerializer ser = new XmlSerializer(typeof(List<StatisInfo>));
                List<StatisInfo> list = new List<StatisInfo>();
                if (File.Exists(path))
                    using (StreamReader r = new StreamReader(path))
                        list = (List<StatisInfo>)ser.Deserialize(r);

                List<StatisInfo> old = list.Where(s => s.Date < DateTime.Now.AddDays(-backupDays)).ToList();
                delList = old.Select(s => s.BackupFileName).Where(f => !string.IsNullOrEmpty(f)).ToList();
                list = list.Except(old).ToList();
                list.Add(info);
                totalXml = GetStatisObjXML(info);

                if (!bDuplicateRun)
                {
                    using (StreamWriter w = new StreamWriter(path, false))
                        ser.Serialize(w, list);
                    File.WriteAllText(m_WorkingDirectory + TOTAL_FILE, totalXml);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
