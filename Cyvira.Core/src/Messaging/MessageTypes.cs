/*
 * Declares a message-display delegate that takes a type, text, caption and override flag and
 * returns a result, and lists message types and urgency levels.
 */
namespace Cyvira.Core.Messaging
{
    public delegate MessageResult MessageManagerShow(
        MessageType messageType,
        string message,
        string caption,
        bool sessionOverride
    );

    public enum MessageType
    {
        OK = 0,
        YesNo = 1,
    }

    public enum Urgency
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }
}
