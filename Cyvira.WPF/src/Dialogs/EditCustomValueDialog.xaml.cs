/*
 * Shows a dialog that edits the name and value of one custom value, choosing an editor control by
 * the value's runtime type. Connect must be called once, on the dialog's UI thread, after
 * construction. It fills the name box, places a type-specific node control in the Value panel, and
 * wires Apply to a handler that checks the name, reads the editor's value, writes both back to the
 * same object and closes. Conditions and numeric values are edited as expressions and warn when an
 * edit makes them recursive, while the three variable kinds read a constant through an awaited
 * GetValue and store it with UpdateValue.
 */
using Cyvira.Core.CustomValues;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Dialogs {
    /// <summary>
    /// Interaction logic for EditCustomValueDialog.xaml
    /// </summary>
    public partial class EditCustomValueDialog : Window {

        /// <summary>
        /// Set by Connect so that a second call throws instead of adding another editor and another
        /// Apply handler to the same window.
        /// </summary>
        private bool Connected;

        public EditCustomValueDialog() {
            InitializeComponent();
        }

        public void Connect(AppManagerWPF manager, CustomValue customValue) {

            // Throws when called from a thread other than the dialog's own, because everything
            // below reads and changes controls directly.
            Dispatcher.VerifyAccess();
            if (Connected) {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;

            // Recursion state before editing, so the warning appears only when an edit introduces
            // recursion. For example, false here and a recursive new expression shows the warning,
            // while true here stays silent whatever the new value is.
            bool wasRecursive = NodeManager.IsRecursive(customValue.ValueRaw);

            CustomValueName.Text = customValue.Name;

            // Only the first matching branch runs; a value of any other type gets the name box but
            // no editor and no Apply handler.
            if(customValue is CustomCondition customCondition) {

                var conditionNode = manager.NodeManager.CreateConditionNode(customCondition.Value, 0);
                Value.Children.Add(conditionNode.Element);

                // The body is synchronous and is wrapped into a task by TaskUtil.From to fit
                // ClickWait.
                Apply.ClickWait(() => TaskUtil.From(() => {

                    try {
                        var name = CustomValueName.Text;
                        // A blank or whitespace-only name shows a message and returns early,
                        // leaving the object unchanged and the dialog open.
                        if(string.IsNullOrWhiteSpace(name)) {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }

                        // An exception from reading or storing the value lands in the catch below,
                        // which shows it and leaves the dialog open for another try.
                        var value = conditionNode.UserValue();

                        customCondition.Name = name;
                        customCondition.Value = value;

                        //notify user of recursion possibilities
                        if(!wasRecursive && NodeManager.IsRecursive(value)) {
                            // The new value is already saved at this point, so the warning only
                            // informs and does not undo the change; the dialog closes after it is
                            // dismissed.
                            manager.MessageManager.ShowOK(
                               "Recursion has been detected in the specified expression." + Environment.NewLine + "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine,
                               "WARNING"
                           );
                        }

                        Close();
                    }
                    catch(Exception e) {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to save changes."), "Message");
                    }
                }));
            }
            else if(customValue is CustomNumericValue numericValue) {

                // numericValue is the same object as customValue, which is why the name is
                // assigned through customValue further down.
                var numericNode = new NumericDynamicValueNode(0, manager, TypedOption.From(numericValue.Value));
                Value.Children.Add(numericNode.Element);

                Apply.ClickWait(() => TaskUtil.From(() => {

                    try {
                        var name = CustomValueName.Text;
                        if(string.IsNullOrWhiteSpace(name)) {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }

                        var value = numericNode.UserValue();

                        customValue.Name = name;
                        numericValue.Value = value;

                        //notify user of recursion possibilities
                        if(!wasRecursive && NodeManager.IsRecursive(value)) {
                            manager.MessageManager.ShowOK(
                               "Recursion has been detected in the specified expression." + Environment.NewLine + "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine,
                               "WARNING"
                           );
                        }

                        Close();
                    }
                    catch(Exception e) {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to save changes."), "Message");
                    }
                }));
            }
            else if(customValue is CustomConditionVariable customConditionVariable) {

                // Variables are edited as constants rather than expressions, so no recursion check
                // is made and the Apply handler is async to await the constant's value.
                var conditionNode = new ConstantConditionNode(0, customConditionVariable.Value);
                Value.Children.Add(conditionNode.Element.Also(x => x.HorizontalAlignment = HorizontalAlignment.Left));

                Apply.ClickWait(async () => {

                    try {
                        var name = CustomValueName.Text;
                        if(string.IsNullOrWhiteSpace(name)) {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }

                        // Awaited before either property is touched, so a failure here leaves both
                        // the name and the value unchanged.
                        var value = await conditionNode.ConstantCondition().GetValue();

                        customConditionVariable.Name = name;
                        // Stored through UpdateValue rather than a property setter, as in the
                        // other variable branches.
                        customConditionVariable.UpdateValue(value);

                        Close();
                    }
                    catch(Exception e) {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to save changes."), "Message");
                    }
                });
            }
            else if(customValue is CustomNumericVariable customNumericVariable) {

                var numericNode = new ConstantNumericValueNode(0, customNumericVariable.Value);
                Value.Children.Add(numericNode.Element.Also(x => x.HorizontalAlignment = HorizontalAlignment.Left));

                Apply.ClickWait(async () => {

                    try {
                        var name = CustomValueName.Text;
                        if(string.IsNullOrWhiteSpace(name)) {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }

                        var value = await numericNode.ConstantNumericValue().GetValue();

                        customNumericVariable.Name = name;
                        customNumericVariable.UpdateValue(value);

                        Close();
                    }
                    catch(Exception e) {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to save changes."), "Message");
                    }
                });
            }
            else if(customValue is CustomDeviceVariable customDeviceVariable) {

                // Created with allowVariables set to false and seeded with the variable's current
                // value.
                var deviceNode = new DeviceParameterValueNode(0, manager, customDeviceVariable.Value, "Value", allowVariables: false);
                Value.Children.Add(deviceNode.Element.Also(x => x.HorizontalAlignment = HorizontalAlignment.Left));

                Apply.ClickWait(async () => {

                    try {
                        var name = CustomValueName.Text;
                        if(string.IsNullOrWhiteSpace(name)) {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }

                        var value = await deviceNode.UserValue().GetValue();

                        customDeviceVariable.Name = name;
                        customDeviceVariable.UpdateValue(value);

                        Close();
                    }
                    catch(Exception e) {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to save changes."), "Message");
                    }
                });
            }

            // Subscribed for every type, including unmatched ones; it closes the dialog without
            // writing anything to the custom value.
            Cancel.Click += (sender, e) => Close();
        }
    }
}
