/*
 * Applies a setpoint to a mix module's control. It first reads the setpoint's current unit so the
 * progress message can show that unit.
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
    public class MixSetpointAction : MixModuleAction
    {
        public double Setpoint { get; }

        /// <summary>
        /// The setpoint joins the module in the structure, so actions that differ only in setpoint
        /// are distinct.
        /// </summary>
        public override object Structure => (base.Structure, Setpoint);

        public MixSetpointAction(MixModuleReference mixModule, double setpoint)
            : base(mixModule)
        {
            Setpoint = setpoint;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();
                // The unit comes from the setpoint's current info and is used only for the
                // message. The value sent is Setpoint unchanged.
                var unit = (await mixModule.MixControl.Setpoint.ResultOrRun()).Info.Unit;

                progress.OnNext(new MixSetpointActionProgress(mixModule, Setpoint, unit));

                await mixModule.MixControl.Setpoint.Run(Setpoint);
            });
    }
}
