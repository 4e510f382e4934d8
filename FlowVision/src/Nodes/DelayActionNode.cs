/*
 * Shows a DelayAction's length in a TimeSpanSelector and turns the selection back into a
 * DelayAction, throwing when no length is selected.
 */
using System;
using System.Windows;
using Cyvira.Core.Actions;
using Cyvira.Core.Util;
using Cyvira.WPF.Views;

namespace FlowVision.Views.Nodes
{
    public class DelayActionNode : ActionNode
    {
        private readonly TimeSpanSelector Length;

        public override FrameworkElement Element => Length;

        public DelayActionNode(int depth, Option<DelayAction> initial) : base(depth)
        {
            // A new node with no initial action starts at one second; otherwise it shows the
            // existing action's Length.
            Length = new TimeSpanSelector {TimeSpan = initial.Match(() => TimeSpan.FromSeconds(1), x => x.Length)};
        }

        public override UserAction UserAction() => DelayAction();

        public DelayAction DelayAction()
        {
            if (!Length.TimeSpan.HasValue(out var length))
                throw new Exception("Must select Length");

            return new DelayAction(length);
        }
    }
}
