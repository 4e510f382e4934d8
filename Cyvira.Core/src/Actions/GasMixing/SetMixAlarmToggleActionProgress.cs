/*
 * Progress report for an alarm toggle change.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixAlarmToggleActionProgress : MixModuleActionProgress
    {
        public bool Toggle { get; }

        /// <summary>
        /// True reads as Enabled and false as Disabled, e.g. "Setting Alarm Toggle to Disabled".
        /// </summary>
        public override string Message => $"Setting Alarm Toggle to " + (Toggle ? "Enabled" : "Disabled");

        public override object Structure => (base.Structure, Toggle);

        public SetMixAlarmToggleActionProgress(MixModule mixModule, bool toggle)
            : base(mixModule)
        {
            Toggle = toggle;
        }
    }
}
