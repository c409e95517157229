using System;
using System.Globalization;

namespace TransStructures
{
    /// <summary>
    /// The program's command line: "session=N" asks the batch for the report of a past session
    /// (0: every session of the date) instead of sending, "date=yyyyMMdd" names its date (today
    /// by default).
    /// </summary>
    public class ApplicationArgs
    {
        long m_SessionNumber = -1;
        DateTime m_Date = DateTime.Now.Date;

        public ApplicationArgs()
        {
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string[] kv = arg.Split(new char[] { '=' }, 2);
                long n;
                DateTime d;
                if (kv.Length != 2)
                    continue;
                if (kv[0].Equals("session", StringComparison.OrdinalIgnoreCase) && long.TryParse(kv[1], out n) && n >= 0)
                    m_SessionNumber = n;
                else if (kv[0].Equals("date", StringComparison.OrdinalIgnoreCase)
                         && DateTime.TryParseExact(kv[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    m_Date = d;
            }
        }

        public bool IsSessionNumberReq(ref long sessionNumber, ref DateTime date)
        {
            if (m_SessionNumber < 0)
                return false;
            sessionNumber = m_SessionNumber;
            date = m_Date;
            return true;
        }
    }
}
