namespace TransStructures
{
    /// <summary>
    /// 1701, sent before the connection moves on to the next terminal: retailer.
    /// </summary>
    public class RavSapakRequestMsg : TransEMVMsg
    {
        public RavSapakRequestMsg(int messageID, long retailer)
            : base((int)MessageCodeType.RavSapak, (int)AppMsgID.RavSapak, messageID)
        {
            Data = retailer.ToString().PadLeft(7, '0');
        }
    }
}
