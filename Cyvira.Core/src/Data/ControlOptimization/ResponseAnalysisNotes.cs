using System;

namespace Cyvira.Core.Data.ControlOptimization
{
    /// <summary>
    /// Flags: each note is its own bit and several can be combined, e.g. 2 | 16 = 18.
    /// </summary>
    [Flags]
    public enum ResponseAnalysisNotes
    {
        None = 0,
        InsufficientCollectionTime = 1 << 0, // simply not enough data to make an attempt at computing details
        ProcessVariableOscillated = 1 << 1,
        ProcessVariableChangedLessThanNoise = 1 << 2, // could be valve isn't flowing, meter error, pressure error, etc
        ClosedValveWasOpened = 1 << 3,
        ValveWasFullyOpened = 1 << 4
    }
}
