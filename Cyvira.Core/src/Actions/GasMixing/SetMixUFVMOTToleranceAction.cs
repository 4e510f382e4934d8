/*
 * Sends a tolerance in seconds to a mix module's UFVMOTToleranceSecs command and reports the
 * value. Run requires the module reference, pushes the progress, then awaits the command with the
 * stored seconds.
 */
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the UFV MOT tolerance of a <see cref="MixModule"/>.
    /// </summary>
    public class SetMixUFVMOTToleranceAction : MixModuleAction
    {
        #region Properties
        public override object Structure => (base.Structure, Seconds);

        /// <summary>
        /// Only whole seconds are held, and the int goes to the command unchanged, with no range
        /// check here for zero or negative values.
        /// </summary>
        public int Seconds { get; }
        #endregion

        #region Constructors
        public SetMixUFVMOTToleranceAction(MixModuleReference mixModule, int seconds) : base(mixModule)
        {
            Seconds = seconds;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // Pushing first means the progress is reported even when the command that follows
            // fails.
            progress.OnNext(new SetMixUFVMOTToleranceActionProgress(mixModule, Seconds));
            await mixModule.Mix.UFVMOTToleranceSecs.Run(Seconds);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetMixUFVMOTToleranceAction"/>.
    /// </summary>
    public class SetMixUFVMOTToleranceActionProgress : MixModuleActionProgress
    {
        #region Properties
        /// <summary>
        /// With 30 seconds the message reads "Setting UFV MOT Tolerance to 30 seconds".
        /// </summary>
        public override string Message => $"Setting UFV MOT Tolerance to {Seconds} seconds";

        public override object Structure => (base.Structure, Seconds);

        public int Seconds { get; }
        #endregion

        #region Constructors
        public SetMixUFVMOTToleranceActionProgress(MixModule mixModule, int seconds): base(mixModule)
        {
            Seconds = seconds;
        }
        #endregion
    }
}
