/*
 * Maps a host reason code to a Hebrew display text, keyed by the ReasonCodeTypes values.
 */
using System.Collections.Generic;

namespace TransStructures
{
    public static class TransError
    {
        static readonly Dictionary<int, string> ReasonText = new Dictionary<int, string>
        {
            { (int)ReasonCodeTypes.TERMINAL_DATA_RESET, "נתוני המסוף אותחלו במרכז" },
            { (int)ReasonCodeTypes.TRANS_DATA_ALREADY_SENT, "קובץ העסקאות כבר שודר" },
            { (int)ReasonCodeTypes.CARD_BLOCKED, "כרטיס חסום" },
            { (int)ReasonCodeTypes.FIELD_ERROR, "שדה שגוי בבקשה" },
        };

        /// <summary>
        /// The text of a host reason code, "" when the code has none.
        /// </summary>
        public static string GetReasonCodeText(int reason)
        {
            string s;
            // Unknown codes, including 0, give "" rather than null, so the result can be shown or
            // concatenated directly.
            return ReasonText.TryGetValue(reason, out s) ? s : "";
        }
    }
}
