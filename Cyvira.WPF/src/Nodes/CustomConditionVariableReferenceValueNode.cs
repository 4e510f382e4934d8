/*
 * Boolean node for choosing one custom condition variable by name and producing a reference value
 * to it. Items come from the manager's variable change stream, observed on the WPF thread. The
 * subscription is passed to DisposeOnWindowClose with the combo box. Only the selected variable's
 * ID is kept, and it is resolved lazily through the manager.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Nodes
{
    public class CustomConditionVariableReferenceValueNode : ValueNode<bool>
    {
        private readonly ComboBox Value;

        private readonly AppManagerWPF Manager;

        public override System.Windows.FrameworkElement Element => Value;

        public CustomConditionVariableReferenceValueNode(int depth, AppManagerWPF manager, Option<CustomConditionVariableReferenceValue> initial) : base(depth)
        {
            Manager = manager;
            Value = NodeManager.HintComboBox("Condition Variable");
            Value.MinWidth = 100;

            {
                var first = true;
                // Each emission rebuilds the list of ID/name pairs. The first flag limits applying
                // the initial variable to the first emission, so a later refresh keeps the user's
                // current choice.
                manager.CustomValueManager.CustomConditionVariablesChanges.ObserveOnWPF().Subscribe(
                    values =>
                    {
                        Value.SetItemsSource(
                            values.Select(x => x.ID.Named(x.Value.Name))
                        );
                        if (first)
                        {
                            initial.IfSome(x => Value.SelectedValue = x.CustomConditionVariable.ID);
                            first = false;
                        }
                    }
                ).DisposeOnWindowClose(Element);
            }
        }

        public override UserValue<bool> UserValue() => CustomConditionVariableReferenceValue();

        public CustomConditionVariableReferenceValue CustomConditionVariableReferenceValue()
        {
            // Throws when nothing is selected, because the value has no ID to reference.
            if (Value.SelectedValue is Guid id)
            {
            }
            else
            {
                throw new Exception("Must select Condition Variable.");
            }

            // The manager is captured here rather than read inside the lambda, and the ID is
            // looked up each time the reference is resolved.
            var customValueManager = Manager.CustomValueManager;
            return new CustomConditionVariableReferenceValue(
                new CustomConditionVariableReference(
                    id,
                    x => ResolveReference(customValueManager, x)
                )
            );
        }

        private static Option<CustomConditionVariable> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            // Returns None if no variable with this ID exists at lookup time.
            return customValueManager.CustomConditionVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }
    }
}
