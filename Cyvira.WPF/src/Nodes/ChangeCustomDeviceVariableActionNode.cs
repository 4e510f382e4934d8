/*
 * Builds a horizontal "variable = value" editor row for an action that changes a custom device
 * variable, and turns the user's choices back into a ChangeCustomDeviceVariableAction. The
 * variable combo box is refilled from the manager's device-variable stream for as long as the
 * hosting window is open. An optional initial action preselects its variable once and seeds the
 * value editor. Building the action needs a selected variable, and the action holds a reference
 * that looks that variable up by ID in the manager's current list.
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
    public class ChangeCustomDeviceVariableActionNode : ActionNode
    {
        private readonly StackPanel Panel;
        private readonly ComboBox Variable;
        private readonly DeviceParameterValueNode Value;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => this.Panel;

        public ChangeCustomDeviceVariableActionNode
        (
            int depth,
            AppManagerWPF manager,
            Option<ChangeCustomDeviceVariableAction> initial
        ) : base(depth)
        {
            this.Manager = manager;
            this.Panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };

            this.Variable = NodeManager.HintComboBox("Variable");
            this.Variable.MinWidth = 100;

            // The value editor shares this node's depth and starts from the initial action's Value
            // when one is given.
            this.Value = new DeviceParameterValueNode(depth, manager, Option.Map(initial, x => x.Value), "Value", null, true);

            // Set up everything to take changes from manager
            bool first = true;
            // Runs on every emission of the variable list; the first flag means the initial
            // variable is selected only on the first emission, so later list changes do not force
            // the selection back to it.
            void OnReceiveVariables(ImmutableList<Unique<CustomDeviceVariable>> variables)
            {
                // Each item pairs a variable's ID with its display name, so SelectedValue is the
                // Guid that is set below and read back in ChangeCustomDeviceVariableAction.
                WPFUtil.SetItemsSource(this.Variable, variables.Select(x => x.ID.Named(x.Value.Name)));

                Option.IfSome(initial, x => { if (first) { this.Variable.SelectedValue = x.CustomDeviceVariable.ID; first = false; } });
            }

            // Callbacks are moved onto the WPF thread before they touch the combo box, and the
            // subscription is disposed when the window hosting Element closes.
            manager.CustomValueManager.CustomDeviceVariablesChanges
                .ObserveOnWPF().Subscribe(OnReceiveVariables).DisposeOnWindowClose(this.Element);

            this.Panel.Children.Add(this.Variable.Also(x => x.Margin = new Thickness(10, 0, 0, 0))); // Left margin to align with ValueNode

            this.Panel.Children.Add(new Label() { Content = "=", VerticalAlignment = VerticalAlignment.Center }
                .Also(x => x.Margin = new Thickness(20, 0, 0, 5))); // Left margin to center
            this.Panel.Children.Add(this.Value.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)));
        }

        public override UserAction UserAction()
        {
            return this.ChangeCustomDeviceVariableAction();
        }

        /// <summary>
        /// Throws a plain Exception when SelectedValue is not a Guid, for example when nothing is
        /// selected yet; the value comes from the value editor's own UserValue.
        /// </summary>
        public ChangeCustomDeviceVariableAction ChangeCustomDeviceVariableAction()
        {
            // Resolve Variable
            if (!(this.Variable.SelectedValue is Guid variableID)) throw new Exception("Must select Device Variable.");

            var customValueManager = this.Manager.CustomValueManager;
            return new ChangeCustomDeviceVariableAction
            (
                new CustomDeviceVariableReference(variableID, x => ResolveReference(customValueManager, x)),
                this.Value.UserValue()
            );
        }

        /// <summary>
        /// Yields None when no entry in the current list has this ID, otherwise the matching
        /// entry's value.
        /// </summary>
        private static Option<CustomDeviceVariable> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            return customValueManager.CustomDeviceVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }
    }
}
