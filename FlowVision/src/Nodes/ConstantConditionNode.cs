/*
 * Edits a fixed true-or-false condition through a combo box whose selected value is the boolean
 * itself. UserValue returns the ConstantCondition built from that selection.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using System;
using System.Windows.Controls;
using System.Windows;

namespace FlowVision.Views.Nodes {
    public class ConstantConditionNode : ValueNode<bool> {
        readonly ComboBox Value;

        public override FrameworkElement Element {
            get => this.Value;
        }

        public ConstantConditionNode(int depth, Option<ConstantCondition> initial) : base(depth) {
            this.Value = NodeManager.HintComboBox("Value");
            this.Value.MinWidth = 75;
            this.Value.SetItemsSource(new[] {
                true.Named("True"),
                false.Named("False"),
            });

            // With no initial condition the box starts at true, so a new node yields a valid value
            // straight away.
            this.Value.SelectedValue = initial.Match(() => true, x => x.ConstantValue);
        }

        public override UserValue<bool> UserValue() {
            return this.ConstantCondition();
        }

        public ConstantCondition ConstantCondition() {
            // The empty then-branch only binds value. A null or non-bool selection throws instead
            // of building a condition.
            if (this.Value.SelectedValue is bool value) {
            } else {
                throw new Exception("Must select Value.");
            }

            return new ConstantCondition(value);
        }
    }
}
