/*
 * Controls a log from an action list. Run resolves the log and reports which operation it is about
 * to perform. It then starts the log, stops it or writes a single entry, according to Type.
 */
using Cyvira.Core.Logs;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Starts or stops the referenced log, or writes one entry to it.
    /// </summary>
    public class LogAction : UserAction
    {
        public LogReference Log { get; }

        public LogActionType Type { get; }

        public override object Structure => (Log, Type);

        public LogAction(LogReference log, LogActionType type)
        {
            Log = log;
            Type = type;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var log = Log.Require();
                // Progress is sent before the operation, so the message appears even if the
                // operation then fails.
                progress.OnNext(new LogActionProgress(log, Type));
                // A Type outside the three cases falls through the switch, leaving only the
                // progress item.
                switch (Type)
                {
                    case LogActionType.Start:
                        // Start is called without awaiting, while Stop and the single write are
                        // awaited, so the run waits only for those two to complete.
                        log.Start();
                        break;
                    case LogActionType.Stop:
                        await log.Stop();
                        break;
                    case LogActionType.WriteSingleEntry:
                        await log.Run();
                        break;
                }
            });
    }

    public class LogActionProgress : ActionProgress
    {
        public Log Log { get; }

        public LogActionType Type { get; }

        /// <summary>
        /// The default arm covers WriteSingleEntry and any value outside the three named types.
        /// </summary>
        public override string Message => Type switch
        {
            LogActionType.Start => $"Starting Log {Log.Name}",
            LogActionType.Stop => $"Stopping Log {Log.Name}",
            _ => $"Writing one entry to Log {Log.Name}",
        };

        public override object Structure => (Log, Type);

        public LogActionProgress(Log log, LogActionType type)
        {
            Log = log;
            Type = type;
        }
    }
}
