/*
 * Reads the application's appSettings into public fields once, in the constructor, and replaces
 * missing, unparsable or out-of-range values with defaults so callers get a usable value. Each
 * setting has its own try/catch, so one bad entry does not stop the rest from loading. Directory
 * settings are made to end in a backslash. The log directory is built from the working directory
 * and created on disk, so WorkingDirectory must be read before LogDirectoryPath.
 */
using System;
using System.Configuration;

public class ConfigApp
{

    /// <summary>
    /// Field initializers run before this body, so any field a step does not assign keeps its
    /// initializer. The outer catch at the end swallows anything the inner catches miss.
    /// </summary>
    public ConfigApp()
    {
        try
        {
            try
            {
                // Convert.ToInt32 returns 0 for a missing key (null), so an absent setting falls
                // into the below-500 branch. For example, 200 becomes 30000, while 500 is kept.
                this.ReceiveTimeOut = Convert.ToInt32(ConfigurationManager.AppSettings["ReceiveTimeOut"]);
                if (this.ReceiveTimeOut < 500)
                {
                    this.ReceiveTimeOut = 30000;
                }
            }
            catch
            {
                this.ReceiveTimeOut = 30000;
            }
            try
            {
                this.ConnectTimeOut = Convert.ToInt32(ConfigurationManager.AppSettings["ConnectTimeOut"]);
                if (this.ConnectTimeOut < 500)
                {
                    this.ConnectTimeOut = 10000;
                }
            }
            catch
            {
                this.ConnectTimeOut = 10000;
            }
            try
            {
                // There is no range check here. A missing key converts to 0 and stays 0; only a
                // non-numeric value falls back to 1.
                this.ReceiveRetries = Convert.ToInt32(ConfigurationManager.AppSettings["ReceiveRetries"]);
            }
            catch
            {
                this.ReceiveRetries = 1;
            }
            try
            {
                // The AppSettings indexer returns null for a missing key without throwing, so
                // TracePath can end up null rather than empty.
                this.TracePath = ConfigurationManager.AppSettings["TracePath"];
            }
            catch
            {
                this.TracePath = "";
            }
            try
            {
                this.MaxSizeLogFile = Convert.ToInt64(ConfigurationManager.AppSettings["MaxSizeLogFile"]);
                if (this.MaxSizeLogFile < 1000)
                {
                    this.MaxSizeLogFile = 3000000;
                }
            }
            catch
            {
                this.MaxSizeLogFile = 3000000;
            }

            try
            {
                // A missing key gives null, which passes the != "" test and makes Substring throw;
                // the catch turns that into an empty string. Otherwise a value such as C:\App
                // becomes C:\App\.
                this.WorkingDirectory = ConfigurationManager.AppSettings["WorkingDirectory"];
                if( this.WorkingDirectory != "" && 
                    this.WorkingDirectory.Substring(this.WorkingDirectory.Length - 1, 1) != @"\")
                {
                    this.WorkingDirectory += @"\";
                }
            }
            catch
            {
                this.WorkingDirectory = "";
            }

            try
            {
                try
                {
                    this.LogDirectoryPath = ConfigurationManager.AppSettings["LogDirectoryPath"];
                }
                catch
                {
                    this.LogDirectoryPath = "";
                }


                // An empty setting defaults to LOGS under the working directory. For example,
                // WorkingDirectory C:\App\ gives C:\App\LOGS and then C:\App\LOGS\ below. With no
                // working directory it stays the relative LOGS.
                if (string.IsNullOrEmpty(this.LogDirectoryPath))
                {
                    this.LogDirectoryPath = "LOGS";
                    if (this.WorkingDirectory != "") this.LogDirectoryPath = this.WorkingDirectory + this.LogDirectoryPath;
                }

                // Any exception from creating the directory is caught below and leaves
                // LogDirectoryPath empty.
                PRUtility.Helper.CreateDir(this.LogDirectoryPath);

                if (this.LogDirectoryPath != "" &&
                    this.LogDirectoryPath.Substring(this.LogDirectoryPath.Length - 1, 1) != @"\")
                {
                    this.LogDirectoryPath += @"\";
                }
            }
            catch { this.LogDirectoryPath = ""; }

            try
            {
                this.MaxTranInBlock = Convert.ToInt32(ConfigurationManager.AppSettings["MaxTranInBlock"]);
                // Only zero is replaced; a negative value is kept as read.
                if (this.MaxTranInBlock == 0)
                {
                    this.MaxTranInBlock = 10;
                }
            }
            catch
            {
                this.MaxTranInBlock = 10;
            }

            try
            {
                this.ProtectionScope = Convert.ToInt32(ConfigurationManager.AppSettings["ProtectionScope"]);
                // A zero or missing value becomes 2, but an unparsable one becomes 1.
                if (this.ProtectionScope == 0)
                {
                    this.ProtectionScope = 2;
                }
            }
            catch
            {
                this.ProtectionScope = 1;
            }

            try
            {
                // This name is later passed to Encoding.GetEncoding when replies are decoded, so
                // it must be a name that call accepts. iso-8859-8 is used when the key is unset or
                // empty.
                if (ConfigurationManager.AppSettings["ReceiveEncoding"] != null && ConfigurationManager.AppSettings["ReceiveEncoding"] != "")
                {
                    this.ReceiveEncoding = ConfigurationManager.AppSettings["ReceiveEncoding"];
                }
                else
                {
                    this.ReceiveEncoding = "iso-8859-8";
                }
            }
            catch
            {
                this.ReceiveEncoding = "iso-8859-8";
            }
            
            try
            {
                this.DownloadDirectory = ConfigurationManager.AppSettings["DownloadDirectory"];
                if (this.DownloadDirectory != "" &&
                    this.DownloadDirectory.Substring(this.DownloadDirectory.Length - 1, 1) != @"\")
                {
                    this.DownloadDirectory += @"\";
                }
            }
            catch
            {
                this.DownloadDirectory = "";
            }

            try
            {
                string sPara = ConfigurationManager.AppSettings["DuplicateTransmit"];
                if (!string.IsNullOrEmpty(sPara))
                {
                    // The comparison ignores case, so TRUE, true or True give true and any other
                    // non-empty text gives false. An empty or missing key leaves the field at its
                    // default of false.
                    this.DuplicateTransmit = sPara.ToUpper() == "TRUE";
                }
            }
            catch
            {
                this.DuplicateTransmit = false;
            }

            try
            {
                this.NegPath = ConfigurationManager.AppSettings["NegPath"];
                if (this.NegPath != "" &&
                    this.NegPath.Substring(this.NegPath.Length - 1, 1) != @"\")
                {
                    this.NegPath += @"\";
                }
            }
            catch
            {
                this.NegPath = "";
            }

            try
            {
                // Zero or missing becomes 600, the same as the field's initializer.
                this.TransLockDeleteExpire = Convert.ToInt32(ConfigurationManager.AppSettings["TransLockDeleteExpire"]);
                if (this.TransLockDeleteExpire == 0)
                {
                    this.TransLockDeleteExpire = 600;
                }
            }
            catch
            {
                this.TransLockDeleteExpire = 600;
            }

            try
            {
                string sPara = ConfigurationManager.AppSettings["WriteTransLog"];
                // A missing or empty key keeps the default of true. Any value other than a
                // case-insensitive TRUE turns this off.
                if (!string.IsNullOrEmpty(sPara)) this.WriteTransLog = sPara.ToUpper() == "TRUE";
            }
            catch { this.WriteTransLog = true; }
        }
        catch { }
    }

    public int ReceiveTimeOut = 30000; // Timeout for reply (30 Sec.)
    public int ConnectTimeOut = 10000; // Timeout for Connect (10 Sec.)
    public string TracePath = "";

    /// <summary>
    /// The constructor always overwrites this with either a configured value of at least 1000 or
    /// 3000000, so callers never see 1.
    /// </summary>
    public long MaxSizeLogFile = 1;

    public int ReceiveRetries = 1;

    public string WorkingDirectory = "";

    public string LogDirectoryPath = "";
    public int MaxTranInBlock;
    public int ProtectionScope = 1;
    public bool DuplicateTransmit;

    public  string DownloadDirectory = "";
    public string ReceiveEncoding = "";

    public string NegPath = "";
    public int TransLockDeleteExpire = (10 * 60); //Default - 600 Sec.

    public bool WriteTransLog = true;
}
