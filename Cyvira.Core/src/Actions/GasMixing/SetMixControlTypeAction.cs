/*
 * Sets a mix module's control type to a given Statistic. The session resolves the module, reports
 * the change, then runs the control type command with that value.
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
    public class SetMixControlTypeAction : MixModuleAction
    {
        public Statistic ControlType { get; }

        /// <summary>
        /// The chosen Statistic is part of the structure, so actions that differ only in control
        /// type are distinct.
        /// </summary>
        public override object Structure => (base.Structure, ControlType);

        public SetMixControlTypeAction(MixModuleReference mixModule, Statistic controlType) : base(mixModule)
        {
            ControlType = controlType;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();

                progress.OnNext(new SetMixControlTypeActionProgress(mixModule, ControlType));

                await mixModule.MixControl.ControlType.Run(ControlType);
            });
    }
}
