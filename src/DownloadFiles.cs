using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using TransModel;

namespace TransDAL
{
    /// <summary>
    /// download.xml in the working folder, one File element for each file received, and the
    /// folder the files are received into.
    /// </summary>
    public class DownloadFiles
    {
        public string filePath;
        string m_ReceiveDirectory;
        XmlDocument m_Doc;

        /// <summary>
        /// downloadDirectory: where the files go, the working folder when empty.
        /// </summary>
        public DownloadFiles(string workingDirectory, string downloadDirectory)
        {
            filePath = workingDirectory + "download.xml";
            m_ReceiveDirectory = string.IsNullOrEmpty(downloadDirectory) ? workingDirectory
                : downloadDirectory.TrimEnd('\\', '/') + "\\";
        }

        /// <summary>
        /// The file's document, a new one when there is no file; null when it can't be read.
        /// </summary>
        public XmlDocument GetDownloadDoc()
        {
            try
            {
                m_Doc = new XmlDocument();
                if (File.Exists(filePath))
                    m_Doc.Load(filePath);
                else
                    m_Doc.AppendChild(m_Doc.CreateElement("Download"));
            }
            catch
            {
                m_Doc = null;
            }
            return m_Doc;
        }

        /// <summary>
        /// 0 when the file is gone; the document starts anew.
        /// </summary>
        public int DeleteFile()
        {
            try
            {
                File.Delete(filePath);
                GetDownloadDoc();
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        XmlElement FindFile(string fileName, string manufId, string model)
        {
            return m_Doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e =>
                e.GetAttribute("Name") == fileName && e.GetAttribute("ManufId") == manufId && e.GetAttribute("Model") == model);
        }

        /// <summary>
        /// What the file holds of that file, null when nothing; msg is set on an error.
        /// </summary>
        public DownloadInfo GetDownloadInfoByFile(string fileName, string manufId, string model, ref string msg)
        {
            try
            {
                XmlElement e = FindFile(fileName, manufId, model);
                if (e == null)
                    return null;
                DownloadInfo info = new DownloadInfo();
                info.FileVersion = e.GetAttribute("Version");
                info.FileLen = long.Parse(e.GetAttribute("Length"));
                info.FVV = e.GetAttribute("FVV");
                info.FvvType = e.GetAttribute("FvvType");
                return info;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return null;
            }
        }

        public bool WriteToDownloadFileInfo(string fileName, string version, long length, string manufId, string model,
                                            string fvv, string fvvType, ref string msg)
        {
            try
            {
                XmlElement e = FindFile(fileName, manufId, model);
                if (e == null)
                {
                    e = (XmlElement)m_Doc.DocumentElement.AppendChild(m_Doc.CreateElement("File"));
                    e.SetAttribute("Name", fileName);
                    e.SetAttribute("ManufId", manufId);
                    e.SetAttribute("Model", model);
                }
                e.SetAttribute("Version", version);
                e.SetAttribute("Length", length.ToString());
                e.SetAttribute("FVV", fvv);
                e.SetAttribute("FvvType", fvvType);
                m_Doc.Save(filePath);
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        public string GetReceiveFileName(string fileName)
        {
            return m_ReceiveDirectory + fileName;
        }

        public string GetTempReceiveFileName(string fileName)
        {
            return m_ReceiveDirectory + fileName + ".tmp";
        }

        /// <summary>
        /// Checks the file against its verification value; type "1" is the hex MD5 of the file.
        /// </summary>
        public static bool CompareFVV(string fvv, string fvvType, string path, ref string msg)
        {
            if (fvvType != "1")
            {
                msg = "Unknown FVV type '" + fvvType + "'";
                return false;
            }
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                string hash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
                if (string.Equals(hash, fvv, StringComparison.OrdinalIgnoreCase))
                    return true;
                msg = "FVV " + hash + " differs from " + fvv;
                return false;
            }
        }
    }
}
