/*
 * Applies a mix flow stop volume condition to a mix module and reports it in readable form. Run
 * requires the module reference, pushes the progress, then awaits MixControl.MixFlowStopVolume
 * with the stored condition. Its progress renders the condition as "None" or as an upper volume
 * threshold with its unit, just as the pressure counterpart does.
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
    /// Sets the mix flow stop volume of a <see cref="MixModule"/>.
    /// </summary>
    public class SetMixFlowStopVolumeAction : MixModuleAction
    {
        #region Properties
        public override object Structure => (base.Structure, MixFlowStopVolume);

        public MixFlowStopVolume MixFlowStopVolume { get; }
        #endregion

        #region Constructors
        public SetMixFlowStopVolumeAction(MixModuleReference mixModule, MixFlowStopVolume mixFlowStopVolume) : base(mixModule)
        {
            MixFlowStopVolume = mixFlowStopVolume;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // Reporting precedes the awaited command, so a failing command still leaves its
            // progress item behind.
            progress.OnNext(new SetMixFlowStopVolumeActionProgress(mixModule, MixFlowStopVolume));
            await mixModule.MixControl.MixFlowStopVolume.Run(MixFlowStopVolume);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetMixFlowStopVolumeAction"/>.
    /// </summary>
    public class SetMixFlowStopVolumeActionProgress : MixModuleActionProgress
    {
        #region Properties
        public override string Message => "Setting Mix Flow Stop Volume Condition to: " + MixFlowStopVolumeMessage(MixFlowStopVolume);

        public override object Structure => (base.Structure, MixFlowStopVolume);

        public MixFlowStopVolume MixFlowStopVolume { get; }
        #endregion

        #region Constructors
        public SetMixFlowStopVolumeActionProgress(MixModule mixModule, MixFlowStopVolume mixFlowStopVolume) : base(mixModule)
        {
            MixFlowStopVolume = mixFlowStopVolume;
        }
        #endregion

        /// <summary>
        /// MixFlowStopVolumeNone and MixFlowStopUpperVolume are the only handled subtypes; any
        /// other subtype makes reading Message throw.
        /// </summary>
        private static string MixFlowStopVolumeMessage(MixFlowStopVolume mixFlowStopVolume)
        {
            switch(mixFlowStopVolume)
            {
                case MixFlowStopVolumeNone n:
                    return "None";
                case MixFlowStopUpperVolume p:
                    // The threshold must hold a value; RequireValue is passed the text to use when
                    // it does not.
                    var upper = p.UpperVolume.Value.RequireValue("Mix Flow Stop Upper Volume was missing.");
                    // A missing unit yields " ", so the number is followed by one space; a unit
                    // named L yields " L".
                    var unit = p.UpperVolume.Info.Unit.Match(() => " ", x => " " + x.Name);
                    return "Stop flow when volume is greater than " + upper.ToStringFull(0) + unit;
                default:
                    throw new Exception($"Unexpected {nameof(MixFlowStopVolume)} type ({mixFlowStopVolume.GetType().Name})");
            }
        }
    }
}
