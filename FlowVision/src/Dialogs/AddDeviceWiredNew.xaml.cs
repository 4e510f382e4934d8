/*
 * Handles keyboard moves through a wired add-device form: Tab goes from a device ID field to the
 * ending ID box, then to the start and end baud-rate combo boxes. Each step sets range flags on
 * the AddDeviceViewModel held in DataContext. Up and Down step the selected baud rates through
 * BaudRates. Leaving the baud fields with Tab runs SelectPorts after the flags are set.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using FlowVision.ViewModels;

namespace FlowVision.Views.Dialogs;

/// <summary>
/// Interaction logic for AddDeviceWiredNew.xaml
/// </summary>
public partial class AddDeviceWiredNew : UserControl
{
    public AddDeviceWiredNew()
    {
        InitializeComponent();
    }

    private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab)
        {
            return;
        }

        // A DataContext of another type makes this cast throw; a null DataContext only skips the
        // flag, and focus still moves on.
        var vm = (AddDeviceViewModel) DataContext;
        if (vm != null)
        {
            vm.HasDeviceIDRange = true;
        }

        Keyboard.Focus(EndingIDTextBox);
        // Puts the caret after any existing text instead of selecting it.
        EndingIDTextBox.Select(EndingIDTextBox.Text.Length, 0);
    }

    private void EndingIDTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab)
        {
            return;
        }

        var vm = (AddDeviceViewModel) DataContext;
        if (vm != null)
        {
            // An empty ending ID turns off the range flag that the previous handler set.
            vm.HasDeviceIDRange = !string.IsNullOrEmpty(EndingIDTextBox.Text);
        }

        Keyboard.Focus(BaudRateStartComboBox);
    }

    private void BaudRateStartComboBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        var vm = (AddDeviceViewModel) DataContext;
        if (vm == null)
        {
            return;
        }

        if (e.Key == Key.Tab)
        {
            vm.HasBaudRateRange = true;

            // With the highest rate as the start, focus skips the end box and the ports command
            // runs at once; the range flag stays on only if an end rate was already chosen.
            if (vm.SelectedBaudStart == vm.BaudRates.Max())
            {
                vm.HasBaudRateRange = vm.SelectedBaudEnd.HasValue;
                vm.SelectPorts.Execute(null);
            }
            else
            {
                Keyboard.Focus(BaudRateEndComboBox);
            }
        }
        else if (e.Key == Key.Down)
        {
            // If the start is not in the list, IndexOf gives -1 and Down selects index 0; at the
            // last rate the index equals Count and nothing changes.
            var newIndex = vm.BaudRates.IndexOf(vm.SelectedBaudStart) + 1;
            if (newIndex >= 0 && newIndex < vm.BaudRates.Count)
            {
                vm.SelectedBaudStart = vm.BaudRates[newIndex];
            }
        }
        else if (e.Key == Key.Up)
        {
            var newIndex = vm.BaudRates.IndexOf(vm.SelectedBaudStart) - 1;
            // Up from the first rate gives -1 and is ignored; an unlisted start gives -2 and is
            // ignored too.
            if (newIndex >= 0)
            {
                vm.SelectedBaudStart = vm.BaudRates[newIndex];
            }
        }
    }

    private void BaudRateEndComboBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        var vm = (AddDeviceViewModel) DataContext;
        if (vm == null)
        {
            return;
        }

        if (e.Key == Key.Tab)
        {
            // Whether a range is used depends only on an end rate being chosen, and it is set
            // before SelectPorts runs.
            vm.HasBaudRateRange = vm.SelectedBaudEnd.HasValue;
            vm.SelectPorts.Execute(null);
        }
        else if (e.Key == Key.Down)
        {
            int newIndex = -1;
            // With no end rate chosen, Down and Up both select the first rate.
            if (!vm.SelectedBaudEnd.HasValue)
            {
                newIndex = 0;
            }
            else
            {
                newIndex = vm.BaudRates.IndexOf(vm.SelectedBaudEnd.Value) + 1;
            }

            if (newIndex >= 0 && newIndex < vm.BaudRates.Count)
            {
                vm.SelectedBaudEnd = vm.BaudRates[newIndex];
            }
        }
        else if (e.Key == Key.Up)
        {
            int newIndex = -1;
            if (!vm.SelectedBaudEnd.HasValue)
            {
                newIndex = 0;
            }
            else
            {
                newIndex = vm.BaudRates.IndexOf(vm.SelectedBaudEnd.Value) - 1;
            }

            if (newIndex >= 0)
            {
                vm.SelectedBaudEnd = vm.BaudRates[newIndex];
            }
        }
    }
}
