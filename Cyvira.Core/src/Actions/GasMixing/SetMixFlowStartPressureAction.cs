/*
 * Sets the condition under which a mix module starts flow. A MixFlowStartPressure value is passed
 * through to the module's control after it has been reported as progress.
 */
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixFlowStartPressureAction : MixModuleAction
    {
        public MixFlowStartPressure MixFlowStartPressure { get; }

        /// <summary>
        /// The condition object is part of the structure alongside the module.
        /// </summary>
        public override object Structure => (base.Structure, MixFlowStartPressure);

        public SetMixFlowStartPressureAction(MixModuleReference mixModule, MixFlowStartPressure mixFlowStartPressure) : base(mixModule)
        {
            MixFlowStartPressure = mixFlowStartPressure;
        }

        /// <summary>
        /// The token is discarded, so the single device command is not tied to cancellation here.
        /// </summary>
        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();

                progress.OnNext(new SetMixFlowStartPressureActionProgress(mixModule, MixFlowStartPressure));

                await mixModule.MixControl.MixFlowStartPressure.Run(MixFlowStartPressure);
            });
    }
}
