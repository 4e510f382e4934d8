/*
 * Reports a pass of an endless loop, shown as its one-based number out of infinity.
 */
using System;

namespace Cyvira.Core.Actions
{
    public class LoopForeverActionProgress : LoopActionProgress
    {
        public override string Message => $"Looping ({Index + 1} of ∞)";

        public LoopForeverActionProgress(int index)
            : base(index) { }
    }
}
