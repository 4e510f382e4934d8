/*
 * Changes a mix module's run state through a small template. SetMixStateAction holds the desired
 * state and runs the shared sequence, while each subclass fixes the state it sends and the
 * progress item it reports. Run requires the module reference, pushes the subclass's progress,
 * then awaits Mix.State with the state. Starting sends ClearAlarmsStartMixing and stopping sends
 * StopMixing, each with its own short message.
 */
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Data.GasMixing;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the state of a <see cref="MixModule"/>.
    /// </summary>
    public abstract class SetMixStateAction : MixModuleAction
    {
        #region Properties
        /// <summary>
        /// The desired state is part of Structure, so start and stop actions on the same module
        /// produce different tuples.
        /// </summary>
        public override object Structure => (base.Structure, MixState);

        public DesiredMixState MixState { get; }
        #endregion

        #region Constructors
        public SetMixStateAction(MixModuleReference mixModule, DesiredMixState mixState) : base(mixModule)
        {
            MixState = mixState;
        }
        #endregion

        /// <summary>
        /// Called once per run, before the state command is awaited, with the module already
        /// required; subclasses return the progress item that describes the change.
        /// </summary>
        protected abstract MixModuleActionProgress GetProgress(MixModule mixModule);

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            progress.OnNext(GetProgress(mixModule));
            await mixModule.Mix.State.Run(MixState);
        });
    }

    /// <summary>
    /// Sets the state of a <see cref="MixModule"/> to start mixing.
    /// </summary>
    public class StartMixingAction : SetMixStateAction
    {
        #region Constructors
        /// <summary>
        /// The fixed state is ClearAlarmsStartMixing; callers cannot choose another state through
        /// this class.
        /// </summary>
        public StartMixingAction(MixModuleReference mixModule) : base(mixModule, DesiredMixState.ClearAlarmsStartMixing)
        {
        }
        #endregion

        protected override MixModuleActionProgress GetProgress(MixModule mixModule) => new StartMixingActionProgress(mixModule);
    }

    /// <summary>
    /// Sets the state of a <see cref="MixModule"/> to stop mixing.
    /// </summary>
    public class StopMixingAction : SetMixStateAction
    {
        #region Constructors
        /// <summary>
        /// The fixed state is StopMixing, paired with the stop progress below.
        /// </summary>
        public StopMixingAction(MixModuleReference mixModule) : base(mixModule, DesiredMixState.StopMixing)
        {
        }
        #endregion

        protected override MixModuleActionProgress GetProgress(MixModule mixModule) => new StopMixingActionProgress(mixModule);
    }

    /// <summary>
    /// The progress of starting mixing.
    /// </summary>
    public class StartMixingActionProgress : MixModuleActionProgress
    {
        #region Properties
        public override string Message => "Starting mix";
        #endregion

        #region Constructors
        public StartMixingActionProgress(MixModule mixModule) : base(mixModule)
        {
        }
        #endregion
    }

    /// <summary>
    /// The progress of stopping mixing.
    /// </summary>
    public class StopMixingActionProgress : MixModuleActionProgress
    {
        #region Properties
        public override string Message => "Stopping mix";
        #endregion

        #region Constructors
        public StopMixingActionProgress(MixModule mixModule) : base(mixModule)
        {
        }
        #endregion
    }
}
