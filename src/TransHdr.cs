/*
 * Formats and parses the fixed 28-digit header in front of each message. Check IsMatch before
 * using the parsing constructor, which assumes 28 digits.
 */
using System;
using System.Text.RegularExpressions;

namespace TransStructures
{
    /// <summary>
    /// The 28-digit message header: MessageCode 4, MessageID 6, ReplyID 6, Error 6, BodyLength 6.
    /// </summary>
    public class TransHdr
    {
        public int MessageCode;
        public int MessageID;
        public int ReplyID;
        public string Error = "000000";
        public int BodyLength;

        public TransHdr(int messageCode, int messageID)
        {
            MessageCode = messageCode;
            MessageID = messageID;
        }

        /// <summary>
        /// Example: "1400000123000000000000000045" gives MessageCode 1400, MessageID 123, ReplyID
        /// 0, Error "000000" and BodyLength 45.
        /// </summary>
        public TransHdr(string s)
        {
            MessageCode = int.Parse(s.Substring(0, 4));
            MessageID = int.Parse(s.Substring(4, 6));
            ReplyID = int.Parse(s.Substring(10, 6));
            Error = s.Substring(16, 6);
            BodyLength = int.Parse(s.Substring(22, 6));
        }

        public static int GetLength()
        {
            return 28;
        }

        public static bool IsMatch(string s)
        {
            return s != null && Regex.IsMatch(s, "^[0-9]{28}$");
        }

        public override string ToString()
        {
            // The widths are minimums: padding never truncates, so a value wider than its field
            // makes the header longer than 28.
            return MessageCode.ToString("D4") + MessageID.ToString("D6") + ReplyID.ToString("D6")
                + Error.PadLeft(6, '0') + BodyLength.ToString("D6");
        }
    }
}
