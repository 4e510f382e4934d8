/*
 * Applies a mix flow stop pressure condition to a mix module and reports it in readable form.
 * Unlike the device actions, Run resolves the module reference synchronously with Require. It then
 * pushes the progress and awaits the module's MixControl.MixFlowStopPressure command with the
 * stored condition. The progress renders the condition as "None" or as an upper pressure threshold
 * with its unit.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the mix flow stop pressure of a <see cref="MixModule"/>.
    /// </summary>
    public class SetMixFlowStopPressureAction : MixModuleAction
    {
        #region Properties
        public override object Structure => (base.Structure, MixFlowStopPressure);

        public MixFlowStopPressure MixFlowStopPressure { get; }
        #endregion

        #region Constructors
        public SetMixFlowStopPressureAction(MixModuleReference mixModule, MixFlowStopPressure mixFlowStopPressure) : base(mixModule)
        {
            MixFlowStopPressure = mixFlowStopPressure;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // The progress goes out before the command is awaited, so it is reported even if the
            // command fails.
            progress.OnNext(new SetMixFlowStopPressureActionProgress(mixModule, MixFlowStopPressure));
            await mixModule.MixControl.MixFlowStopPressure.Run(MixFlowStopPressure);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetMixFlowStopPressureAction"/>.
    /// </summary>
    public class SetMixFlowStopPressureActionProgress : MixModuleActionProgress
    {
        #region Properties
        public override string Message => "Setting Mix Flow Stop Pressure Condition to: " + MixFlowStopPressureMessage(MixFlowStopPressure);

        public override object Structure => (base.Structure, MixFlowStopPressure);

        public MixFlowStopPressure MixFlowStopPressure { get; }
        #endregion

        #region Constructors
        public SetMixFlowStopPressureActionProgress(MixModule mixModule, MixFlowStopPressure mixFlowStopPressure) : base(mixModule)
        {
            MixFlowStopPressure = mixFlowStopPressure;
        }
        #endregion

        /// <summary>
        /// Only two condition subtypes are handled; any other subtype throws when Message is read,
        /// not when the progress is created.
        /// </summary>
        private static string MixFlowStopPressureMessage(MixFlowStopPressure mixFlowStopPressure)
        {
            switch(mixFlowStopPressure)
            {
                case MixFlowStopPressureNone n:
                    return "None";
                case MixFlowStopUpperPressure p:
                    var upper = p.UpperPressure.Value.RequireValue("Mix Flow Stop Upper Pressure was missing.");
                    // The zero-argument branch covers a missing unit and leaves a single trailing
                    // space; with a unit named kPa the text ends in " kPa".
                    var unit = p.UpperPressure.Info.Unit.Match(() => " ", x => " " + x.Name);
                    return "Stop flow when pressure is greater than " + upper.ToStringFull(0) + unit;
                default:
                    throw new Exception($"Unexpected {nameof(MixFlowStopPressure)} type ({mixFlowStopPressure.GetType().Name})");
            }
        }
    }
}
