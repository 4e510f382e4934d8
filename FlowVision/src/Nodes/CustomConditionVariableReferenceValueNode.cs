/*
 * Offers a drop-down of the custom condition variables and produces a boolean value that
 * references the chosen variable by its ID. Each change to the variable set refills the list on
 * the UI thread, applying the optional initial selection only on the first update, and the
 * subscription ends when the owning window closes. Reading the value fails with an exception if no
 * variable is chosen; otherwise the variable is looked up by ID only when the reference is
 * resolved.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    public class CustomConditionVariableReferenceValueNode : ValueNode<bool>
    {
        private readonly ComboBox Value;
        private readonly AppManagerWPF Manager;

        public CustomConditionVariableReferenceValueNode(int depth, AppManagerWPF manager,
            Option<CustomConditionVariableReferenceValue> initial
        ) : base(depth)
        {
            Manager = manager;

            Value = NodeManager.HintComboBox("Condition Variable");
            Value.MinWidth = 100;

            // Set to false after the first list update, so the initial variable is selected once
            // and later updates leave the selection alone.
            var first = true;

            manager.CustomValueManager.CustomConditionVariablesChanges
                .ObserveOnWPF()
                .Subscribe(values =>
                    {
                        // Each item's value is the variable's ID and its label is the variable's
                        // name, which makes the ID available through SelectedValue.
                        Value.SetItemsSource(values.Select(x => x.ID.Named(x.Value.Name)));

                        if (first)
                        {
                            initial.IfSome(x => { Value.SelectedValue = x.CustomConditionVariable.ID; });
                            first = false;
                        }
                    }
                ).DisposeOnWindowClose(Element);
        }

        public override FrameworkElement Element => Value;

        public override UserValue<bool> UserValue()
        {
            return CustomConditionVariableReferenceValue();
        }

        public CustomConditionVariableReferenceValue CustomConditionVariableReferenceValue()
        {
            Guid id;
            // A null or non-Guid SelectedValue means no variable was picked, and the method throws
            // rather than building a reference.
            if (Value.SelectedValue is Guid conditionVariableID)
            {
                id = conditionVariableID;
            }
            else
            {
                throw new Exception("Must select Condition Variable.");
            }


            var customValueManager = Manager.CustomValueManager;
            // The captured manager is queried through the resolver later, not here, so a variable
            // added or removed afterwards is reflected at resolve time.
            return new CustomConditionVariableReferenceValue(new CustomConditionVariableReference(id,
                x => ResolveReference(customValueManager, x)));
        }

        private static Option<CustomConditionVariable> ResolveReference(CustomValueManager customValueManager,
            Guid id)
        {
            // Returns none if the ID matches no current variable.
            return customValueManager.CustomConditionVariables.TryFind(unique => unique.ID == id)
                .Map(x => x.Value);
        }
    }
}
