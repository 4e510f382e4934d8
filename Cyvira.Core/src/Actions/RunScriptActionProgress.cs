/*
 * Progress report announcing a script run by name. The script itself is the structure.
 */
using Cyvira.Core.Scripts;

namespace Cyvira.Core.Actions
{
    public class RunScriptActionProgress : ActionProgress
    {
        public Script Script { get; }

        public override string Message => $"Running Script " + Script.Name;

        public override object Structure => Script;

        public RunScriptActionProgress(Script script)
        {
            Script = script;
        }
    }
}
