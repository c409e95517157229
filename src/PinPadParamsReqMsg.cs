/*
 * Builds the 1600 request that sends the hashes of the PIN pad files the terminal holds. ToString
 * rebuilds Data from the current fields, so the hashes can be set after construction.
 */
using ModelInsideData;

namespace TransStructures
{
    /// <summary>
    /// 1600, the PIN pad files request: retailer|PinPadParamsHash|CAKeysHash|BinHash.
    /// </summary>
    public class PinPadParamsReqMsg : TransEMVMsg
    {
        /// <summary>
        /// A hash left as "" still keeps its slot, so all three empty gives the retailer number
        /// followed by "|||".
        /// </summary>
        public string PinPadParamsHash = "";
        public string CAKeysHash = "";
        public string BinHash = "";
        StartInfo start;

        public PinPadParamsReqMsg(int messageID, StartInfo startInfo)
            : base((int)MessageCodeType.GetPinPad, (int)AppMsgID.PinPadParamsReq, messageID)
        {
            start = startInfo;
        }

        public override string ToString()
        {
            Data = start.RetailerNumber_s + "|" + PinPadParamsHash + "|" + CAKeysHash + "|" + BinHash;
            return base.ToString();
        }
    }
}
