/*
 * Names the log actions: start, stop, or write one entry.
 */
namespace Cyvira.Core.Actions
{
    public enum LogActionType
    {
        Start = 0,

        Stop = 1,

        WriteSingleEntry = 2,
    }
}
