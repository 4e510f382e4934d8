/*
 * Runs a referenced script as a nested action. It announces the script, then relays the script's
 * own progress.
 */
using Cyvira.Core.References;
using Cyvira.Core.Scripts;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions
{
    public class RunScriptAction : UserAction
    {
        public ScriptReference Script { get; }

        public override object Structure => Script;

        public RunScriptAction(ScriptReference script)
        {
            Script = script;
        }

        /// <summary>
        /// Children come from the script when the reference resolves, and the list is empty
        /// otherwise, so tree walks over an unresolved script simply stop here.
        /// </summary>
        public override ImmutableList<UserAction> GetActionChildren()
            => Script.Resolve().Match(() => ImmutableList<UserAction>.Empty, x => x.Actions);

        public override ImmutableList<UserValue> GetValueChildren()
            => ImmutableList<UserValue>.Empty;

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var script = Script.Require();

                progress.OnNext(new RunScriptActionProgress(script));

                // The script's session is awaited, so this action finishes only after the script
                // does.
                await script.Run(token).Session.SubscribeAwait(progress.OnNext);
            });
    }
}
