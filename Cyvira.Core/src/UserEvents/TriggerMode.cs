/*
 * Lists trigger modes, Always and ConditionChangesOnly, with Always as zero.
 */
namespace Cyvira.Core.UserEvents
{
    public enum TriggerMode
    {
        Always = 0,
        ConditionChangesOnly = 1,
    }
}
