/*
 * Enables or disables a mix module's alarm. The session resolves the module, reports the requested
 * state, then sends the flag to the alarm's toggle.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixAlarmToggleAction : MixModuleAction
    {
        public bool Toggle { get; }

        /// <summary>
        /// The flag joins the module in the structure, so enable and disable actions on the same
        /// module differ.
        /// </summary>
        public override object Structure => (base.Structure, Toggle);

        public SetMixAlarmToggleAction(MixModuleReference mixModule, bool toggle) : base(mixModule)
        {
            Toggle = toggle;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();

                progress.OnNext(new SetMixAlarmToggleActionProgress(mixModule, Toggle));

                await mixModule.MixAlarm.Toggle.Run(Toggle);
            });
    }
}
