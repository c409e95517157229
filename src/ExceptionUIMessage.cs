using System;

namespace TransStructures
{
    /// <summary>
    /// An error with the Hebrew text shown to the user beside the message that is logged.
    /// </summary>
    public class ExceptionUIMessage : Exception
    {
        public string UIMessage;

        public ExceptionUIMessage(string message, string uiMessage)
            : base(message)
        {
            UIMessage = uiMessage;
        }
    }
}
