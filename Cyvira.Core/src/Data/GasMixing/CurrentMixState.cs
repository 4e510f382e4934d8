/*
 * Lists current mix states: emergency motion off, stopped states, mixing in progress, and quieted
 * or loud alarms.
 */
namespace Cyvira.Core.Data.GasMixing
{
    public enum CurrentMixState
    {
        EmergencyMotionOffActive = 0,
        MixingStoppedInvalidConfig = 1,
        MixingInProgress = 2,
        MixingStoppedCanBeStarted = 3,
        AlarmsActiveAreQuieted = 4,
        AlarmsActiveAreLoud = 5
    }
}
