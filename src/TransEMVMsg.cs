using System;
using System.Text;

namespace TransStructures
{
    /// <summary>
    /// One message: the header, the body's opening fields and the data. A request keeps text in
    /// Data and binary data in BufData; a received message has both, the data as text and its
    /// bytes, and MsgDtl tells how the client handles it (null when unknown).
    /// </summary>
    public class TransEMVMsg : ICloneable
    {
        public TransHdr Header;
        public TransHdrBody HeaderBody;
        public MsgDetails MsgDtl;
        public string Data = "";
        public byte[] BufData;

        public TransEMVMsg(int messageCode, int appMsgId, int messageID = 0)
        {
            Header = new TransHdr(messageCode, messageID);
            HeaderBody = new TransHdrBody(appMsgId);
        }

        /// <summary>
        /// A received message: sData is the body as text, recBuf the whole message with the body
        /// starting at offset.
        /// </summary>
        public TransEMVMsg(TransHdr hdr, string sData, byte[] recBuf, int offset)
        {
            Header = hdr;
            HeaderBody = new TransHdrBody(sData);
            Data = sData.Substring(TransHdrBody.Length);
            BufData = new byte[hdr.BodyLength - TransHdrBody.Length];
            Array.Copy(recBuf, offset + TransHdrBody.Length, BufData, 0, BufData.Length);
            MsgDtl = TransHdrBody.MsgDetailsFindByMsgID((AppMsgID)HeaderBody.AppMsgId);
        }

        /// <summary>
        /// Header, body fields and Data as sent; BufData follows them on the wire and is counted
        /// in BodyLength.
        /// </summary>
        public override string ToString()
        {
            Header.BodyLength = TransHdrBody.Length + Encoding.UTF8.GetByteCount(Data ?? "")
                + (BufData != null ? BufData.Length : 0);
            return Header.ToString() + HeaderBody.ToString() + Data;
        }

        /// <summary>
        /// The line that names the request in the log and in the caller's InfoText.
        /// </summary>
        public virtual string ToLogString()
        {
            if (HeaderBody.AppMsgId == 0)
                return "";
            return "Request " + (AppMsgID)HeaderBody.AppMsgId + ", Message ID " + Header.MessageID;
        }

        /// <summary>
        /// The received body for the log: its fields, then the data when it is plain text, else
        /// only its length.
        /// </summary>
        public string ReceiveMessageToLogString(string sData)
        {
            string data = sData.Substring(TransHdrBody.Length);
            bool bText = data.Length <= 256 && !HeaderBody.Compressed;
            foreach (char c in data)
                bText &= c >= ' ';
            return HeaderBody.ToString() + " " + (MsgDtl != null ? MsgDtl.AppCode.ToString() : "Unknown") + " "
                + (bText ? data : "<" + data.Length + " bytes>");
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
