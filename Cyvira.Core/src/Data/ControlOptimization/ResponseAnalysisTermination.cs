/*
 * Lists how a response analysis ended: normally, or aborted by the user or by oscillation.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum ResponseAnalysisTermination
    {
        Normal = 0,
        AbortedByUser = 1,
        AbortedByOscillation = 2
    }
}
