namespace Continua.TFS.Common
{
    public enum MessageType
    {
        Info,
        Warning
    }
}
