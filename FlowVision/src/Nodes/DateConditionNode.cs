/*
 * Edits a date condition through a DateSelector seeded with the initial condition's date, if there
 * is one. DateCondition reads the selection back and wraps it in a new condition.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Views;
using Cyvira.WPF.Views.Nodes;
using FlowVision;
using System;

namespace FlowVision.Views.Nodes {
    public class DateConditionNode : ValueNode<bool> {
        readonly DateSelector Date;

        public override System.Windows.FrameworkElement Element {
            get => this.Date;
        }

        public DateConditionNode(int depth, Option<DateCondition> initial) : base(depth) {
            this.Date = new DateSelector() {
                Selected = initial.Map(x => x.Date),
            };
        }

        public override UserValue<bool> UserValue() {
            return this.DateCondition();
        }

        public DateCondition DateCondition() {
            // An empty selection throws rather than producing a condition, and that includes a new
            // node created with no initial value.
            if (!this.Date.Selected.HasValue(out var date)) {
                throw new Exception("Must select Date.");
            }

            return new DateCondition(date);
        }
    }
}
