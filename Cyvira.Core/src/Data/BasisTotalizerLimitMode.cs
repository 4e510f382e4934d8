/*
 * Lists totalizer limit modes: keep at maximum or reset to zero, each with or without OVR.
 */
namespace Cyvira.Core.Data
{
    public enum BasisTotalizerLimitMode
    {
        KeepAtMaxNoOVR = 0,
        ResetToZeroNoOVR = 1,
        KeepAtMaxWithOVR = 2,
        ResetToZeroWithOVR = 3,
    }
}
