/*
 * Turns a mix module's stop-mixing-on-flow-stop setting on or off and reports the choice. Run
 * requires the module reference, pushes the progress, then awaits MixControl.StopMixingOnFlowStop
 * with the stored flag. It matches the reset-totalizer setting action except for the command it
 * drives.
 */
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the stop mixing on flow stop of a <see cref="MixModule"/>.
    /// </summary>
    public class SetStopMixingOnFlowStopAction : MixModuleAction
    {
        #region Properties
        public override object Structure => (base.Structure, StopMixingOnFlowStop);

        public bool StopMixingOnFlowStop { get; }
        #endregion

        #region Constructors
        public SetStopMixingOnFlowStopAction(MixModuleReference mixModule, bool stopMixingOnFlowStop) : base(mixModule)
        {
            StopMixingOnFlowStop = stopMixingOnFlowStop;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // The progress is emitted before the awaited command, so it is seen even if that
            // command throws.
            progress.OnNext(new SetStopMixingOnFlowStopActionProgress(mixModule, StopMixingOnFlowStop));
            await mixModule.MixControl.StopMixingOnFlowStop.Run(StopMixingOnFlowStop);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetStopMixingOnFlowStopAction"/>.
    /// </summary>
    public class SetStopMixingOnFlowStopActionProgress : MixModuleActionProgress
    {
        #region Properties
        /// <summary>
        /// true makes the message end in "to Enabled" and false in "to Disabled".
        /// </summary>
        public override string Message => "Setting Stop Mixing when Flow Stops to " + (StopMixingOnFlowStop ? "Enabled" : "Disabled");

        /// <summary>
        /// The progress's Structure likewise combines the module structure with the flag.
        /// </summary>
        public override object Structure => (base.Structure, StopMixingOnFlowStop);

        public bool StopMixingOnFlowStop { get; }
        #endregion

        #region Constructors
        public SetStopMixingOnFlowStopActionProgress(MixModule mixModule, bool stopMixingOnFlowStop): base(mixModule)
        {
            this.StopMixingOnFlowStop = stopMixingOnFlowStop;
        }
        #endregion
    }
}
