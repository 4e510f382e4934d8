/*
 * Shows a drop-down of the application's custom conditions and turns the chosen one into a boolean
 * value that refers to that condition by ID. The list is refilled on the UI thread every time the
 * set of custom conditions changes, and the subscription is disposed when the window holding the
 * element closes. The produced reference looks the ID up through a resolver at resolve time, so it
 * sees the manager's conditions as they are then, not as they were when the value was built.
 */
using System;
using System.Collections.Immutable;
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
    public class CustomConditionReferenceValueNode : ValueNode<bool>
    {
        private readonly ComboBox Condition;
        private readonly AppManagerWPF Manager;

        public CustomConditionReferenceValueNode(int depth, AppManagerFV manager,
                                                 Option<CustomConditionReferenceValue> initial) : base(depth)
        {
            Manager = manager;

            Condition = NodeManager.HintComboBox("Condition Expression");
            Condition.MinWidth = 100;

            // Restricts applying the initial selection to the first emission, so later list
            // refreshes do not re-apply it over the user's choice.
            var first = true;

            manager.CustomValueManager.CustomConditionsChanges
                .ObserveOnWPF()
                .Subscribe(conditions =>
                    {
                        // Items carry the condition's ID as value and its name as label, so
                        // SelectedValue is a Guid.
                        Condition.SetItemsSource(conditions.Select(x => x.ID.Named(x.Value.Name)));

                        if (first)
                        {
                            initial.IfSome(x => { Condition.SelectedValue = x.CustomCondition.ID; });
                            first = false;
                        }
                    }
                   ).DisposeOnWindowClose(Element);
        }

        public override FrameworkElement Element => Condition;

        public override UserValue<bool> UserValue()
        {
            return CustomConditionReferenceValue();
        }

        public CustomConditionReferenceValue CustomConditionReferenceValue()
        {
            Guid id;
            // When nothing is selected the pattern fails and the exception message reaches the
            // caller instead of an incomplete value.
            if (Condition.SelectedValue is Guid conditionID)
            {
                id = conditionID;
            }
            else
            {
                throw new Exception("Must select Condition Expression.");
            }


            var customConditionManager = Manager.CustomValueManager;
            // A resolver is passed instead of the condition itself, so the lookup happens each
            // time the reference is resolved.
            return new CustomConditionReferenceValue(new CustomConditionReference(id,
                x => ResolveReference(customConditionManager, x)));
        }

        private static Option<CustomCondition> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            // Yields none when no current condition has the ID, for example after that condition
            // was removed.
            return customValueManager.CustomConditions.TryFind(unique => unique.ID == id)
                .Map(x => x.Value);
        }
    }
}
