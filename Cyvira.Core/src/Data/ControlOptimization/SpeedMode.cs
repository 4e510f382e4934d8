/*
 * Lists speed modes, from maximum versatility to maximum response speed, plus a
 * target-time-constant mode at zero.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    public enum SpeedMode
    {
        TargetTimeConstant = 0,
        MaximumVersatility = 1,
        Versatility = 2,
        ResponseSpeed = 3,
        MaximumResponseSpeed = 4
    }
}
