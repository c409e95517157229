namespace TransStructures
{
    /// <summary>
    /// Acknowledges a reply that is not final, echoing its code, id and sequence; the host then
    /// sends the next message of the exchange.
    /// </summary>
    public class AckMsg : TransEMVMsg
    {
        public AckMsg(int messageCode, int appMsgId, int messageID, int msgSeq)
            : base(messageCode, appMsgId, messageID)
        {
            HeaderBody.MsgSeq = msgSeq;
        }

        public override string ToLogString()
        {
            return "Ack " + (AppMsgID)HeaderBody.AppMsgId + ", Seq " + HeaderBody.MsgSeq;
        }
    }
}
