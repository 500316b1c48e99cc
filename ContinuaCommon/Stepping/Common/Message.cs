namespace Continua.Stepping.Common
{
    public enum MessageStatusType
    {
        Information,
        Failed
    }

    /// <summary>
    /// A build log message. A forced message is logged even where the handler's messages are not.
    /// </summary>
    public class Message
    {
        public Message(MessageStatusType status, string text, bool forceLogMessage = false)
        {
            Status = status;
            Text = text;
            ForceLogMessage = forceLogMessage;
        }

        public MessageStatusType Status { get; }
        public string Text { get; }
        public bool ForceLogMessage { get; }
    }
}
