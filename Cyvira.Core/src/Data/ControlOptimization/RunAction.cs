/*
 * Lists run actions: an abort request, three ways to begin, and pause and resume requests.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum RunAction
    {
        RequestAbort = 0,
        BeginAsync = 1,
        BeginSync = 2,
        BeginAndPauseOnEach = 3,
        RequestPause = 4,
        RequestResume = 5
    }
}
