/*
 * Builds a horizontal "variable = value" editor row for an action that changes a custom numeric
 * variable, and turns the user's choices back into a ChangeCustomNumericVariableAction. The
 * variable combo box follows the manager's numeric-variable stream until the hosting window
 * closes. The right-hand side is a numeric dynamic value editor, so the new value can be any
 * numeric user value rather than only a literal. The resulting action refers to the variable by ID
 * and resolves it against the manager's list on demand.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Services;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Linq;

namespace Cyvira.WPF.Views.Nodes
{
    public class ChangeCustomNumericVariableActionNode : ActionNode
    {
        private readonly StackPanel Panel;
        private readonly ComboBox Variable;
        private readonly ValueNode<double> Value;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => this.Panel;

        public ChangeCustomNumericVariableActionNode
        (
            int depth,
            AppManagerWPF manager,
            Option<ChangeCustomNumericVariableAction> initial
        ) : base(depth)
        {
            this.Manager = manager;
            this.Panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };

            this.Variable = NodeManager.HintComboBox("Variable");
            this.Variable.MinWidth = 100;

            // The value editor sits one level deeper than this node; with no initial action it
            // starts as a ConstantNumericValue, otherwise it opens on the type and content of the
            // initial action's value.
            this.Value = new NumericDynamicValueNode(depth + 1, manager, Option.Match(initial,
                () => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)),
                x => TypedOption.From(x.Value)));

            // Set up everything to take changes from manager
            bool first = true;
            // Called for each new variable list; the initial variable is applied only on the first
            // call, so later updates do not override the selection again.
            void OnReceiveVariables(ImmutableList<Unique<CustomNumericVariable>> variables)
            {
                // Items map each variable ID to its name, making SelectedValue the Guid that
                // ChangeCustomNumericVariableAction expects.
                WPFUtil.SetItemsSource(this.Variable, variables.Select(x => x.ID.Named(x.Value.Name)));

                Option.IfSome(initial, x => { if (first) { this.Variable.SelectedValue = x.CustomNumericVariable.ID; first = false; } });
            }

            // Updates are dispatched to the WPF thread, and the subscription ends when the window
            // containing Element closes.
            manager.CustomValueManager.CustomNumericVariablesChanges
                .ObserveOnWPF().Subscribe(OnReceiveVariables).DisposeOnWindowClose(this.Element);

            this.Panel.Children.Add(this.Variable.Also(x => x.Margin = new Thickness(10, 0, 0, 0))); // Left margin to align with ValueNode

            this.Panel.Children.Add(new Label() { Content = "=", VerticalAlignment = VerticalAlignment.Center }
                .Also(x => x.Margin = new Thickness(20, 0, 0, 5))); // Left margin to center
            this.Panel.Children.Add(this.Value.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)));
        }

        public override UserAction UserAction()
        {
            return this.ChangeCustomNumericVariableAction();
        }

        /// <summary>
        /// Fails with a plain Exception unless the combo box holds a Guid selection; the numeric
        /// value is taken from the value editor's UserValue.
        /// </summary>
        public ChangeCustomNumericVariableAction ChangeCustomNumericVariableAction()
        {
            // Resolve Variable
            if (!(this.Variable.SelectedValue is Guid variableID)) throw new Exception("Must select Numeric Variable.");

            var customValueManager = this.Manager.CustomValueManager;
            return new ChangeCustomNumericVariableAction
            (
                new CustomNumericVariableReference(variableID, x => ResolveReference(customValueManager, x)),
                this.Value.UserValue()
            );
        }

        /// <summary>
        /// None when no current numeric variable carries the ID; otherwise that entry's value.
        /// </summary>
        private static Option<CustomNumericVariable> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            return customValueManager.CustomNumericVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }
    }
}
