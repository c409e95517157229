using System;

namespace TransStructures
{
    /// <summary>
    /// What the client does with one message the host sends: the file it is kept in, the JENR
    /// field it updates (UpdateData) from a field of its parsed object (FieldInDataType), and the
    /// BLL parser class of its data (DataType).
    /// </summary>
    public class MsgDetails
    {
        public AppMsgID AppCode;
        public MessageCodeType MsgCode;
        public string FileName = "";
        public string UpdateData = "";
        public string FieldInDataType = "";
        public Type DataType;

        public MsgDetails(AppMsgID appCode, MessageCodeType msgCode, string fileName = "",
                          Type dataType = null, string updateData = "", string fieldInDataType = "")
        {
            AppCode = appCode;
            MsgCode = msgCode;
            FileName = fileName;
            DataType = dataType;
            UpdateData = updateData;
            FieldInDataType = fieldInDataType;
        }
    }
}
