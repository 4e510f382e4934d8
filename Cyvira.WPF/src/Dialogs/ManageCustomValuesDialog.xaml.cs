/*
 * Lists custom expressions and variables from the manager's change stream and lets the user add,
 * edit or delete them. Connect runs once on the UI thread. It fills the type picker, keeps
 * CustomValueItems repopulated from CustomValuesChanges, and shows Edit and Delete only while a
 * row is selected. Add checks the name and type and then consults the optional addCondition gate.
 * It builds a value of the chosen type with placeholder content, registers it with the manager,
 * and opens the edit dialog on it. DisplayName builds each row label from the value's name plus a
 * short type tag.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvira.Core;
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using static Cyvira.Core.Util.ObjectUtil;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
    public partial class ManageCustomValuesDialog : Window
    {
        /// <summary>
        /// Bound to the list control. Each entry pairs a value with the label DisplayName produces
        /// for it.
        /// </summary>
        private readonly ObservableCollection<Named<Unique<CustomValue>>> CustomValueItems = new ObservableCollection<Named<Unique<CustomValue>>>();

        public ManageCustomValuesDialog()
        {
            InitializeComponent();
        }

        bool Connected = false;
        public void Connect(AppManagerWPF manager, Func<bool> addCondition = null)
        {
            // Lets the caller veto an add after the input checks pass. When no gate is given,
            // every add is allowed.
            addCondition ??= () => true;

            Dispatcher.VerifyAccess();
            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            CustomValueType.SetItemsSource(
                ObjectUtil.Named(typeof(CustomNumericValue), "Numeric Expression"),
                ObjectUtil.Named(typeof(CustomCondition), "Condition Expression"),
                ObjectUtil.Named(typeof(CustomNumericVariable), "Numeric Variable"),
                ObjectUtil.Named(typeof(CustomConditionVariable), "Condition Variable"),
                ObjectUtil.Named(typeof(CustomDeviceVariable), "Device Variable"));

            // Both buttons stay hidden until the selection handler sees a selected row.
            Delete.Visibility = Visibility.Hidden;
            Edit.Visibility = Visibility.Hidden;

            manager.CustomValueManager.CustomValuesChanges.ObserveOnWPF().Subscribe(customValues =>
            {
                // Labels are recomputed through DisplayName from each set the manager emits.
                CustomValueItems.Populate(customValues.Select(x => ObjectUtil.Named(x, DisplayName(x.Value))));
            }).DisposeOnWindowClose(this);
            CustomValues.ItemsSource = CustomValueItems;
            CustomValues.SelectionChanged += (sender, e) =>
            {
                // When the selection is cleared, SelectedItem is null, so the buttons are hidden
                // again.
                if (CustomValues.SelectedItem is Named<Unique<CustomValue>>)
                {
                    Delete.Visibility = Visibility.Visible;
                    Edit.Visibility = Visibility.Visible;
                }
                else
                {
                    Delete.Visibility = Visibility.Hidden;
                    Edit.Visibility = Visibility.Hidden;
                }
            };
            Delete.ClickWait(async () =>
            {
                try
                {
                    // Checks the selection again here instead of relying on the button being
                    // hidden.
                    if (!(CustomValues.SelectedItem is Named<Unique<CustomValue>> cs))
                    {
                        manager.MessageManager.ShowOK("Must select User Expression/Variable.");
                        return;
                    }
                    if (!manager.MessageManager.ShowYesNo("Delete the selected User Expression/Variable?", "Confirm").Yes) return;
                    await manager.CustomValueManager.Remove(cs.Value.ID);
                }
                catch (Exception x)
                {
                    manager.MessageManager.ShowOK(x.CombinedMessage("Failed to delete User Expression/Variable."));
                }
            });
            // Double-clicking a row and clicking Edit share Edit_Click, which does nothing when no
            // row is selected.
            CustomValues.MouseDoubleClick += (sender, e) => Edit_Click();
            Edit.Click += (sender, e) => Edit_Click();
            Add.ClickWait(async () =>
            {
                try
                {
                    var name = CustomValueName.Text;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        manager.MessageManager.ShowOK("Name cannot be empty.");
                        return;
                    }

                    if (!(CustomValueType.SelectedValue is Type type))
                    {
                        manager.MessageManager.ShowOK("Must select Type.");
                        return;
                    }

                    // Runs only after the name and type are valid. A false result aborts without a
                    // message and keeps the inputs.
                    if (!addCondition()) return;

                    var deviceManager = manager.DeviceManager;
                    CustomValue customValue;
                    // Each type starts with a placeholder: 2 + 2 for a numeric expression, false
                    // for a condition, 0 for a numeric variable and false for a condition
                    // variable. A device variable gets a reference with a new Guid, resolved
                    // through deviceManager.Find. An unknown type throws, and the catch below
                    // reports it.
                    if (type == typeof(CustomNumericValue)) customValue = new CustomNumericValue(name, new BinaryMathValue(new ConstantNumericValue(2), new ConstantNumericValue(2), BinaryMathOperator.Add));
                    else if (type == typeof(CustomCondition)) customValue = new CustomCondition(name, new ConstantCondition(false));
                    else if (type == typeof(CustomNumericVariable)) customValue = new CustomNumericVariable(name, 0);
                    else if (type == typeof(CustomConditionVariable)) customValue = new CustomConditionVariable(name, false);
                    else if (type == typeof(CustomDeviceVariable)) customValue = new CustomDeviceVariable(name, new DeviceReference(Guid.NewGuid(), x => deviceManager.Find(x).Map(c => c.Value)));
                    else throw new Exception($"Unexpected CustomValue type ({type.Name}).");
                    // The value is registered before the editor opens, so the editor works on a
                    // value the manager already holds.
                    await manager.CustomValueManager.Add(customValue);

                    WPFUtil.ShowUniqueChildWindow<EditCustomValueDialog>(x => x.Connect(manager, customValue), size: (85, 85));

                    // The inputs are cleared only after a successful add. Validation failures, a
                    // vetoed add and exceptions all leave them filled.
                    CustomValueName.Clear();
                    CustomValueType.SelectedItem = null;
                }
                catch (Exception x)
                {
                    manager.MessageManager.ShowOK(x.CombinedMessage("Failed to add User Expression/Variable."));
                }
            });

            void Edit_Click()
            {
                if (CustomValues.SelectedItem is Named<Unique<CustomValue>> cs)
                {
                    try
                    {
                        // Shows the wait cursor while the editor window is created. The finally
                        // block restores it even when Connect throws.
                        Mouse.OverrideCursor = Cursors.Wait;

                        WPFUtil.ShowUniqueChildWindow<EditCustomValueDialog>(x => x.Connect(manager, cs.Value.Value), size: (85, 85));
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a label such as "Speed (Numeric Var)" for a numeric variable named Speed. Any
        /// subclass not listed below throws.
        /// </summary>
        internal static string DisplayName(CustomValue value)
        {
            var name = value.Name;
            string type;
            switch (value)
            {
                case CustomNumericValue _: type = "Numeric Expr"; break;
                case CustomCondition _: type = "Condition Expr"; break;
                case CustomNumericVariable _: type = "Numeric Var"; break;
                case CustomConditionVariable _: type = "Condition Var"; break;
                case CustomDeviceVariable _: type = "Device Var"; break;
                default: throw new Exception($"Unexpected CustomValue type ({value.GetType().Name}).");
            }
            return $"{name} ({type})";
        }
    }
}
