/*
 * Builds a WPF panel that adds wired Cyvira, BASIS and CODA devices on COM ports, either one at a
 * time or by scanning a set of ports, baud rates and device IDs. Connect must run once on the UI
 * thread. It fills the selectors, sets up reactive subscriptions that end when the window closes,
 * and installs the Add and Search handlers as closures over its own locals. A manual add checks
 * the form, probes the device and hands it to the device manager. A search first registers
 * temporary connections and pauses polling. It then shows status objects streamed from
 * SearchDevices on a background task, adds what was found, removes the temporary connections and
 * restores polling.
 */
using Cyvira.Core;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using FlowVision.Model;
using System.Collections.ObjectModel;
using System.Collections.Immutable;

namespace FlowVision.Views.Dialogs
{
    public partial class AddDeviceWired : UserControl
    {
        /// <summary>
        /// Base for entries in the SearchConnections list, giving each entry a display Name
        /// alongside the Structure value required by Structural.
        /// </summary>
        private abstract class ConnectionItem : Structural
        {
            public abstract string Name { get; }
        }

        /// <summary>
        /// Wraps a port name; Name and Structure both return that port string.
        /// </summary>
        private class SerialPortConnectionItem : ConnectionItem
        {
            public override string Name => Port;
            public string Port { get; }
            public override object Structure => Port;
            public SerialPortConnectionItem(string port)
            {
                this.Port = port;
            }
        }

        /// <summary>
        /// List entry for one COM port in the search list. Name and Structure both return the port,
        /// so two entries for the same port have equal Structure values. The search code accepts
        /// only this item type.
        /// </summary>
        private class ModbusConnectionItem : ConnectionItem
        {
            public override string Name => Port;
            public string Port { get; }
            public override object Structure => Port;
            public ModbusConnectionItem(string port)
            {
                this.Port = port;
            }
        }

        /// <summary>
        /// Set by the first Connect call, so a second call throws instead of attaching every
        /// handler twice.
        /// </summary>
        private bool Connected;
        /// <summary>
        /// Created in Connect and given to the Snackbar. Each successful manual add enqueues a
        /// message here with a VIEW action.
        /// </summary>
        private SnackbarMessageQueue MessageQueue;

        public AddDeviceWired()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Connects to the provided manager.
        /// Must be called on the UI thread!
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            // VerifyAccess throws if called from a thread other than the one that owns this
            // control. Every control access below depends on that.
            this.Dispatcher.VerifyAccess();
            if (this.Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            this.Connected = true;

            this.MessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(5));
            this.Snackbar.MessageQueue = this.MessageQueue;

            // One list of type/label pairs feeds both the manual selector and the search selector,
            // and both start on Cyvira.
            var items = new List<Named<DeviceType>> { ObjectUtil.Named(DeviceType.Cyvira, "Cyvira"), ObjectUtil.Named(DeviceType.CODA, "CODA"), ObjectUtil.Named(DeviceType.BASIS, "BASIS") };
            this.DeviceTypeSelector.SetItemsSource(items);
            this.SearchConnectionType.SetItemsSource(items);
            DeviceTypeSelector.SelectedValue = DeviceType.Cyvira;
            SearchConnectionType.SelectedValue = DeviceType.Cyvira;
            // The handlers are attached after the initial selection is set, so ManualTypeSelected
            // and SearchTypeSelected do not run for the starting Cyvira value. They run only when
            // the user changes the type.
            DeviceTypeSelector.SelectionChanged += (sender, e) => ManualTypeSelected();
            SearchConnectionType.SelectionChanged += (sender, e) => SearchTypeSelected();

            this.COMPort.ItemsSource = ModbusConnection.Ports;
            // Holds the chosen port as an Option and starts as None. The handler is attached
            // before the first port is selected below, so that initial selection reaches the
            // signal too. The Add handler reads the port from here, not from the ComboBox.
            Signal<Option<string>> comPortSelection = SignalUtil.Signal(Option<string>.None);
            this.COMPort.SelectionChanged += (sender, e) => comPortSelection.Value = Option.Cast<string>(COMPort.SelectedItem);
            if (ModbusConnection.Ports.Any())
            {
                this.COMPort.SelectedItem = ModbusConnection.Ports.First();
            }

            var bauds = BaudRates.Standard;
            this.BaudRate.ItemsSource = bauds;
            this.BaudRate.SelectedItem = 19200;

            this.SearchConnections.ItemsSource = ModbusConnection.Ports.Select(x => new ModbusConnectionItem(x));
            // Once a second, on the UI thread, the selected ModbusConnectionItems are collected
            // and passed back to SelectedItems.Populate. Disposing on window close stops the timer
            // along with the window.
            WPFUtil.DisposeOnWindowClose(Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOnWPF()
                .Subscribe(_ =>
                {
                    var selection = this.SearchConnections.SelectedItems.OfType<ModbusConnectionItem>().ToList();
                    this.SearchConnections.SelectedItems.Populate(selection);
                }), this);

            // Narrows the baud list to rates already used by manager connections on the chosen
            // port. Example: if COM3 already has a connection at 9600, picking COM3 offers only
            // 9600. With no port, or no connection on that port, the full standard list returns.
            void setBauds(Option<string> comPort, IEnumerable<ModbusConnection> serial)
            {
                if (comPort.HasValue(out var c))
                {
                    var conns = serial.Where(serial => serial.COMPort == c);
                    if (conns.Any())
                    {
                        this.BaudRate.SetItemsSourceRaw(conns.Select(serial => serial.BaudRate));
                        return;
                    }
                }
                this.BaudRate.SetItemsSourceRaw(bauds);
            }
            // Re-runs setBauds whenever the port selection or the manager's connection set
            // changes. CombineLatest fires only after both sources have produced a value.
            WPFUtil.DisposeOnWindowClose(comPortSelection.Values.CombineLatest(
                manager.DeviceManager.ConnectionsChanges.Select(xs => xs.OfType<ModbusConnection>()),
                (selection, serial) => (selection, serial))
                .ObserveOnWPF()
                .Subscribe(x => setBauds(x.selection, x.serial)), this);
            // Fills the baud box right away so it is not empty before the combined stream first
            // emits.
            this.BaudRate.SetItemsSourceRaw(bauds);

            const int firstChar = 65;
            const int numChars = 26;
            // Character codes 65 through 90 cast to char give the one-letter IDs "A" to "Z". The
            // search range selectors below reuse these two constants.
            this.DeviceID.ItemsSource = Enumerable.Range(firstChar, numChars).Select(x => ((char)x).ToString());
            this.DeviceID.SelectedItem = "A";

            // The manual add checks in a fixed order: device type, port, baud rate, name
            // uniqueness, then the type-specific ID. Each failed check shows a message and returns
            // before any connection is created.
            this.Add.ClickWait(async () =>
            {
                var name = this.DeviceName.Text;
                // A blank or whitespace-only name becomes None. Only a real name is checked for
                // duplicates below.
                Option<string> device_name = string.IsNullOrWhiteSpace(name) ? Option<string>.None : name;
                var deviceID = string.Empty;
                var modbusID = 0;
                DeviceType deviceType;
                if (this.DeviceTypeSelector.SelectedValue is DeviceType selVal)
                {
                    deviceType = selVal;
                }
                else
                {
                    manager.MessageManager.ShowOK("Must select Device Type.", "Message");
                    return;
                }
                string comPort;

                var comPortOption = comPortSelection.Value;
                if (!comPortOption.HasValue(out comPort))
                {
                    manager.MessageManager.ShowOK("Must select COM Port.", "Message");
                    return;
                }
                int baudRate;
                if (this.BaudRate.SelectedItem is int selItem)
                {
                    baudRate = selItem;
                }
                else
                {
                    manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                    return;
                }
                if (device_name.HasValue(out var name_val)) {
                    // A name is compared with NameOrDefault of every device the manager holds,
                    // whatever its connection.
                    if(manager.DeviceManager.Devices.Select(x => x.Value.NameOrDefault).Contains(name_val))
                    {
                        manager.MessageManager.ShowOK("Device with that name already exists.", "Message");
                        return;
                    }
                }
                // For Cyvira the letter ID must be unique among all managed devices, not just
                // those on the same port.
                if (deviceType == DeviceType.Cyvira)
                {
                    if (this.DeviceID.SelectedItem is not string)
                    {
                        manager.MessageManager.ShowOK("Must select Device ID.", "Message");
                        return;
                    }
                    deviceID = (this.DeviceID.SelectedItem).ToString();
                    if (manager.DeviceManager.Devices.Select(x => x.Value.DeviceID).Contains(deviceID))
                    {
                        manager.MessageManager.ShowOK("Device with that ID already exists.", "Message");
                        return;
                    }
                }
                // BASIS uses the same letter-ID rule as Cyvira: the ID is compared against
                // DeviceID of every managed device.
                if (deviceType == DeviceType.BASIS)
                {
                    if (this.DeviceID.SelectedItem is not string)
                    {
                        manager.MessageManager.ShowOK("Must select Device ID.", "Message");
                        return;
                    }
                    deviceID = (this.DeviceID.SelectedItem).ToString();
                    if (manager.DeviceManager.Devices.Select(x => x.Value.DeviceID).Contains(deviceID))
                    {
                        manager.MessageManager.ShowOK("Device with that ID already exists.", "Message");
                        return;
                    }
                }
                // For CODA the ID comes from the ModbusID text box. Only an integer parse is
                // required here, and PreviewModbusText limits typing to digits.
                if (deviceType == DeviceType.CODA)
                {
                    if (!int.TryParse(ModbusID.Text, out var IDval))
                    {
                        manager.MessageManager.ShowOK("Must select valid Modbus Device ID between 1-247", "Message");
                        return;
                    }
                    modbusID = IDval;
                }

                try
                {
                    // The new ModbusConnection goes to FindSimilarOrKeep, and the connection it
                    // returns is used for the probe and the device.
                    var connection = manager.DeviceManager.FindSimilarOrKeep(new ModbusConnection(comPort, baudRate));
                    if(deviceType == DeviceType.Cyvira)
                    {
                        var device = new Device(device_name, deviceID, connection);
                        var exists = await device.Exists();
                        // If the probe fails and the user declines, the connection is closed only
                        // when the manager does not hold it. A connection other devices already
                        // use stays open.
                        if (!exists && !manager.MessageManager.ShowYesNo("No device detected. Add anyway?", "Confirm").Yes)
                        {
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        // Any exception from probing or adding in this try reaches the catch below
                        // and is shown as "Failed to add Device."
                        await manager.DeviceManager.Add(device);
                        this.MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            App.Current.MainWindow.Toolbox.TryForceOnView(device);
                            App.Current.MainWindow.StateManager.CloseLeftDrawer();
                        });
                    }
                    else if(deviceType == DeviceType.BASIS)
                    {
                        var selID = this.DeviceID.SelectedItem.ToString();
                        var device = new BASISDevice(device_name, selID, connection);
                        var exists = await device.Exists();
                        if (!exists && !manager.MessageManager.ShowYesNo("No BASIS device detected. Add anyway?", "Confirm").Yes)
                        {
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        // After the probe, the Modbus ID is read over ASCII using the first
                        // character of the letter ID. The text after the first '=' in the reply
                        // becomes ModbusID; for example "x=12" gives 12. A reply without '=' or
                        // with a non-numeric value throws, and the catch below shows the error.
                        var reply = await ((Cyvira.Core.Commands.ManufactureInfo)device.ManufactureInfo).ReadModbusIDViaASCII.Run(selID[0]);
                        device.ModbusID = Convert.ToInt32(reply.Split('=')[1]);
                        await manager.DeviceManager.Add(device);
                        this.MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            App.Current.MainWindow.Toolbox.TryForceOnView(device);
                            App.Current.MainWindow.StateManager.CloseLeftDrawer();
                        });
                    }
                    else if (deviceType == DeviceType.CODA)
                    {
                        // Devices sharing this connection are matched by connection Name. A BASIS
                        // with the same ModbusID, or a CODA whose DeviceID string equals modbusID
                        // as text, blocks the add. For example, 5 collides with an existing CODA
                        // "5".
                        var conns = manager.DeviceManager.Devices.Where(x => x.Value.Connection.Name == connection.Name);
                        if (conns.Any())
                        {
                            if(conns.Where(x => x.Value.Type == DeviceType.BASIS).Any(x => ((BASISDevice)x.Value).ModbusID == modbusID) || conns.Where(x => x.Value.Type == DeviceType.CODA).Any(x => ((CODADevice)x.Value).DeviceID == modbusID.ToString()))
                            {
                                manager.MessageManager.ShowOK("Device with that Modbus ID already exists on this connection.", "Message");
                                return;
                            }
                        }
                        
                        var device = new CODADevice(device_name, ModbusID.Text, connection);
                        var exists = await device.Exists();
                        if (!exists && !manager.MessageManager.ShowYesNo("No CODA device detected. Add anyway?", "Confirm").Yes)
                        {
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        await manager.DeviceManager.Add(device);
                        // In this handler only the CODA path starts polling for the new device,
                        // right after it is added.
                        await device.StartPolling(true);
                        this.MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            App.Current.MainWindow.Toolbox.TryForceOnView(device);
                            App.Current.MainWindow.StateManager.CloseLeftDrawer();
                        });
                    }
                    else
                    {
                        // Only reached for a DeviceType other than the three above; the catch
                        // shows the message.
                        throw new Exception($"Unexpected Connection Type ({deviceType}).");
                    }
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to add Device."), "Message");
                }
            });

            // For a CODA search, shows the Modbus ID panel and hides the letter-ID panel and the
            // end-baud controls, because a CODA search uses a single baud rate. Other types show
            // the reverse.
            void SearchTypeSelected()
            {
                SearchPanelASCII.Visibility = ((DeviceType)SearchConnectionType.SelectedValue) == DeviceType.CODA ? Visibility.Collapsed : Visibility.Visible;
                SearchPanelModbus.Visibility = ((DeviceType)SearchConnectionType.SelectedValue) == DeviceType.CODA ? Visibility.Visible : Visibility.Collapsed;
                SearchBaudRateEnd.Visibility = ((DeviceType)SearchConnectionType.SelectedValue) == DeviceType.CODA ? Visibility.Collapsed : Visibility.Visible;
                SearchBaudToLabel.Visibility = ((DeviceType)SearchConnectionType.SelectedValue) == DeviceType.CODA ? Visibility.Collapsed : Visibility.Visible;
            }

            // CODA devices take a numeric Modbus ID from a text box; the other types use the
            // letter ComboBox.
            void ManualTypeSelected()
            {
                DeviceID.Visibility = ((DeviceType)DeviceTypeSelector.SelectedValue) == DeviceType.CODA ? Visibility.Collapsed : Visibility.Visible;
                ModbusID.Visibility = ((DeviceType)DeviceTypeSelector.SelectedValue) == DeviceType.CODA ? Visibility.Visible : Visibility.Collapsed;
            }

            this.SearchDeviceIDStart.ItemsSource = Enumerable.Range(firstChar, numChars).Select(x => ((char)x).ToString());
            this.SearchDeviceIDEnd.ItemsSource = Enumerable.Range(firstChar, numChars).Select(x => ((char)x).ToString());

            this.SearchDeviceIDStart.SelectedItem = "A";
            this.SearchDeviceIDEnd.SelectedItem = "Z";

            this.SearchBaudRateStart.ItemsSource = bauds;
            this.SearchBaudRateEnd.ItemsSource = bauds;
            this.SearchBaudRateStart.SelectedItem = 19200;
            this.SearchBaudRateEnd.SelectedItem = 115200;

            // Shared with the Cancel handler. Each search replaces both, and because the lambdas
            // capture the variables, Cancel always acts on the current search.
            IDisposable searchSub = Disposable.Empty;
            var completionSource = new TaskCompletionSource<Unit>();
            this.Search.ClickWait(async () =>
            {
                // These live outside the try so the finally can add whatever was found and remove
                // whatever connections were registered. On an early return both are still empty
                // and cleanup does nothing to them.
                var connections = ImmutableList<Connection>.Empty;
                var foundDevices = ImmutableList<IDevice>.Empty;
                // Polling is saved before anything changes, and the cleanup restores this value
                // instead of simply turning polling on.
                var originalPolling = manager.DeviceManager.Polling.Value;
                try
                {
                    if(SearchConnectionType.SelectedValue is not DeviceType searchType)
                    {
                        manager.MessageManager.ShowOK("Must select type of device to search for.", "Message");
                        return;
                    }
                    var startBaud = 0;
                    var endBaud = 0;

                    // A CODA search reads only the start baud box and uses it as both ends of the
                    // range.
                    if (searchType == DeviceType.CODA)
                    {
                        if (SearchBaudRateStart.SelectedItem is not int bVal)
                        {
                            manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                            return;
                        }
                        startBaud = bVal;
                        endBaud = bVal;
                    }
                    else
                    {
                        if (SearchBaudRateStart.SelectedItem is not int bValS)
                        {
                            manager.MessageManager.ShowOK("Must select Start Baud Rate.", "Message");
                            return;
                        }
                        if (SearchBaudRateEnd.SelectedItem is not int bValE)
                        {
                            manager.MessageManager.ShowOK("Must select End Baud Rate.", "Message");
                            return;
                        }
                        startBaud = bValS;
                        endBaud = bValE;
                    }

                    if(endBaud < startBaud)
                    {
                        manager.MessageManager.ShowOK("Ending Baud Rate must be higher than or equal to the starting Baud Rate.", "Message");
                        return;
                    }

                    // The first list item's type decides how the list is read. Only
                    // ModbusConnectionItem is handled; anything else throws and the catch shows
                    // it.
                    var itemType = SearchConnections.Items.GetItemAt(0).GetType();
                    if (itemType == typeof(ModbusConnectionItem))
                    {
                        // Slices the standard list from the start rate's index to the end rate's
                        // index, inclusive. Example: with 9600, 19200, 38400 in order, picking
                        // 9600 to 38400 yields all three. Each selected port is then paired with
                        // every rate, so two ports and three rates give six connections.
                        var BaudArray = bauds[Array.IndexOf(bauds, startBaud)..(Array.IndexOf(bauds, endBaud) + 1)];
                        Collection<ModbusConnection> connectionColl = new Collection<ModbusConnection>();
                        foreach (var item in this.SearchConnections.SelectedItems)
                        {
                            if (item != null)
                            { 
                                if(item is ModbusConnectionItem)
                                {
                                    var con = item as ModbusConnectionItem;
                                    foreach(var bItem in BaudArray)
                                    {
                                        connectionColl.Add(new ModbusConnection(con.Port, bItem));
                                    }
                                }
                            }
                        }
                        connections = connectionColl.Cast<Connection>().ToImmutableList();
                    }
                    else
                    {
                        throw new Exception($"Unexpected Connection Type ({itemType.Name}).");
                    }
                    if (!connections.Any())
                    {
                        manager.MessageManager.ShowOK("Must select at least one connection.", "Message");
                        return;
                    }
                    // Each candidate is registered with the manager as an extra connection. It is
                    // then replaced by the instance FindSimilar returns, and RequireValue throws
                    // with the connection name if none is found. From here on the search and
                    // cleanup use the manager's instances. Any later return still reaches the
                    // finally, which removes these connections.
                    foreach (var connection in connections)
                    {
                        await manager.DeviceManager.AddExtraConnection(connection);
                    }
                    connections = connections.Select(x => (x, manager.DeviceManager.FindSimilar(x)))
                            .Select(x => x.Item2.RequireValue($"Failed to locate Connection ({x.Item1.Name}) after adding."))
                            .ToImmutableList();

                    var start = string.Empty;
                    var end = string.Empty;

                    if(searchType == DeviceType.CODA)
                    {
                        // Modbus IDs must parse and fall within 1 to 247 at each end.
                        if (!int.TryParse(this.SearchModbusIDStart.Text, out var modStart) || modStart < 1 || modStart > 247)
                        {
                            manager.MessageManager.ShowOK("Starting Modbus ID must be between 1-247", "Message");
                            return;
                        }

                        if (!int.TryParse(this.SearchModbusIDEnd.Text, out var modEnd) || modEnd < 1 || modEnd > 247)
                        {
                            manager.MessageManager.ShowOK("Ending Modbus ID must be between 1-247", "Message");
                            return;
                        }
                        start = modStart.ToString();
                        end = modEnd.ToString();
                    }
                    else
                    {
                        if(SearchDeviceIDStart.SelectedItem is not string strStart)
                        {
                            manager.MessageManager.ShowOK($"Must select Start Device ID.", "Message");
                            return;
                        }
                        if (SearchDeviceIDEnd.SelectedItem is not string strEnd)
                        {
                            manager.MessageManager.ShowOK($"Must select End Device ID.", "Message");
                            return;
                        }
                        start = strStart;
                        end = strEnd;
                        // The letter IDs are expected to be single characters, so comparing the
                        // first characters compares the whole IDs. A start after the end, such as
                        // "D" to "B", is rejected.
                        if (start.Length != 1 || end.Length != 1)
                        {
                            throw new Exception($"Expected Start/End Device ID to be single characters.");
                        }
                        if (start[0] > end[0])
                        {
                            manager.MessageManager.ShowOK("Device ID range cannot be empty.", "Message");
                            return;
                        }
                    }

                    var deviceIDs = ImmutableList<string>.Empty;
                    if (searchType == DeviceType.CODA)
                    {
                        // Builds the inclusive numeric range; for example 3 to 5 gives "3", "4",
                        // "5".
                        var startVal = int.Parse(start);
                        var count = int.Parse(end) - startVal + 1;
                        var range = Enumerable.Range(startVal, count);
                        deviceIDs = range.Select(x => x.ToString()).ToImmutableList();
                    }
                    else
                    {
                        // Characters widen to int for Enumerable.Range and are cast back, so "A"
                        // to "C" gives "A", "B", "C".
                        deviceIDs = Enumerable.Range(start[0], (end[0] - start[0] + 1)).Select(x => ((char)x).ToString()).ToImmutableList();
                    }
                    // The user is asked about the polling interruption only when devices already
                    // exist. Declining returns through the finally, which removes the extra
                    // connections.
                    if (manager.DeviceManager.Devices.Any() &&
                        !manager.MessageManager.ShowYesNo("Performing a search will temporarily interrupt polling of existing devices. Continue?", "Message").Yes)
                    {
                        return;
                    }

                    // Polling is turned off for the whole scan, and the finally restores it.
                    manager.DeviceManager.Polling.Value = false;
                    var searchCount = 0;
                    // A fresh completion source for each search. It completes either when the
                    // status stream ends or when Cancel is clicked.
                    completionSource = new TaskCompletionSource<Unit>();
                    // Each status is handled in an async step, and Concat runs those steps one
                    // after another in arrival order. The delays after each step therefore set the
                    // pace at which messages are shown, for example three seconds after a found
                    // device. Statuses arrive on a background thread, so text updates go through
                    // the Dispatcher.
                    searchSub = SearchDevices(deviceIDs, connections, searchType)
                        .Select(status => Observable.FromAsync(async () =>
                        {
                            switch (status)
                            {
                                case StartSearchStatus start:
                                    await this.Dispatcher.InvokeAsync(() => this.SearchStatusText.Text = $"Checking {start.DeviceID} on {start.Connection.Name}...");
                                    await Task.Delay(50);
                                    break;
                                case ConnectionErrorStatus connectionError:
                                    await this.Dispatcher.InvokeAsync(() => this.SearchStatusText.Text = connectionError.Error.CombinedMessage($"Failed to open {connectionError.Connection.Name}:"));
                                    await Task.Delay(TimeSpan.FromSeconds(3));
                                    break;
                                case DeviceFoundStatus found:
                                    // Devices the manager already has are skipped. They are not
                                    // counted or collected, even though the search itself counted
                                    // them.
                                    if (manager.DeviceManager.FindSimilar(found.Device).HasValue(out _))
                                        break;
                                    ++searchCount;
                                    // Found devices are only collected here. They are added to the
                                    // manager in the finally, after the scan ends or is cancelled.
                                    foundDevices = foundDevices.Add(found.Device);
                                    await this.Dispatcher.InvokeAsync(() => this.SearchStatusText.Text = $"Added Device {found.Device.DeviceID} on {found.Device.Connection.Name}...");
                                    await Task.Delay(TimeSpan.FromSeconds(3));
                                    break;
                                case SearchCompleteStatus _:
                                    await this.Dispatcher.InvokeAsync(() => this.SearchStatusText.Text = $"Search complete. Added {searchCount} new devices.");
                                    break;
                                case SearchFailedStatus failed:
                                    await this.Dispatcher.InvokeAsync(() => this.SearchStatusText.Text = $"Search failed: {failed.Error.Message}");
                                    break;
                            }
                            return Unit.Default;
                        }))
                        .Concat()
                        .Subscribe(_ => { }, () => completionSource.TrySetResult(Unit.Default));

                    // Cancel is visible only while the handler waits for the search to finish.
                    this.CancelSearch.Visibility = Visibility.Visible;
                    await completionSource.Task;
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to search for Devices."), "Message");
                }
                finally
                {
                    try
                    {
                        // Cleanup runs off the UI thread. It adds found devices with ShowOnAdd
                        // turned off, drops the temporary search connections, closes those the
                        // manager no longer holds, and restores polling. Any exception from it is
                        // shown, and the button always comes back.
                        await Task.Run(async () =>
                        {
                            try
                            {
                                manager.DeviceManager.ShowOnAdd.Value = false;
                                foreach (var foundDevice in foundDevices)
                                {
                                    await manager.DeviceManager.Add(foundDevice);
                                    if(foundDevice is CODADevice cd)
                                    {
                                        await cd.StartPolling(true);
                                    }
                                }
                                foreach (var connection in connections)
                                {
                                    await manager.DeviceManager.RemoveExtraConnection(connection);
                                }
                                foreach (var connection in connections.Where(x => !manager.DeviceManager.Connections.Contains(x)))
                                {
                                    await connection.Close();
                                }
                            }
                            finally
                            {
                                // ShowOnAdd and polling are restored even if adding or closing
                                // throws partway.
                                manager.DeviceManager.ShowOnAdd.Value = true;
                                manager.DeviceManager.Polling.Value = originalPolling;
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to finish search."), "Message");
                    }
                    // Runs after the awaited cleanup in the UI context, so setting Visibility here
                    // is allowed.
                    this.CancelSearch.Visibility = Visibility.Collapsed;
                }
            });
            // Disposing the subscription cancels the token SearchDevices checks before each ID.
            // Completing the source ends the Search handler's wait, so its finally adds devices
            // found so far and restores polling. The null guard and TrySetResult keep a repeat
            // click harmless.
            this.CancelSearch.Click += (sender, e) =>
            {
                this.SearchStatusText.Text = "Canceled";
                searchSub?.Dispose();
                searchSub = null;
                completionSource.TrySetResult(Unit.Default);
            };
        }

        /// <summary>
        /// Toggles a list item's selection on each click, so items can be selected and deselected
        /// one at a time.
        /// </summary>
        private void ConnectionItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item)
            {
                item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// Runs the scan on a thread-pool task and reports progress as SearchStatus objects, ending
        /// with OnCompleted in every case. Disposing the subscription cancels the returned
        /// CancellationDisposable, which stops the scan at the next ID check. A probe already in
        /// progress finishes first.
        /// </summary>
        private static IObservable<SearchStatus> SearchDevices(ImmutableList<string> deviceIDs, ImmutableList<Connection> connections, DeviceType searchType) => Observable.Create<SearchStatus>(observer =>
        {
            var disposable = new CancellationDisposable();
            Task.Run(async () =>
            {
                try
                {
                    var count = 0;
                    foreach (var connection in connections)
                    {
                        try
                        {
                            // A port that cannot be opened is reported, and the scan moves to the
                            // next connection without trying any IDs on it.
                            await connection.EnsureOpen();
                        }
                        catch (Exception e)
                        {
                            observer.OnNext(new ConnectionErrorStatus(connection, e));
                            continue;
                        }
                        foreach (var id in deviceIDs)
                        {
                            if (disposable.Token.IsCancellationRequested)
                            {
                                return;
                            }
                            // Each ID gets a StartSearchStatus before its probe and a
                            // DeviceFoundStatus when the probe succeeds. The count includes
                            // devices the manager already knows.
                            switch (searchType)
                            {
                                case DeviceType.Cyvira:
                                {
                                    var device = new Device(default, id, connection);
                                    observer.OnNext(new StartSearchStatus(id, connection));
                                    if (await device.Exists())
                                    {
                                        observer.OnNext(new DeviceFoundStatus(device));
                                        count++;
                                    }
                                    break;
                                }
                                case DeviceType.BASIS:
                                {
                                    var device = new BASISDevice(default, id, connection);
                                    observer.OnNext(new StartSearchStatus(id, connection));
                                    if (await device.Exists())
                                    {
                                        // As in the manual add, the Modbus ID is read over ASCII.
                                        device.ModbusID = Convert.ToInt32((await ((Cyvira.Core.Commands.ManufactureInfo)device.ManufactureInfo).ReadModbusIDViaASCII.Run(id[0])).Split('=')[1]);
                                        observer.OnNext(new DeviceFoundStatus(device));
                                        count++;
                                    }
                                    break;
                                }
                                case DeviceType.CODA:
                                {
                                    // IDs that do not parse as integers are skipped without any
                                    // status.
                                    if (int.TryParse(id, out int IDout))
                                    {
                                        var device = new CODADevice(default, IDout.ToString(), connection);
                                        observer.OnNext(new StartSearchStatus(id, connection));
                                        if (await device.Exists())
                                        {
                                            observer.OnNext(new DeviceFoundStatus(device));
                                            count++;
                                        }
                                    }                                          
                                    break;
                                }
                                default:
                                {
                                    // An unknown type reports a failure for each ID, but the loop
                                    // keeps going.
                                    observer.OnNext(new SearchFailedStatus(new Exception("Unknown device search type.")));
                                    break;
                                }
                            }
                        }
                        // Each connection is closed after all its IDs are tried. A close error is
                        // reported as a connection error, and the scan continues.
                        try
                        {
                            await connection.Close();
                        }
                        catch (Exception e)
                        {
                            observer.OnNext(new ConnectionErrorStatus(connection, e));
                        }
                    }
                    // Reached only if the loop finished without cancellation. Any exception not
                    // caught per connection becomes a SearchFailedStatus instead.
                    observer.OnNext(new SearchCompleteStatus(count));
                }
                catch (Exception e)
                {
                    observer.OnNext(new SearchFailedStatus(e));
                }
                finally
                {
                    observer.OnCompleted();
                }
            });
            return disposable;
        });

        /// <summary>
        /// Base for the progress messages SearchDevices emits; the Search handler switches on the
        /// concrete type.
        /// </summary>
        private abstract class SearchStatus { }

        /// <summary>
        /// Emitted before each probe with the ID and connection being checked.
        /// </summary>
        private class StartSearchStatus : SearchStatus
        {
            public string DeviceID { get; }
            public Connection Connection { get; }
            public StartSearchStatus(string deviceID, Connection connection)
            {
                this.DeviceID = deviceID;
                this.Connection = connection;
            }
        }

        /// <summary>
        /// Emitted when a connection fails to open or close; the scan goes on.
        /// </summary>
        private class ConnectionErrorStatus : SearchStatus
        {
            public Connection Connection { get; }
            public Exception Error { get; }
            public ConnectionErrorStatus(Connection connection, Exception error)
            {
                this.Connection = connection;
                this.Error = error;
            }
        }
        /// <summary>
        /// Carries a device that answered its probe.
        /// </summary>
        private class DeviceFoundStatus : SearchStatus
        {
            public IDevice Device { get; }
            public DeviceFoundStatus(IDevice device)
            {
                this.Device = device;
            }
        }
        /// <summary>
        /// Marks the end of a full scan with the number of devices that answered.
        /// </summary>
        private class SearchCompleteStatus : SearchStatus
        {
            public int Count { get; }
            public SearchCompleteStatus(int count)
            {
                this.Count = count;
            }
        }
        /// <summary>
        /// Carries the exception that stopped the scan, or an unknown-type error.
        /// </summary>
        private class SearchFailedStatus : SearchStatus
        {
            public Exception Error { get; }
            public SearchFailedStatus(Exception error)
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Marking the event as handled discards the typed text, so only input the check below
        /// accepts reaches the Modbus ID boxes.
        /// </summary>
        private void PreviewModbusText(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsModbusIDAllowed(e.Text);
        }

        /// <summary>
        /// Matches any character other than a digit, so "7" passes and "a" or "-" is blocked.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9]");
        private static bool IsModbusIDAllowed(string text)
        {
            return !_regex.IsMatch(text);
        }
    }
}
