/*
 * Lists optimization algorithms: automatic, or forcing PDF or PD2I, with Automatic as zero.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum Algorithm
    {
        Automatic = 0,
        ForcePDF = 1,
        ForcePD2I = 2
    }
}
