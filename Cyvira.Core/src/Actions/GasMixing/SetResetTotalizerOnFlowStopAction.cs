/*
 * Turns a mix module's reset-totalizer-on-flow-stop setting on or off and reports the choice. Run
 * requires the module reference, pushes the progress, then awaits
 * MixControl.ResetTotalizerOnFlowStop with the stored flag.
 */
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the reset totalizer on flow stop of a <see cref="MixModule"/>.
    /// </summary>
    public class SetResetTotalizerOnFlowStopAction : MixModuleAction
    {
        #region Properties
        /// <summary>
        /// The flag is part of Structure, so actions that enable and disable the setting on the
        /// same module give different tuples.
        /// </summary>
        public override object Structure => (base.Structure, ResetTotalizerOnFlowStop);

        public bool ResetTotalizerOnFlowStop { get; }
        #endregion

        #region Constructors
        public SetResetTotalizerOnFlowStopAction(MixModuleReference mixModule, bool resetTotalizerOnFlowStop) : base(mixModule)
        {
            ResetTotalizerOnFlowStop = resetTotalizerOnFlowStop;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // Progress precedes the awaited command, so the report stands even if the command
            // fails.
            progress.OnNext(new SetResetTotalizerOnFlowStopActionProgress(mixModule, ResetTotalizerOnFlowStop));
            await mixModule.MixControl.ResetTotalizerOnFlowStop.Run(ResetTotalizerOnFlowStop);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetResetTotalizerOnFlowStopAction"/>.
    /// </summary>
    public class SetResetTotalizerOnFlowStopActionProgress : MixModuleActionProgress
    {
        #region Properties
        /// <summary>
        /// true renders as "Enabled" and false as "Disabled", so false gives "Setting Reset
        /// Totalizer when Flow Stops to Disabled".
        /// </summary>
        public override string Message => "Setting Reset Totalizer when Flow Stops to " + (ResetTotalizerOnFlowStop ? "Enabled" : "Disabled");

        public override object Structure => (base.Structure, ResetTotalizerOnFlowStop);

        public bool ResetTotalizerOnFlowStop { get; }
        #endregion

        #region Constructors
        public SetResetTotalizerOnFlowStopActionProgress(MixModule mixModule, bool resetTotalizerOnFlowStop): base(mixModule)
        {
            ResetTotalizerOnFlowStop = resetTotalizerOnFlowStop;
        }
        #endregion
    }
}
