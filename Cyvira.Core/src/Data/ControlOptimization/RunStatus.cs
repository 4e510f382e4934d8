/*
 * Lists run states, with Inactive as zero and therefore the default value.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum RunStatus
    {
        Inactive = 0,
        Active = 1,
        Paused = 2,
        AbortRequested = 3
    }
}
