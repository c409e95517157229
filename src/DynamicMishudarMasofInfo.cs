using System;
using System.Globalization;

namespace Model
{
    /// <summary>
    /// Message 1002: the host's time, its blacklist generation and whether files wait to be
    /// downloaded ("1").
    /// </summary>
    public class DynamicMishudarMasofInfo
    {
        public string HostTime;
        public int BlackListGen;
        public string download;

        public DateTime GetDT()
        {
            return DateTime.ParseExact(HostTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
