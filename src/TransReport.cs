using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TransModel
{
    /// <summary>
    /// A transactions report: originalData as the host sent it, Hebrew lines in visual order,
    /// and data in logical order. Turning each line round, then each run of non-Hebrew
    /// characters back, goes either way.
    /// </summary>
    public class TransReport
    {
        public string originalData;
        public string data;

        public TransReport(string reportText)
        {
            originalData = reportText;
            data = string.Join("\n", reportText.Replace("\r\n", "\n").Split('\n').Select(ReverseLine));
        }

        static string ReverseLine(string line)
        {
            char[] c = line.ToCharArray();
            Array.Reverse(c);
            return Regex.Replace(new string(c), "[^\u0590-\u05FF]+", m => new string(m.Value.Reverse().ToArray()));
        }
    }
}
