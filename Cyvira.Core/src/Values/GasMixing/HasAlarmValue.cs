using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's alarm state.
    /// </summary>
    public class HasAlarmValue : MixStatusValue<bool>
    {
        public HasAlarmValue(MixModuleReference mixModule) : base(mixModule) { }

        public override bool Select(MixStatus status)
        {
            // This is true when the status reports an active alarm.
            return status.HasAlarm;
        }
    }
}
