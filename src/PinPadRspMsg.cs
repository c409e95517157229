/*
 * Splits a PIN pad file reply at its first '|' into a hash and the data after it.
 */
namespace TransStructures
{
    /// <summary>
    /// A PIN pad file (1601-1603): hash|parameter data.
    /// </summary>
    public class PinPadRspMsg
    {
        public string DataHash;
        public string ParamData;

        public static PinPadRspMsg CreateIfMatch(string data)
        {
            int i = data == null ? -1 : data.IndexOf('|');
            // Rejects null, a missing '|' and an empty hash; "ab|X|Y" gives DataHash "ab" and
            // ParamData "X|Y".
            if (i <= 0)
                return null;
            PinPadRspMsg r = new PinPadRspMsg();
            r.DataHash = data.Substring(0, i);
            r.ParamData = data.Substring(i + 1);
            return r;
        }
    }
}
