/*
 * Base editor for values read from or written to an IO device: a device combo box and a channel
 * combo box. The device list follows the IO device manager's change stream, optionally filtered,
 * and is refreshed on the UI thread. Subclasses call Validate to get the selection and
 * ResolveReference to look devices up by ID later.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
  public abstract class IOValueNode<T>
    : ValueNode<T>
  {
    protected readonly AppManagerWPF Manager;

    private readonly StackPanel Panel;
    private readonly ComboBox IODevice;
    private readonly ComboBox Channel;

    public abstract Core.Values.IODeviceValue<T> IODeviceValue();

    public override FrameworkElement Element => Panel;

    protected IOValueNode(
      int depth,
      AppManagerWPF manager,
      Option<Core.Values.IODeviceValue<T>> initial,
      int numChannels,
      Func<Unique<IODevice>, bool> filter = null
    )
      : base(depth)
    {
      Manager = manager;

      Panel =
        new StackPanel
        {
          Orientation = Orientation.Horizontal
        };

      IODevice = NodeManager.HintComboBox("Device");
      Channel = NodeManager.HintComboBox("Channel");

      // Channels are numbered from 1 to numChannels; for example, 4 gives 1, 2, 3, 4. A new node
      // selects channel 1.
      Channel.ItemsSource = ImmutableList.ToImmutableList(Enumerable.Range(1, numChannels));

      Channel.SelectedItem = initial.Match(() => 1, x => x.Channel);

      // Only the first device list restores the initial device, so a later list change never
      // overrides the user's choice.
      var first = true;

      manager
        .IODeviceManager
        .IODevicesChanges
        .Select(xs => filter == null ? xs : xs.Where(filter))
        .ObserveOnWPF()
        .Subscribe(devices =>
        {
          // Each entry pairs a device ID with its display name, so the selected value read in
          // Validate is the device's Guid.
          IODevice.SetItemsSource(devices.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

          if (first)
          {
            initial.IfSome(x => IODevice.SelectedValue = x.IODevice.ID);

            first = false;
          }
        })
        .DisposeOnWindowClose(Element);

      Panel.Children.Add(IODevice);

      Panel.Children.Add
      (
        Channel.Also(x =>
        {
          x.Margin = new Thickness(10, 0, 0, 0);
        })
      );
    }

    protected (Guid, int) Validate()
    {
      // Throws with a user-facing message when nothing is selected; the device is checked before
      // the channel.
      var device = IODevice.SelectedValue is Guid x ? x : throw new Exception("Must select IO Device.");
      var channel = Channel.SelectedItem is int y ? y : throw new Exception("Must select Channel.");

      return (device, channel);
    }

    /// <summary>
    /// Searches the current device list at call time and yields none when no device has that ID,
    /// such as after the device is removed.
    /// </summary>
    protected static Option<IODevice> ResolveReference(IODeviceManager ioDeviceManager, Guid id) =>
      ioDeviceManager
        .IODevices
        .TryFind(unique => unique.ID == id)
        .Map(x => x.Value);

    public override UserValue<T> UserValue() =>
      IODeviceValue();
  }
}
