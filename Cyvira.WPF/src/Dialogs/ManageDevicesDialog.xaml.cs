/*
 * Manages the app manager's devices from a WPF window with three tabs. Connect must be called once
 * on the UI thread after construction. The Devices tab mirrors the device manager's change stream
 * into a list where the selected device can be deleted or edited. The Add tab checks the chosen
 * port, baud rate and ID, probes the device and adds it. The Search tab builds one Modbus
 * connection per port and baud pair and lends them to the manager with polling paused.
 * SearchDevices then probes each connection and ID on a background task, the found devices are
 * added and the borrowed connections are released.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Cyvira.Core.Timing;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
    public partial class ManageDevicesDialog : Window
    {
        /// <summary>
        /// Source of the Devices list. It is changed only inside the DevicesChanges subscription,
        /// which runs on the UI thread.
        /// </summary>
        private readonly ObservableCollection<Named<Unique<Device>>> DeviceItems = new ObservableCollection<Named<Unique<Device>>>();
        /// <summary>
        /// Set by the first Connect call, so a second call throws before any handler is wired
        /// twice.
        /// </summary>
        private bool Connected;

        public ManageDevicesDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called once, on the UI thread: fills the device list and wires the Devices, Add
        /// and Search tabs.
        /// </summary>
        public void Connect(AppManagerWPF manager)
        {
            // Every handler wired below touches controls, so Connect throws unless it runs on the
            // dispatcher's thread.
            Dispatcher.VerifyAccess();
            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            // Devices tab: the Cyvira devices of the manager; Delete and Edit act on the selected one.
            manager.DeviceManager.DevicesChanges.ObserveOnWPF().Subscribe(devices =>
            {
                // Each emission rebuilds the list from the manager's whole device set. Entries
                // whose value is not a Device are dropped, and the rest are cast and labelled with
                // their NameOrDefault.
                DeviceItems.Populate(devices.Where(x => x.Value is Device).Select(x => x.Map(d => (Device)d).Named(x.Value.NameOrDefault)));
            }).DisposeOnWindowClose(this);
            Devices.ItemsSource = DeviceItems;
            Devices.SelectionChanged += (sender, e) =>
            {
                // The two buttons are hidden rather than collapsed, so the layout keeps their
                // space while nothing is selected.
                Delete.Visibility = Edit.Visibility = Devices.SelectedItem is Named<Unique<Device>> ? Visibility.Visible : Visibility.Hidden;
            };
            Delete.ClickWait(async () =>
            {
                // The selection is read at click time, and nothing happens without one.
                if (!(Devices.SelectedItem is Named<Unique<Device>> item)) return;
                try
                {
                    if (!manager.MessageManager.ShowYesNo("Deleting a Device will remove any windows displaying it and cause any existing Logs, Scripts, or Events that use this Device to produce errors. Continue?", "Confirm").Yes) return;
                    // Removal is by ID and only after the user confirms. Any failure becomes a
                    // message box instead of escaping the click handler.
                    await manager.DeviceManager.Remove(item.Value.ID);
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to delete Device."), "Message");
                }
            });
            Edit.Click += (sender, e) =>
            {
                if (Devices.SelectedItem is Named<Unique<Device>> item)
                {
                    // The first function connects a newly created EditDeviceDialog. The second
                    // picks out an already-open one whose device has the same ID as the selection.
                    WPFUtil.ShowUniqueChildWindow<EditDeviceDialog>(x => x.Connect(manager, item.Value), x => x.Device.HasValue(out var d) && d.ID == item.Value.ID);
                }
            };

            // 'A' is 65, so the 26 values map to the one-letter strings "A" through "Z". The Add
            // tab and both search ID pickers share this list.
            var deviceIDs = Enumerable.Range('A', 26).Select(x => ((char)x).ToString()).ToImmutableList();
            var bauds = BaudRates.Standard;
            // A serial port is the only connection type offered, on both the Add and Search tabs.
            var serialPort = new[] { ObjectUtil.Named(typeof(SerialPortConnection), "Serial Port") };

            // Add tab.
            DeviceTypeSelector.SetItemsSource(ObjectUtil.Named(DeviceType.Cyvira, "Cyvira"));
            DeviceTypeSelector.SelectedValue = DeviceType.Cyvira;
            ConnectionType.SetItemsSource(serialPort);
            ConnectionType.SelectedValue = typeof(SerialPortConnection);
            COMPort.ItemsSource = SerialPortConnection.Ports;
            // With no ports present this is null, and the COM Port check in the Add handler then
            // stops the add.
            COMPort.SelectedItem = SerialPortConnection.Ports.FirstOrDefault();
            BaudRate.ItemsSource = bauds;
            BaudRate.SelectedItem = 19200;
            DeviceID.ItemsSource = deviceIDs;
            DeviceID.SelectedItem = "A";
            Add.ClickWait(async () =>
            {
                try
                {
                    // Each pattern check also fails on a null selection, so every missing field
                    // gets its own message and the add stops.
                    if (!(COMPort.SelectedItem is string comPort))
                    {
                        manager.MessageManager.ShowOK("Must select COM Port.", "Message");
                        return;
                    }
                    if (!(BaudRate.SelectedItem is int baudRate))
                    {
                        manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                        return;
                    }
                    if (!(DeviceID.SelectedItem is string deviceID))
                    {
                        manager.MessageManager.ShowOK("Must select Device ID.", "Message");
                        return;
                    }
                    // A blank or whitespace name becomes None. Any other text is converted to a
                    // present Option.
                    var name = string.IsNullOrWhiteSpace(DeviceName.Text) ? Option<string>.None : DeviceName.Text;
                    // A connection to the same port and baud is shared with the devices already on it.
                    var connection = manager.DeviceManager.FindSimilarOrKeep(new ModbusConnection(comPort, baudRate));
                    var device = new Device(name, deviceID, connection);
                    // A device that matches an existing one is refused, and the existing device's
                    // name is shown.
                    if (manager.DeviceManager.FindSimilar(device).HasValue(out var found))
                    {
                        manager.MessageManager.ShowOK("Device with same configuration (" + found.Value.NameOrDefault + ") already exists.", "Message");
                        return;
                    }
                    // The probe runs first, and the user is asked only when nothing answers. On
                    // refusal the connection is closed only if the manager does not hold it,
                    // because a shared connection still serves other devices.
                    if (!await device.Exists() && !manager.MessageManager.ShowYesNo("No device detected. Add anyway?", "Confirm").Yes)
                    {
                        if (!manager.DeviceManager.Connections.Contains(connection)) await connection.Close();
                        return;
                    }
                    await manager.DeviceManager.Add(device);
                    // Only the name is cleared after a successful add. Port, baud and ID stay
                    // selected for the next device.
                    DeviceName.Clear();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to add Device."), "Message");
                }
            });

            // Search tab.
            SearchConnectionType.SetItemsSource(serialPort);
            SearchConnectionType.SelectedValue = typeof(SerialPortConnection);
            SearchConnections.ItemsSource = SerialPortConnection.Ports.Select(x => new SerialPortConnectionItem(x)).ToList();
            SearchDeviceIDStart.ItemsSource = deviceIDs;
            SearchDeviceIDEnd.ItemsSource = deviceIDs;
            SearchDeviceIDStart.SelectedItem = "A";
            SearchDeviceIDEnd.SelectedItem = "Z";
            SearchBaudRateStart.ItemsSource = bauds;
            SearchBaudRateEnd.ItemsSource = bauds;
            SearchBaudRateStart.SelectedItem = 19200;
            SearchBaudRateEnd.SelectedItem = 115200;
            // The lambda captures the variable, not the object. Because each search assigns a new
            // source below, Cancel always acts on the current search.
            var cancel = new CancellationTokenSource();
            CancelSearch.Click += (sender, e) => cancel.Cancel();
            Search.ClickWait(async () =>
            {
                // Only first characters are compared, so start "C" with end "B" is rejected, while
                // "B" to "B" searches a single ID.
                if (!(SearchDeviceIDStart.SelectedItem is string start) || !(SearchDeviceIDEnd.SelectedItem is string end) || start[0] > end[0])
                {
                    manager.MessageManager.ShowOK("Must select a Device ID range.", "Message");
                    return;
                }
                if (!(SearchBaudRateStart.SelectedItem is int startBaud) || !(SearchBaudRateEnd.SelectedItem is int endBaud) || endBaud < startBaud)
                {
                    manager.MessageManager.ShowOK("Must select a Baud Rate range.", "Message");
                    return;
                }
                // Every selected port is tried at every baud rate of the range.
                var connections = SearchConnections.SelectedItems.OfType<SerialPortConnectionItem>()
                    .SelectMany(x => bauds.Where(b => b >= startBaud && b <= endBaud).Select(b => (Connection)new ModbusConnection(x.Port, b)))
                    .ToImmutableList();
                if (!connections.Any())
                {
                    manager.MessageManager.ShowOK("Must select at least one connection.", "Message");
                    return;
                }
                // The user is asked only when devices already exist, since only they are affected
                // by the pause.
                if (manager.DeviceManager.Devices.Any() && !manager.MessageManager.ShowYesNo("Performing a search will temporarily interrupt polling of existing devices. Continue?", "Message").Yes) return;

                var foundDevices = ImmutableList<Device>.Empty;
                // Saved so the inner finally can put polling back as it was, even after a cancel
                // or failure.
                var originalPolling = manager.DeviceManager.Polling.Value;
                cancel = new CancellationTokenSource();
                CancelSearch.Visibility = Visibility.Visible;
                try
                {
                    // The manager's own instances are used, so ports shared with existing devices
                    // are not opened twice.
                    foreach (var connection in connections) await manager.DeviceManager.AddExtraConnection(connection);
                    // Where the manager already holds a similar connection, its instance replaces
                    // the new one. Otherwise the new one is kept.
                    connections = connections.Select(x => manager.DeviceManager.FindSimilar(x).Or(() => x)).ToImmutableList();
                    // Polling is switched off for the search, which is the interruption the
                    // earlier prompt warns about.
                    manager.DeviceManager.Polling.Value = false;
                    // Keeps the IDs whose letter lies in the range. For example, start "B" and end
                    // "D" give B, C and D.
                    var ids = deviceIDs.Where(x => x[0] >= start[0] && x[0] <= end[0]).ToImmutableList();
                    // Statuses are moved onto the UI thread, so foundDevices and the status text
                    // are only touched there. Cancelling the token ends the awaited task with
                    // OperationCanceledException and disposes the subscription, which cancels the
                    // token that SearchDevices checks.
                    await SearchDevices(ids, connections).ObserveOnWPF().Do(status =>
                    {
                        switch (status)
                        {
                            case StartSearchStatus x:
                                SearchStatusText.Text = $"Checking {x.DeviceID} on {x.Connection.Name}...";
                                break;
                            case ConnectionErrorStatus x:
                                SearchStatusText.Text = x.Error.CombinedMessage($"Failed to open {x.Connection.Name}:");
                                break;
                            case DeviceFoundStatus x:
                                // Devices the manager already has are neither collected nor
                                // announced.
                                if (manager.DeviceManager.FindSimilar(x.Device).HasValue(out _)) break;
                                foundDevices = foundDevices.Add(x.Device);
                                SearchStatusText.Text = $"Found Device {x.Device.DeviceID} on {x.Device.Connection.Name}.";
                                break;
                            case SearchCompleteStatus _:
                                // The count shown is the UI-side list, which leaves out known
                                // devices, not the Count carried by the status.
                                SearchStatusText.Text = $"Search complete. Added {foundDevices.Count} new devices.";
                                break;
                            case SearchFailedStatus x:
                                SearchStatusText.Text = $"Search failed: {x.Error.Message}";
                                break;
                        }
                    }).ToTask(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    SearchStatusText.Text = "Canceled";
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to search for Devices."), "Message");
                }
                finally
                {
                    // Devices found before a cancel or failure are still added; the search
                    // connections the manager no longer holds are closed.
                    try
                    {
                        // Automatic showing is turned off while the found devices are added in
                        // bulk. The inner finally sets it back to true whatever it was before.
                        manager.DeviceManager.ShowOnAdd.Value = false;
                        foreach (var device in foundDevices) await manager.DeviceManager.Add(device);
                        // All search connections are released as extra connections first. Then any
                        // the manager no longer holds are closed, and those shared with devices
                        // stay open.
                        foreach (var connection in connections) await manager.DeviceManager.RemoveExtraConnection(connection);
                        foreach (var connection in connections.Where(x => !manager.DeviceManager.Connections.Contains(x))) await connection.Close();
                    }
                    catch (Exception e)
                    {
                        manager.MessageManager.ShowOK(e.CombinedMessage("Failed to finish the search."), "Message");
                    }
                    finally
                    {
                        manager.DeviceManager.ShowOnAdd.Value = true;
                        manager.DeviceManager.Polling.Value = originalPolling;
                    }
                    // Runs even when the cleanup failed, so the Cancel button never outlives the
                    // search.
                    CancelSearch.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void ConnectionItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem x)
            {
                // Flips the item's selection on each click, so several ports can be picked without
                // modifier keys.
                x.IsSelected ^= true;
            }
        }

        /// <summary>
        /// Each subscription starts a background task that tries every ID on one connection before
        /// moving to the next. It reports progress, errors and the number of devices that answered
        /// as SearchStatus values. The returned disposable cancels the scan, and the sequence
        /// always completes.
        /// </summary>
        private static IObservable<SearchStatus> SearchDevices(
            ImmutableList<string> deviceIDs,
            ImmutableList<Connection> connections)
        {
            return Observable.Create<SearchStatus>(observer =>
            {
                // Disposing the subscription cancels this token, which the loop checks before each
                // probe.
                var cancel = new CancellationDisposable();

                // The task is not awaited or kept. Its outcomes reach the subscriber only as
                // statuses and OnCompleted.
                Task.Run(
                    async () =>
                    {
                        try
                        {
                            var count = 0;

                            foreach (var connection in connections)
                            {
                                try
                                {
                                    // A connection that cannot be opened is reported and skipped,
                                    // and the search goes on with the next one.
                                    await connection.EnsureOpen();
                                }
                                catch (Exception e)
                                {
                                    observer.OnNext(new ConnectionErrorStatus(connection, e));
                                    continue;
                                }

                                foreach (var deviceID in deviceIDs)
                                {
                                    // Cancellation is seen only between probes, so a probe already
                                    // running finishes first.
                                    if (cancel.Token.IsCancellationRequested)
                                    {
                                        // Cancelling closes the current connection and skips
                                        // the completion status. The finally block still calls
                                        // OnCompleted.
                                        try
                                        {
                                            await connection.Close();
                                        }
                                        catch (Exception e)
                                        {
                                            observer.OnNext(new ConnectionErrorStatus(connection, e));
                                        }
                                        return;
                                    }

                                    // A bare device with no name and no optional data, used only
                                    // to probe this ID on this connection.
                                    var device = new Device(
                                        Option<string>.None,
                                        deviceID,
                                        connection,
                                        Option<TimeSpan>.None,
                                        Option<ImmutableList<OptimizationResult>>.None,
                                        Option<ImmutableList<ResponseAnalysisResult>>.None);

                                    observer.OnNext(new StartSearchStatus(deviceID, connection));

                                    bool exists;
                                    try
                                    {
                                        exists = await device.Exists();
                                    }
                                    catch
                                    {
                                        // A throwing probe closes its connection and rethrows. The
                                        // outer catch then reports SearchFailedStatus, and the
                                        // remaining connections are not tried.
                                        try
                                        {
                                            await connection.Close();
                                        }
                                        catch (Exception e)
                                        {
                                            observer.OnNext(new ConnectionErrorStatus(connection, e));
                                        }
                                        throw;
                                    }

                                    if (exists)
                                    {
                                        observer.OnNext(new DeviceFoundStatus(device));
                                        // Counts every answering device, including ones the
                                        // manager already has.
                                        ++count;
                                    }
                                }

                                try
                                {
                                    // Each connection is closed once all IDs have been tried on
                                    // it. A close failure is reported without stopping the search.
                                    await connection.Close();
                                }
                                catch (Exception e)
                                {
                                    observer.OnNext(new ConnectionErrorStatus(connection, e));
                                }
                            }

                            // Sent only when every connection has been processed without
                            // cancellation or a probe failure.
                            observer.OnNext(new SearchCompleteStatus(count));
                        }
                        catch (Exception e)
                        {
                            observer.OnNext(new SearchFailedStatus(e));
                        }
                        finally
                        {
                            // Always completes the sequence, so the task awaited in Connect
                            // finishes after a failure or an early return.
                            observer.OnCompleted();
                        }
                    });

                return cancel;
            });
        }

        // ===============================================================================================================

        private abstract class ConnectionItem : Structural
        {
            public abstract string Name { get; }
        }

        /// <summary>
        /// Wraps one port name as an entry in the search connection list.
        /// </summary>
        private class SerialPortConnectionItem : ConnectionItem
        {
            public override string Name => Port;

            public string Port { get; }

            /// <summary>
            /// The structure is the port name, so two items for the same port have equal
            /// structures.
            /// </summary>
            public override object Structure => Port;

            public SerialPortConnectionItem(string port)
            {
                Port = port;
            }
        }

        /// <summary>
        /// Base of the progress values that SearchDevices emits. The switch in the Search handler
        /// handles each subclass.
        /// </summary>
        private abstract class SearchStatus {}

        /// <summary>
        /// Sent just before one ID is probed on one connection.
        /// </summary>
        private class StartSearchStatus : SearchStatus
        {
            public string DeviceID { get; }
            public Connection Connection { get; }

            public StartSearchStatus(string deviceID, Connection connection)
            {
                DeviceID = deviceID;
                Connection = connection;
            }
        }

        /// <summary>
        /// Carries an error from opening or closing a connection. The search continues after it,
        /// except when it accompanies a probe failure.
        /// </summary>
        private class ConnectionErrorStatus : SearchStatus
        {
            public Connection Connection { get; }
            public Exception Error { get; }

            public ConnectionErrorStatus(Connection connection, Exception error)
            {
                Connection = connection;
                Error = error;
            }
        }

        /// <summary>
        /// Carries a probe device that answered. It has no name and keeps the connection it was
        /// found on.
        /// </summary>
        private class DeviceFoundStatus : SearchStatus
        {
            public Device Device { get; }

            public DeviceFoundStatus(Device device)
            {
                Device = device;
            }
        }

        /// <summary>
        /// Holds the number of devices that answered during the whole search.
        /// </summary>
        private class SearchCompleteStatus : SearchStatus
        {
            public int Count { get; }

            public SearchCompleteStatus(int count)
            {
                Count = count;
            }
        }

        /// <summary>
        /// Carries the exception that ended the search early.
        /// </summary>
        private class SearchFailedStatus : SearchStatus
        {
            public Exception Error { get; }

            public SearchFailedStatus(Exception error)
            {
                Error = error;
            }
        }
    }
}
