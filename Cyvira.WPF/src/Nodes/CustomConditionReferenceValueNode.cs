/*
 * Boolean node that lets the user pick one saved custom condition from a combo box and turns the
 * choice into a reference value. The list is refilled on the WPF thread from the manager's
 * condition change stream. The chosen condition is stored only as its ID and is looked up again
 * each time the reference is resolved.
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
    public class CustomConditionReferenceValueNode : ValueNode<bool>
    {
        private readonly ComboBox Condition;

        private readonly AppManagerWPF Manager;

        public override System.Windows.FrameworkElement Element => Condition;

        public CustomConditionReferenceValueNode(int depth, AppManagerWPF manager, Option<CustomConditionReferenceValue> initial) : base(depth)
        {
            Manager = manager;
            Condition = NodeManager.HintComboBox("Condition Expression");
            Condition.MinWidth = 100;

            {
                var first = true;
                // Every emission replaces the items. The initial selection is applied only on the
                // first emission, so later list changes do not overwrite what the user picked.
                manager.CustomValueManager.CustomConditionsChanges.ObserveOnWPF().Subscribe(
                    conditions =>
                    {
                        Condition.SetItemsSource(
                            conditions.Select(x => x.ID.Named(x.Value.Name))
                        );
                        if (first)
                        {
                            initial.IfSome(x => Condition.SelectedValue = x.CustomCondition.ID);
                            first = false;
                        }
                    }
                ).DisposeOnWindowClose(Element);
            }
        }

        public override UserValue<bool> UserValue() => CustomConditionReferenceValue();

        public CustomConditionReferenceValue CustomConditionReferenceValue()
        {
            // A null or non-Guid selection fails the pattern match and throws, so no reference is
            // ever built without an ID.
            if (Condition.SelectedValue is Guid id)
            {
            }
            else
            {
                throw new Exception("Must select Condition Expression.");
            }

            var customValueManager = Manager.CustomValueManager;
            // The resolver captures the manager and receives the ID when it runs, so it sees the
            // list as it is at that time.
            return new CustomConditionReferenceValue(
                new CustomConditionReference(
                    id,
                    x => ResolveReference(customValueManager, x)
                )
            );
        }

        private static Option<CustomCondition> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            // Yields None when no condition with this ID is in the current list.
            return customValueManager.CustomConditions.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }
    }
}
