/*
 * A WPF dialog that edits one custom value: its name, and its content through an editor node
 * chosen by the value's concrete type. Connect must run once, on the dispatcher thread, before the
 * dialog is shown. It fills the name box, wires the Close, Cancel and Delete buttons, then builds
 * the matching editor node, places it in the Value panel and attaches an Apply handler. Every
 * Apply handler rejects a blank name, reads the node's result, writes the name and value back onto
 * the shared CustomValue, and closes. Any exception is reported in a message box and leaves the
 * dialog open with the stored value as the code left it.
 */
using Cyvira.Core.CustomValues;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using FlowVision.Views.Nodes;
using System;
using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditCustomValueDialogNew.xaml
    /// </summary>
    public partial class EditCustomValueDialogNew : Window
    {
        /// <summary>
        /// Set by the first Connect call and never cleared, so a second call on the same window
        /// throws instead of attaching every handler twice.
        /// </summary>
        private bool Connected;

        /// <summary>
        /// Builds only the XAML elements; the buttons do nothing until Connect wires them.
        /// </summary>
        public EditCustomValueDialogNew()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The Unique wrapper supplies the ID used for deletion and the Value that the editors read
        /// and write. A value matching none of the five type checks gets no editor node and no
        /// Apply handler.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<CustomValue> customValue)
        {
            // This should ensure that our methods are always called from the correct thread.
            // Note that Connect will also need to be called from the dispatcher thread,
            // but since we don't show the dialog until AFTER we call connect, this is not an issue.
            Dispatcher.VerifyAccess();

            // We don't want to double connect, ever.
            if( Connected )
                throw new InvalidOperationException( "UI already connected." );
            Connected = true;
            // Captured once from the value as it was before editing. The later warning therefore
            // fires only when an edit introduces recursion; saving an already recursive expression
            // again shows nothing.
            bool wasRecursive = NodeManagerFV.IsRecursive(customValue.Value.ValueRaw);
            CustomValueName.Text = customValue.Value.Name;

            // Cancel / Close Button
            CloseButton.Click += ( sender, e ) => Close();

            // Delete Button
            Delete.ClickWait(() => TaskUtil.From(async () =>
            {
                // A failure in the confirmation prompt or in the removal lands in this catch, so
                // the dialog stays open.
                try
                {
                    // Answering No returns without removing anything and leaves the dialog open.
                    if (!manager.MessageManager.ShowYesNo("Delete the selected User Expression/Variable?", "Confirm").Yes)
                        return;
                    // Removal is awaited before Close, so a failing removal skips Close and
                    // reaches the catch.
                    await manager.CustomValueManager.Remove(customValue.ID);
                    Close();
                }
                catch (Exception e1)
                {
                    App.MessageManager.ShowOK(e1.CombinedMessage("Failed to delete Log."), "Message");
                }
            }));

            // Input elements
            CustomValue value = customValue.Value;
            // The type checks are tried in order and at most one branch runs. Each branch keeps
            // its own node in a local that its Apply lambda captures.
            if ( value is CustomCondition customCondition )
            {
                // Condition node
                ValueNode<bool> conditionNode = manager.NodeManager.CreateConditionNode(customCondition.Value, 0);
                // The node's Element is the visual shown in the Value panel; its UserValue is read
                // back only when Apply is pressed.
                Value.Children.Add( conditionNode.Element );
                // When Apply button pressed
                Apply.ClickWait(() => TaskUtil.From(() =>
                {
                    // logic
                    try
                    {
                        // Read at Apply time, not at Connect time, so any edits typed into the box
                        // are picked up.
                        string name = this.CustomValueName.Text;
                        // IsNullOrWhiteSpace rejects "" as well as "   ", and nothing has been
                        // written yet when it returns.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        // Reading the node before the two assignments means an exception here
                        // leaves both the name and the expression unchanged.
                        UserValue<bool> value = conditionNode.UserValue();

                        // Only update if we have no errors
                        customCondition.Name = name;
                        customCondition.Value = value;
                        // The warning does not block the save: the new expression is already
                        // stored, and the dialog closes after the user dismisses the message.
                        if (!wasRecursive && NodeManagerFV.IsRecursive(value))
                        {
                            manager.MessageManager.ShowOK("Recursion has been detected in the specified expression." + Environment.NewLine +
                                "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine,
                                "WARNING");
                        }
                        // Close is reached only when every step above succeeded; Cancel discards
                        // the node's edits because nothing is assigned outside Apply.
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }
                }));
            }
            else if ( value is CustomNumericValue numericValue )
            {
                // Numeric node
                NumericDynamicValueNode numericNode = new NumericDynamicValueNode(0, manager, TypedOption.From(numericValue.Value));
                // Same flow as the condition branch. The current expression is wrapped in
                // TypedOption.From before the numeric node is built from it.
                Value.Children.Add( numericNode.Element );
                // When Apply button pressed
                Apply.ClickWait(() => TaskUtil.From(() =>
                {
                    // logic
                    try
                    {
                        string name = this.CustomValueName.Text;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        // An exception while reading the node reaches the catch before
                        // numericValue is touched.
                        UserValue<double> value = numericNode.UserValue();

                        // Only update if we have no errors
                        numericValue.Name = name;
                        numericValue.Value = value;
                        // Same rule as the condition branch: the warning appears only when
                        // recursion is new.
                        if (!wasRecursive && NodeManagerFV.IsRecursive(value))
                        {
                            manager.MessageManager.ShowOK("Recursion has been detected in the specified expression." + Environment.NewLine +
                                "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine,
                                "WARNING");
                        }
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }
                }));
            }
            else if ( value is CustomConditionVariable customConditionVariable )
            {
                // Custom condition variable, we need to maintain both a copy of the
                // variable and we must save to the variable when Apply clicked.
                // Similar for custom numeric variable and others
                ConstantConditionNode conditionNode = new ConstantConditionNode(0, customConditionVariable.Value);
                // ObjectUtil.Also sets the alignment and hands the element itself to Children.Add,
                // keeping the constant editor left-aligned.
                Value.Children.Add(ObjectUtil.Also(conditionNode.Element, (x) => x.HorizontalAlignment = HorizontalAlignment.Left));
                // These variable branches pass an async lambda directly, because reading the
                // constant is awaited. The expression branches above wrap synchronous work in
                // TaskUtil.From.
                Apply.ClickWait( async () =>
                {
                    // logic
                    try
                    {
                        string name = this.CustomValueName.Text;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        // The constant is evaluated once here and stored through UpdateValue; the
                        // variable never receives the node's object itself.
                        bool value = await conditionNode.ConstantCondition().GetValue();
                        customConditionVariable.Name = name;
                        // The name is assigned first, so if UpdateValue throws, the name change
                        // has already been applied when the error is shown.
                        customConditionVariable.UpdateValue( value );
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }

                } );
            }
            else if ( value is CustomNumericVariable customNumericVariable)
            {
                ConstantNumericValueNode numericNode = new ConstantNumericValueNode(0, customNumericVariable.Value);
                Value.Children.Add(ObjectUtil.Also(numericNode.Element, (x) => x.HorizontalAlignment = HorizontalAlignment.Left));
                Apply.ClickWait(async () =>
                {
                    // logic
                    try
                    {
                        string name = this.CustomValueName.Text;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        // Same pattern as the condition variable: the awaited constant is a plain
                        // double handed to UpdateValue.
                        double value = await numericNode.ConstantNumericValue().GetValue();
                        customNumericVariable.Name = name;
                        customNumericVariable.UpdateValue( value );
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }

                });
            }
            else if ( value is CustomDeviceVariable customDeviceVariable )
            {
                // A null filter is passed, so no device is excluded from the choice, unlike the
                // CODA branch below.
                DeviceParameterValueNode deviceNode = new DeviceParameterValueNode(0, manager, customDeviceVariable.Value, "Value", null, false);
                Value.Children.Add(ObjectUtil.Also(deviceNode.Element, (x) => x.HorizontalAlignment = HorizontalAlignment.Left));
                Apply.ClickWait(async () =>
                {
                    // logic
                    try
                    {
                        string name = this.CustomValueName.Text;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        // The awaited reference is stored whole; the CODA branch below keeps only
                        // its ID.
                        DeviceReference device = await deviceNode.UserValue().GetValue();
                        customDeviceVariable.Name = name;
                        customDeviceVariable.UpdateValue(device);
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }
                });
            }
            else if ( value is CustomCODADeviceVariable customCODADeviceVariable )
            {
                // Lists CODA devices only; Apply points the variable's reference at the chosen ID.
                DeviceReference current = new DeviceReference(customCODADeviceVariable.Value.ConstantValue.ID, id => manager.DeviceManager.Find(id).Map(x => x.Value));
                // A fresh DeviceReference is built from the stored ID, and its resolver looks the
                // ID up in DeviceManager. The node edits this new reference, so the variable
                // changes only on Apply. The filter limits the choices to devices whose Type is
                // CODA.
                DeviceParameterValueNode deviceNode = new DeviceParameterValueNode(0, manager, new ConstantDeviceValue(current), "Value", x => x.Type == DeviceType.CODA, false);
                Value.Children.Add(ObjectUtil.Also(deviceNode.Element, (x) => x.HorizontalAlignment = HorizontalAlignment.Left));
                Apply.ClickWait(async () =>
                {
                    try
                    {
                        string name = this.CustomValueName.Text;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        DeviceReference device = await deviceNode.UserValue().GetValue();
                        customCODADeviceVariable.Name = name;
                        // UpdateValue receives a function over the existing reference. It calls
                        // Update with the chosen device's ID, so only the ID is carried over.
                        customCODADeviceVariable.UpdateValue(x => x.Update(device.ID));
                        Close();
                    }
                    catch (Exception e1)
                    {
                        manager.MessageManager.ShowOK(e1.CombinedMessage("Failed to save changes."), "Message");
                    }
                });
            }

            // Cancel and CloseButton behave the same: both close without writing anything back.
            Cancel.Click += (sender, e) => Close();
        }
    }
}
