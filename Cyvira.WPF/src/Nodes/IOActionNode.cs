/*
 * Base row for actions that target one channel of an IO device. It owns the shared horizontal
 * panel, adding a device combo, a channel combo and a "Value:" label, and subclasses append their
 * own value editor after these. The device list follows the manager's device stream, optionally
 * filtered, until the hosting window closes. Subclasses call Validate to get the selected device
 * ID and channel, and UserAction forwards to their IODeviceAction.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.IO;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using Cyvira.Core.References;

namespace Cyvira.WPF.Views.Nodes
{
    public abstract class IOActionNode : ActionNode
    {
        /// <summary>
        /// Protected so subclasses can append children after the base constructor has added the
        /// device, channel and label controls.
        /// </summary>
        protected readonly StackPanel Panel;
        private readonly ComboBox IODevice;
        private readonly ComboBox Channel;
        private readonly Label ValueHeader;
        protected readonly AppManagerWPF Manager;

        public override FrameworkElement Element => this.Panel;

        protected IOActionNode
        (
            int depth,
            AppManagerWPF manager,
            Option<IODeviceAction> initial,
            int numChannels,
            Func<Unique<IODevice>, bool> filter = null
        )
            : base(depth)
        {
            this.Manager = manager;

            this.Panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };

            this.IODevice = NodeManager.HintComboBox("Device");

            this.Channel = NodeManager.HintComboBox("Channel");
            // Channels are 1-based: numChannels 4 gives 1, 2, 3, 4, and 0 gives an empty list.
            this.Channel.ItemsSource = Enumerable.Range(1, numChannels).ToImmutableList();
            // Channel 1 is preselected when there is no initial action.
            this.Channel.SelectedItem = Option.Match(initial, () => 1, x => x.Channel);

            this.ValueHeader = new Label() { Content = "Value:", VerticalAlignment = VerticalAlignment.Center, FontSize = 20 };

            // Setup everything to take changes from manager
            bool first = true;
            // The initial device is selected only on the first emission, so later device list
            // updates leave the selection alone.
            void OnReceiveDevices(System.Collections.Generic.IEnumerable<Unique<IODevice>> devices)
            {
                WPFUtil.SetItemsSource(this.IODevice, devices.Select(x => x.ID.Named(x.Value.Name)));

                Option.IfSome(initial, x => { if (first) { this.IODevice.SelectedValue = x.IODevice.ID; first = false; } });
            }

            // A null filter passes every device through; the result is handed to the combo box on
            // the WPF thread.
            manager.IODeviceManager.IODevicesChanges.Select(xs => filter == null ? xs : xs.Where(filter))
                .ObserveOnWPF().Subscribe(OnReceiveDevices).DisposeOnWindowClose(this.Element);

            this.Panel.Children.Add(this.IODevice);
            this.Panel.Children.Add(this.Channel.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            this.Panel.Children.Add(this.ValueHeader.Also(x => x.Margin = new Thickness(10, 0, 0, 5)));
        }

        /// <summary>
        /// Throws a plain Exception naming the first missing choice, checking the device before the
        /// channel.
        /// </summary>
        protected (Guid DeviceID, int Channel) Validate()
        {
            // Resolve IODevice
            if (!(this.IODevice.SelectedValue is Guid deviceID)) throw new Exception("Must select IO Device.");

            // Resolve Channel
            if (!(this.Channel.SelectedItem is int channel)) throw new Exception("Must select Channel.");

            return (deviceID, channel);
        }

        /// <summary>
        /// None when no current device has the ID, otherwise that device's value.
        /// </summary>
        protected static Option<IODevice> ResolveReference(IODeviceManager ioDeviceManager, Guid id)
        {
            return ioDeviceManager.IODevices.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }

        public abstract IODeviceAction IODeviceAction();

        public override UserAction UserAction()
        {
            return this.IODeviceAction();
        }
    }
}
