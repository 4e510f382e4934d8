/*
 * Lets the user pick a saved numeric expression by name and turns that choice into a reference
 * that is looked up by ID when resolved. The drop-down's items are refreshed from the custom value
 * manager's change stream, and only the first delivery applies the initial selection.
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
    public class CustomNumericValueReferenceValueNode : ValueNode<double>
    {
        private readonly ComboBox Value;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => Value;

        public CustomNumericValueReferenceValueNode(
            int depth,
            AppManagerWPF manager,
            Option<CustomNumericValueReferenceValue> initial
        ) : base(depth)
        {
            Manager = manager;

            Value = NodeManager.HintComboBox("Numeric Expression").Also(x => x.MinWidth = 100);

            // Cleared after the first list arrives, so later list updates keep the user's current
            // choice instead of reapplying the initial one. If the stream never emits, the initial
            // selection is never shown.
            var first = true;
            manager.CustomValueManager.CustomNumericValuesChanges
                .ObserveOnWPF()
                .Subscribe(values =>
                {
                    Value.SetItemsSource(values.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                    if (first)
                    {
                        initial.IfSome(x => Value.SelectedValue = x.CustomNumericValue.ID);
                        first = false;
                    }
                })
                .DisposeOnWindowClose(Element);
        }

        public override UserValue<double> UserValue() => CustomNumericValueReferenceValue();

        /// <summary>
        /// Throws when no ID is selected. The resolver captures the manager rather than the
        /// expression found now, so each resolution searches the current list by ID. It therefore
        /// sees later renames, or yields none once the expression has been removed.
        /// </summary>
        public CustomNumericValueReferenceValue CustomNumericValueReferenceValue()
        {
            var id = Value.SelectedValue is Guid guid ? guid : throw new Exception("Must select Numeric Expression.");

            var customValueManager = Manager.CustomValueManager;

            return new CustomNumericValueReferenceValue(
                new CustomNumericValueReference(
                    id,
                    x => ResolveReference(customValueManager, x)
                )
            );
        }

        private static Option<CustomNumericValue> ResolveReference(
            CustomValueManager customValueManager,
            Guid id
        )
        {
            return customValueManager
                .CustomNumericValues
                .TryFind(unique => unique.ID == id)
                .Map(x => x.Value);
        }
    }
}
