/*
 * Lists requested mix states: starting or stopping mixing, clearing or quieting alarms, or service
 * mode.
 */
namespace Cyvira.Core.Data.GasMixing
{
    public enum DesiredMixState
    {
        ClearAlarmsStartMixing = 0,
        StopMixing = 1,
        ClearAlarms = 2,
        QuietAlarms = 3,
        EnterServiceMode = 4
    }
}
