/*
 * Edits a delay action with a time-span picker that starts at the initial action's length, or at
 * one second, and builds a DelayAction from it.
 */
namespace Cyvira.WPF.Views.Nodes {

    using Cyvira.Core.Actions;
    using Cyvira.Core.Util;

    using System;
    using System.Windows;

    public class DelayActionNode : ActionNode {
        private readonly TimeSpanSelector Length;

        public override FrameworkElement Element => this.Length;

        public DelayActionNode(Int32 depth, Option<DelayAction> initial) : base(depth) {
            this.Length = new TimeSpanSelector {
                TimeSpan = Option.Match(initial, () => TimeSpan.FromSeconds(1), x => x.Length)
            };
        }

        public override UserAction UserAction() => this.DelayAction();

        /// <summary>
        /// The selector's TimeSpan is optional; if it is cleared, building throws instead of
        /// falling back to a default.
        /// </summary>
        public DelayAction DelayAction() => this.Length.TimeSpan.HasValue(out var timeSpan) ? new DelayAction(timeSpan) : throw new Exception("Must select Length");

    }

}
