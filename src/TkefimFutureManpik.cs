using System;
using System.Globalization;
using Model;

namespace BLL
{
    /// <summary>
    /// Parses messages 1059-1066: one issuer's future validity date, yyyyMMdd.
    /// </summary>
    public class TkefimFutureManpik
    {
        /// <summary>
        /// bNullOnError: bad data gives null; otherwise it throws.
        /// </summary>
        public TkefimFutureManpikInfo GetObject(string data, bool bNullOnError)
        {
            TkefimFutureManpikInfo info = new TkefimFutureManpikInfo();
            if (DateTime.TryParseExact(data, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out info.TkefimFutureManpik))
                return info;
            if (bNullOnError)
                return null;
            throw new Exception("Bad validity date '" + data + "'");
        }

        public string GetDataFromObject(object obj)
        {
            return ((TkefimFutureManpikInfo)obj).TkefimFutureManpik.ToString("yyyyMMdd");
        }
    }
}
