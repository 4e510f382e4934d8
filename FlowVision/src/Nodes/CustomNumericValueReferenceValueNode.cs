/*
 * Offers a drop-down of the custom numeric expressions held by the custom value manager and turns
 * the selection into a reference value resolved by ID. The constructor subscribes to the manager's
 * stream of expression lists and refreshes the items on the WPF thread on each change. The
 * subscription is disposed when the element's window closes. CustomNumericValueReferenceValue
 * reads the selected ID and pairs it with a resolver that looks the expression up again whenever
 * it runs.
 */
using FlowVision.Model;
using Cyvira.Core.Util;
using System;
using System.Linq;
using Cyvira.Core.Values;
using System.Windows.Controls;
using System.Windows;
using Cyvira.WPF.Util;
using Cyvira.Core.Services;
using System.Reactive.Linq;
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using System.Collections.Immutable;

namespace FlowVision.Views.Nodes
{
    public class CustomNumericValueReferenceValueNode : ValueNode<double>
    {
        private readonly ComboBox Value;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => Value;

        public CustomNumericValueReferenceValueNode(int depth, AppManagerFV manager, Option<CustomNumericValueReferenceValue> initial) : base(depth)
        {
            Manager = manager;

            Value = NodeManagerFV.HintComboBox("Numeric Expression");

            Value.MinWidth = 100;

            // The initial selection is applied only after the first list arrives, because the
            // items must exist for SelectedValue to match one; later list updates do not reapply
            // it.
            var first = true;
            manager.CustomValueManager.CustomNumericValuesChanges.ObserveOnWPF().Subscribe(values =>
            {
                // Each item pairs an expression's ID with its name; the method below expects
                // SelectedValue to be that Guid.
                Value.SetItemsSource(values.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                if (first)
                {
                    initial.IfSome(x => Value.SelectedValue = x.CustomNumericValue.ID);
                    first = false;
                }
            }).DisposeOnWindowClose(Element);
        }

        public override UserValue<double> UserValue()
        {
            return CustomNumericValueReferenceValue();
        }

        public CustomNumericValueReferenceValue CustomNumericValueReferenceValue()
        {
            Guid id;
            // A null or non-Guid selection throws, so no reference is built without a chosen
            // expression.
            if (Value.SelectedValue is Guid) { id = (Guid)Value.SelectedValue; }
            else { throw new Exception("Must select Numeric Expression."); }

            // The resolver captures the manager rather than the list, so it searches the current
            // CustomNumericValues each time; an ID that is no longer present yields an empty
            // Option.
            var customValueManager = Manager.CustomValueManager;
            return new CustomNumericValueReferenceValue(
                new CustomNumericValueReference(
                    id,
                    x => ResolveReference(customValueManager, x)));
        }

        /// <summary>
        /// Searches by ID and unwraps the matching entry's value; with no match, the Option stays
        /// empty.
        /// </summary>
        private static Option<CustomNumericValue> ResolveReference(CustomValueManager customValueManager, Guid id)
        {
            return customValueManager.CustomNumericValues.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }
    }
}
