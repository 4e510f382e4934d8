namespace Cyvira.Core.Data.GasMixing
{
    /// <summary>
    /// Numbers are flag positions, not combinable bit masks.
    /// </summary>
    public enum MixFlag
    {
        TOV = 0,
        MOV = 1, // mixing in progress
        POV = 2,
        OVR = 3,
        HWE = 4,
        COM = 5,
        LFP = 6,
        MOT = 7,
        AOT = 8,
        EMO = 9, // 0 == emergency motion off active
        ATL = 10,
        ZRO = 11,
        UFV = 12
    }
}
