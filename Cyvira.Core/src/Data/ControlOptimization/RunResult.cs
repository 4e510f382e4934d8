/*
 * Lists optimization run results; InProgress is -1, so zero stays Successful and positive values
 * name the other outcomes.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum RunResult
    {
        InProgress = -1,
        Successful = 0,
        Aborted = 1,
        UnexpectedState = 2,
        MaxFlowSetpointInsufficient = 3,
        RequestedValveHasNoClosedLoopControl = 4,
        NoClosedLoopControl = 5,
        InsufficientFlow = 6,
        Failed = 7
    }
}
