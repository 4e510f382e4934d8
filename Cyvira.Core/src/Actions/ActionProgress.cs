/*
 * Base for progress reports emitted while an action runs; each one supplies a display message.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Actions
{
    public abstract class ActionProgress : Structural
    {
        public abstract string Message { get; }
    }
}
