namespace TransStructures
{
    /// <summary>
    /// The authorization request (2001): the caller's transaction record, as given, in BufData.
    /// An approval carries a NegSmallLen-digit approval number.
    /// </summary>
    public class AuthMsg : TransEMVMsg
    {
        public const int NegSmallLen = 7;

        public AuthMsg(int messageCode, int appMsgId, byte[] inData)
            : base(messageCode, appMsgId)
        {
            BufData = inData;
        }
    }
}
