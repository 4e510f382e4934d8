/*
 * Lets the user pick a saved numeric variable by name and produces a reference that finds that
 * variable by ID when it is resolved. The drop-down list follows the custom value manager's
 * variable change stream, and the initial selection is applied only when the first list arrives.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.CustomValues;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Linq;
using Cyvira.Core.Services;
using Cyvira.WPF.Util;
using Cyvira.Core.References;

namespace Cyvira.WPF.Views.Nodes
{
    public class CustomNumericVariableReferenceValueNode : ValueNode<double>
    {
        private readonly ComboBox Value;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => Value;

        public CustomNumericVariableReferenceValueNode(
            int depth,
            AppManagerWPF manager,
            Option<CustomNumericVariableReferenceValue> initial
        ) : base(depth)
        {
            Manager = manager;

            Value = NodeManager.HintComboBox("Numeric Variable").Also(x => x.MinWidth = 100);

            // Becomes false after the first delivery, so later changes to the variable list keep
            // whatever the user has selected. If no list is ever delivered, the initial variable
            // stays unselected.
            var first = true;
            manager.CustomValueManager.CustomNumericVariablesChanges
                .ObserveOnWPF()
                .Subscribe(values =>
                {
                    Value.SetItemsSource(values.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                    if (first)
                    {
                        initial.IfSome(x => Value.SelectedValue = x.CustomNumericVariable.ID);
                        first = false;
                    }
                })
                .DisposeOnWindowClose(Element);
        }

        public override UserValue<double> UserValue() => CustomNumericVariableReferenceValue();

        /// <summary>
        /// Fails with an exception when the drop-down holds no Guid. The resolver looks up the ID
        /// in the manager's current variables each time it runs, not just once now, so a deleted
        /// variable resolves to none and a renamed one is still found.
        /// </summary>
        public CustomNumericVariableReferenceValue CustomNumericVariableReferenceValue()
        {
            var id = Value.SelectedValue is Guid guid ? guid : throw new Exception("Must select Numeric Variable.");

            var customValueManager = Manager.CustomValueManager;

            return new CustomNumericVariableReferenceValue(
                new CustomNumericVariableReference(
                    id,
                    x => ResolveReference(customValueManager, x)
                )
            );
        }

        private static Option<CustomNumericVariable> ResolveReference(
            CustomValueManager customValueManager,
            Guid id
        )
        {
            return customValueManager
                .CustomNumericVariables
                .TryFind(unique => unique.ID == id)
                .Map(x => x.Value);
        }
    }
}
