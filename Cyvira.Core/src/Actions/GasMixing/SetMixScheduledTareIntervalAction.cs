/*
 * Sends an interval in minutes to a mix module's ScheduledTareIntervalMins command and reports the
 * new value. Run requires the module reference, pushes the progress, then awaits the command with
 * the stored minutes.
 */
using System.Reactive.Linq;
using System.Threading;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Newtonsoft.Json.Linq;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the scheduled tare interval of a <see cref="MixModule"/>.
    /// </summary>
    public class SetMixScheduledTareIntervalAction : MixModuleAction
    {
        #region Properties
        public override object Structure => (base.Structure, Minutes);

        /// <summary>
        /// The value is passed along unchanged, and no range check on zero or negative minutes
        /// happens here.
        /// </summary>
        public int Minutes { get; }
        #endregion

        #region Constructors
        public SetMixScheduledTareIntervalAction(MixModuleReference mixModule, int minutes) : base(mixModule)
        {
            Minutes = minutes;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            // The progress is pushed before the command is awaited, so it appears even if the
            // command fails.
            progress.OnNext(new SetMixScheduledTareIntervalActionProgress(mixModule, Minutes));
            await mixModule.Mix.ScheduledTareIntervalMins.Run(Minutes);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetMixScheduledTareIntervalAction"/>.
    /// </summary>
    public class SetMixScheduledTareIntervalActionProgress : MixModuleActionProgress
    {
        #region Properties
        /// <summary>
        /// For 15 minutes the message reads "Setting Scheduled Tare Interval to 15 minutes".
        /// </summary>
        public override string Message => $"Setting Scheduled Tare Interval to {Minutes} minutes";

        public override object Structure => (base.Structure, Minutes);

        public int Minutes { get; }
        #endregion

        #region Constructors
        public SetMixScheduledTareIntervalActionProgress(MixModule mixModule, int minutes): base(mixModule)
        {
            Minutes = minutes;
        }
        #endregion
    }
}
