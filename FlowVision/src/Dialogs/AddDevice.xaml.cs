/*
 * Builds a dialog that adds Cyvira, BASIS and CODA devices to an application manager, either one
 * at a time or by scanning serial ports. Connect must be called once, on the UI thread, after
 * construction; it fills the selectors, wires the event handlers and Rx subscriptions, and hands
 * the subscriptions to DisposeOnWindowClose. The Add path validates the form, resolves a
 * connection through the device manager, probes the device and registers it. The Search path
 * builds port-and-baud connections, lends them to the manager, feeds IDs to SearchDevices and
 * shows each status in order. It then registers the finds and returns polling and connections to
 * their prior state.
 */
using Cyvira.Core.Timing;
using Cyvira.WPF.Util;
using FlowVision.Model;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvira.Core.Commands.BASIS;
using Cyvira.Core.Commands.CODA;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for AddDevice.xaml
    /// </summary>
    public partial class AddDevice : Window
    {
        public AddDevice()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Base for entries in the search connection list, exposing the text shown for each entry.
        /// </summary>
        abstract class ConnectionItem : Structural
        {
            public abstract string Name { get; }
        }

        /// <summary>
        /// Connection entry built from a serial port name; both Name and Structure return that port
        /// name.
        /// </summary>
        class SerialPortConnectionItem : ConnectionItem
        {
            public override string Name => Port;
            public string Port { get; }

            public override object Structure => Port;

            public SerialPortConnectionItem(string port)
            {
                Port = port;
            }
        }

        /// <summary>
        /// The entry type the search list is filled with and the only one the search handler
        /// accepts; its Name and Structure are both the port name.
        /// </summary>
        class ModbusConnectionItem : ConnectionItem
        {
            public override string Name => Port;
            public string Port { get; }

            public override object Structure => Port;

            public ModbusConnectionItem(string port)
            {
                Port = port;
            }
        }

        /// <summary>
        /// Set by the first Connect call, so a second call throws instead of wiring every handler
        /// twice.
        /// </summary>
        bool Connected = false;
        /// <summary>
        /// Created in Connect and used for the success snackbars with their VIEW action.
        /// </summary>
        SnackbarMessageQueue MessageQueue;
        /// <summary>
        /// Wires the whole dialog to the given manager; Dispatcher.VerifyAccess makes it throw when
        /// called off the window's own thread.
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            Dispatcher.VerifyAccess();
            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;

            // Each snackbar message stays up for five seconds.
            MessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(5));
            Snackbar.MessageQueue = MessageQueue;

            // The same three named device types feed both the Add tab and the Search tab
            // selectors, and SelectedValue on each is the DeviceType itself.
            var types = new[]
            {
                ObjectUtil.Named(DeviceType.Cyvira, "Cyvira"),
                ObjectUtil.Named(DeviceType.CODA, "CODA"),
                ObjectUtil.Named(DeviceType.BASIS, "BASIS"),
            };
            DeviceTypeSelector.SetItemsSource(types);
            SearchConnectionType.SetItemsSource(types);

            CloseButton.Click += (_, __) => Close();
            Cancel.Click += (_, __) => Close();

            var startSelectLabelsOpacity = SignalUtil.Signal(Option<Type>.None);

            // Both tabs default to Cyvira. The SelectionChanged handlers are attached after this,
            // so they do not run for this initial value, and the controls keep their XAML
            // visibility until the user changes the type.
            DeviceTypeSelector.SelectedValue = DeviceType.Cyvira;
            SearchConnectionType.SelectedValue = DeviceType.Cyvira;

            // CODA devices are addressed by a numeric Modbus ID typed into ModbusID, the other
            // types by a letter chosen in DeviceID, so only one of the two is visible.
            DeviceTypeSelector.SelectionChanged += (_, __) =>
            {
                var type = (DeviceType)DeviceTypeSelector.SelectedValue;
                DeviceID.Visibility = type == DeviceType.CODA ? Visibility.Hidden : Visibility.Visible;
                ModbusID.Visibility = type == DeviceType.CODA ? Visibility.Visible : Visibility.Hidden;
            };
            // For CODA the search shows the Modbus ID panel and hides the end baud controls,
            // because a CODA search only uses the start baud rate.
            SearchConnectionType.SelectionChanged += (_, __) =>
            {
                var type = (DeviceType)SearchConnectionType.SelectedValue;
                SearchPanelASCII.Visibility = type == DeviceType.CODA ? Visibility.Hidden : Visibility.Visible;
                SearchPanelModbus.Visibility = type == DeviceType.CODA ? Visibility.Visible : Visibility.Hidden;
                SearchBaudRateEnd.Visibility = type == DeviceType.CODA ? Visibility.Hidden : Visibility.Visible;
                SearchBaudToLabel.Visibility = type == DeviceType.CODA ? Visibility.Hidden : Visibility.Visible;
            };

            COMPort.ItemsSource = ModbusConnection.Ports;
            // Holds the current COM port choice as an Option; the Add handler reads it and the
            // baud filter below observes it.
            var comPortSelection = SignalUtil.Signal(Option<string>.None);
            COMPort.SelectionChanged += (_, __) => comPortSelection.Value = Option.Cast<string>(COMPort.SelectedItem);
            // Selecting the first port after the handler is attached pushes it into
            // comPortSelection; with no ports the signal stays None and Add refuses to run.
            if (ModbusConnection.Ports.Any())
            {
                COMPort.SelectedItem = ModbusConnection.Ports.First();
            }

            var successColor = App.Current.TryFindResource("CyviraSuccess") as System.Windows.Media.Brush;
            var primaryColor = App.Current.TryFindResource("CyviraPrimary") as System.Windows.Media.Brush;

            // 19200 is preselected on the Add tab; the filter below may replace this list.
            var bauds = BaudRates.Standard;
            BaudRate.ItemsSource = bauds;
            BaudRate.SelectedItem = 19200;

            // One search entry per known port; the Search handler checks that the first item is a
            // ModbusConnectionItem.
            SearchConnections.ItemsSource = ModbusConnection.Ports.Select(x => new ModbusConnectionItem(x));

            // Scroll through selected items to mark them all selected
            Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOnWPF()
                .Subscribe(_ => {
                    // Each second, the selected ModbusConnectionItems are copied into a list and
                    // handed back to Populate; DisposeOnWindowClose ends the timer along with the
                    // window.
                    var selected = SearchConnections.SelectedItems.OfType<ModbusConnectionItem>().ToList();
                    if (selected != null)
                    {
                        SearchConnections.SelectedItems.Populate(selected);
                    }
                })
                .DisposeOnWindowClose(this);

            // Restricts the Add tab's baud choices to those already used on the chosen port by the
            // manager's connections. For example, if the manager holds COM3 at 9600 and COM3 is
            // picked, the list becomes just 9600; for a port with no connection, or no port, the
            // standard list returns. CombineLatest waits until both sources have produced a value.
            comPortSelection.Values
                .CombineLatest(manager.DeviceManager.ConnectionsChanges.Select(xs => xs.OfType<ModbusConnection>()), (selection, serial) => (selection, serial))
                .ObserveOnWPF()
                .Subscribe(x =>
                {
                    if (x.selection.HasValue(out var comPort))
                    {
                        var available = x.serial.Where(c => c.COMPort == comPort);
                        if (available.Any())
                        {
                            BaudRate.SetItemsSourceRaw(available.Select(e => e.BaudRate));
                            return;
                        }
                    }
                    BaudRate.SetItemsSourceRaw(bauds);
                })
                .DisposeOnWindowClose(this);

            // Gives the Add tab its standard baud list at once, without waiting for the combined
            // stream above to emit.
            BaudRate.SetItemsSourceRaw(bauds);
            // Letter IDs A through Z: Range starts at the code of 'A' (65) and runs over 26
            // values, each cast back to a one-character string.
            DeviceID.ItemsSource = Enumerable.Range('A', 26).Select(x => ((char)x).ToString());
            DeviceID.SelectedItem = "A";
            // Add runs its checks in order and stops at the first failure with a message: device
            // type, COM port, baud rate, unique name, then the ID rules for the chosen type.
            Add.ClickWait(async () =>
            {
                var name = DeviceName.Text;
                // A blank or whitespace name becomes None, which skips the name-uniqueness check
                // below.
                var deviceName = string.IsNullOrWhiteSpace(name) ? Option<string>.None : name;
                var deviceID = string.Empty;
                var modbusID = 0;
                // The empty if-blocks only bind the pattern variables (deviceType, comPort,
                // selectedBaudRate) used further down; the else branch handles the missing value.
                if (DeviceTypeSelector.SelectedValue is DeviceType deviceType) { }
                else
                {
                    manager.MessageManager.ShowOK("Must select Device Type.", "Message");
                    return;
                }
                if (comPortSelection.Value.HasValue(out var comPort)) { } else
                {
                    manager.MessageManager.ShowOK("Must select COM Port.", "Message");
                    return;
                }
                if (BaudRate.SelectedItem is int selectedBaudRate) { }
                else
                {
                    manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                    return;
                }
                // Names are compared against each existing device's NameOrDefault, so a name equal
                // to another device's default name is also rejected.
                if (deviceName.HasValue(out var value) && manager.DeviceManager.Devices.Select(x => x.Value.NameOrDefault).Contains(value))
                {
                    manager.MessageManager.ShowOK("Device with that name already exists.", "Message");
                    return;
                }
                // Cyvira and BASIS share the letter-ID rule: an ID must be picked and must not
                // match the DeviceID of any registered device, whatever its type or connection.
                if (deviceType == DeviceType.Cyvira)
                {
                    if (DeviceID.SelectedItem is string) { } else
                    {
                        manager.MessageManager.ShowOK("Must select Device ID.", "Message");
                        return;
                    }
                    deviceID = DeviceID.SelectedItem.ToString();
                    if (manager.DeviceManager.Devices.Select(x => x.Value.DeviceID).Contains(deviceID))
                    {
                        manager.MessageManager.ShowOK("Device with that ID already exists.", "Message");
                        return;
                    }
                }
                if (deviceType == DeviceType.BASIS)
                {
                    if (DeviceID.SelectedItem is string) { } else
                    {
                        manager.MessageManager.ShowOK("Must select Device ID.", "Message");
                        return;
                    }
                    deviceID = DeviceID.SelectedItem.ToString();
                    if (manager.DeviceManager.Devices.Select(x => x.Value.DeviceID).Contains(deviceID))
                    {
                        manager.MessageManager.ShowOK("Device with that ID already exists.", "Message");
                        return;
                    }
                }
                // CODA IDs come from free text; a non-numeric entry is refused here, and the
                // parsed value is used for the collision check on the connection.
                if (deviceType == DeviceType.CODA)
                {
                    if (int.TryParse(ModbusID.Text, out var mID) == false) { 
                        manager.MessageManager.ShowOK("Must select valid Modbus Device ID between 1-247", "Message");
                        return;
                    }
                    modbusID = mID;
                }
                try
                {
                    // FindSimilarOrKeep lets the device use a connection the manager already holds
                    // for the same port and baud, or else keeps this new one. Exceptions from here
                    // to the end of the try, including failed probes, are shown as a single
                    // message.
                    var connection = manager.DeviceManager.FindSimilarOrKeep(new ModbusConnection(comPort, selectedBaudRate));

                    if (deviceType == DeviceType.Cyvira)
                    {
                        var device = new Device(deviceName, deviceID, connection);
                        // Exists probes the hardware; the user may still choose to add a device
                        // that did not answer.
                        var exists = await device.Exists();
                        if (exists == false && !manager.MessageManager.ShowYesNo("No device detected. Add anyway?", "Confirm").Yes)
                        {
                            // When the user declines, the connection is closed only if the manager
                            // does not list it, so a connection shared with registered devices
                            // stays open.
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        await manager.DeviceManager.Add(device);
                        // The snackbar's VIEW action brings the new device into view in the main
                        // window, closes its left drawer and closes this dialog; otherwise the
                        // dialog stays open for further adds.
                        MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            (App.Current.MainWindow as MainWindow)?.Toolbox.TryForceOnView(device);
                            (App.Current.MainWindow as MainWindow)?.StateManager.CloseLeftDrawer();
                            Close();
                        });
                    }
                    else if (deviceType == DeviceType.BASIS)
                    {
                        var devicesOnConnection = manager.DeviceManager.Devices.Where(x => x.Value.Connection.Name == connection.Name);

                        deviceID = DeviceID.SelectedItem.ToString();
                        var device = new BASISDevice(deviceName, deviceID, connection);
                        var exists = await device.Exists();
                        if (exists == false && !manager.MessageManager.ShowYesNo("No BASIS device detected. Add anyway?", "Confirm").Yes)
                        {
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        // Asks the detected BASIS device for its Modbus ID, passing the character
                        // code of its letter ID (65 for "A"), and stores the result on the device
                        // before registering it.
                        device.ModbusID = await device.ManufactureInfo.ReadModbusID.Run((int)deviceID[0]);
                        await manager.DeviceManager.Add(device);
                        MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            (App.Current.MainWindow as MainWindow)?.Toolbox.TryForceOnView(device);
                            (App.Current.MainWindow as MainWindow)?.StateManager.CloseLeftDrawer();
                            Close();
                        });
                    }
                    else if (deviceType == DeviceType.CODA)
                    {
                        // Devices whose connection has the same name share the bus, so they are
                        // checked for a clashing Modbus ID.
                        var devicesOnConnection = manager.DeviceManager.Devices.Where(x => x.Value.Connection.Name == connection.Name);
                        if(devicesOnConnection.Any())
                        {
                            // A clash is a BASIS device whose ModbusID equals the entered number,
                            // or a CODA device whose DeviceID string equals it; for input 5 that
                            // is ModbusID 5 or DeviceID "5".
                            if(devicesOnConnection.Where(x => x.Value.Type == DeviceType.BASIS).Any(x => ((BASISDevice)x.Value).ModbusID == modbusID) ||
                                devicesOnConnection.Where(x => x.Value.Type == DeviceType.CODA).Any(x => ((CODADevice)x.Value).DeviceID == modbusID.ToString()))
                            {
                                manager.MessageManager.ShowOK("Device with that Modbus ID already exists on this connection.", "Message");
                                return;
                            }
                        }
                        var device = new CODADevice(deviceName, ModbusID.Text, connection);
                        var exists = await device.Exists();
                        if (exists == false && !manager.MessageManager.ShowYesNo("No CODA device detected. Add anyway?", "Confirm").Yes)
                        {
                            if (!manager.DeviceManager.Connections.Contains(connection))
                            {
                                await connection.Close();
                            }
                            return;
                        }
                        await manager.DeviceManager.Add(device);
                        // After registering, the CODA device starts polling.
                        await device.StartPolling(true);
                        MessageQueue.Enqueue("Device added successfully", "VIEW", () => {
                            (App.Current.MainWindow as MainWindow)?.Toolbox.TryForceOnView(device);
                            (App.Current.MainWindow as MainWindow)?.StateManager.CloseLeftDrawer();
                            Close();
                        });
                    }
                    else
                    {
                        // A device type outside the three known ones is reported through the catch
                        // below.
                        throw new Exception($"Unexpected Connection Type ({deviceType}).");
                    }
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK($"{ex.CombinedMessage("Failed to add Device.")}", "Message");
                }
            });

            // Search defaults cover the whole letter range A..Z and baud rates 19200..115200.
            SearchDeviceIDStart.ItemsSource = Enumerable.Range('A', 26).Select(x => ((char)x).ToString());
            SearchDeviceIDEnd.ItemsSource = Enumerable.Range('A', 26).Select(x => ((char)x).ToString());
            SearchDeviceIDStart.SelectedItem = "A";
            SearchDeviceIDEnd.SelectedItem = "Z";

            SearchBaudRateStart.ItemsSource = bauds;
            SearchBaudRateEnd.ItemsSource = bauds;
            SearchBaudRateStart.SelectedItem = 19200;
            SearchBaudRateEnd.SelectedItem = 115200;

            // searchSub holds the running scan's subscription and completionSource the task Search
            // awaits; both are shared with the CancelSearch handler. The initial
            // TaskCompletionSource means pressing Cancel before any search finds a real object.
            var searchSub = Disposable.Empty;

            var completionSource = new TaskCompletionSource<Unit>();
            // Search validates the form, lends the manager one connection per selected port and
            // baud, pauses polling, runs SearchDevices and waits until it completes or is
            // cancelled. The finally block runs on every exit from the try, including early
            // validation returns, and registers found devices, gives back the extra connections
            // and restores polling.
            Search.ClickWait(async () =>
            {
                var oldConnections = ImmutableList<Connection>.Empty;
                var foundDevices = ImmutableList<IDevice>.Empty;
                // Saved before anything changes, so the finally block restores the original
                // polling state even when the scan never starts.
                var originalPolling = manager.DeviceManager.Polling.Value;
                try
                {
                    var searchType = SearchConnectionType.SelectedValue;
                    if (searchType is DeviceType) { } else
                    {
                        manager.MessageManager.ShowOK("Must select type of device to search for.", "Message");
                        return;
                    }

                    var baudStart = 0;
                    var baudEnd = 0;
                    // A CODA search uses a single baud rate: both ends are taken from the start
                    // selector, so baudStart equals baudEnd.
                    if ((DeviceType)searchType == DeviceType.CODA)
                    {
                        if (SearchBaudRateStart.SelectedItem is int) { }
                        else
                        {
                            manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                            return;
                        }

                        baudStart = (int)SearchBaudRateStart.SelectedItem;
                        baudEnd = (int)SearchBaudRateStart.SelectedItem;
                    }
                    else
                    {
                        if (SearchBaudRateStart.SelectedItem is int) { }
                        else
                        {
                            manager.MessageManager.ShowOK("Must select Start Baud Rate.", "Message");
                            return;
                        }
                        if (SearchBaudRateEnd.SelectedItem is int) { }
                        else
                        {
                            manager.MessageManager.ShowOK("Must select End Baud Rate.", "Message");
                            return;
                        }

                        baudStart = (int)SearchBaudRateStart.SelectedItem;
                        baudEnd = (int)SearchBaudRateEnd.SelectedItem;
                    }
                    // Compares the numeric rates; with equal ends a single rate is scanned.
                    if(baudEnd < baudStart)
                    {
                        manager.MessageManager.ShowOK("Ending Baud Rate must be higher than or equal to the starting Baud Rate.", "Message");
                        return;
                    }
                    // The first item's type decides how selections are read; only
                    // ModbusConnectionItem is handled, and any other type throws into the catch
                    // below.
                    var type = SearchConnections.Items.GetItemAt(0).GetType();
                    if (type == typeof(ModbusConnectionItem))
                    {
                        // Slices the standard baud array from the start rate's index through the
                        // end rate's index, inclusive. For example, with start 19200 and end
                        // 115200, every entry from 19200 up to and including 115200 is taken.
                        var selectedBauds = bauds[Array.IndexOf(bauds, baudStart)..(Array.IndexOf(bauds, baudEnd) + 1)];
                        var newCollection = new System.Collections.ObjectModel.Collection<ModbusConnection>();
                        var selected = SearchConnections.SelectedItems;
                        // Every selected port is paired with every sliced baud rate; two ports and
                        // three rates yield six connections.
                        foreach (var item in selected)
                        {
                            if (item != null && item is ModbusConnectionItem newItem)
                            {
                                foreach(var baud in selectedBauds)
                                {
                                    newCollection.Add(new ModbusConnection(newItem.Port, baud));
                                }
                            }
                        }
                        oldConnections = newCollection.Cast<Connection>().ToImmutableList();
                    }
                    else
                    {
                        throw new Exception($"Unexpected Connection Type ({type.Name}).");
                    }
                    if (oldConnections.Any() == false)
                    {
                        manager.MessageManager.ShowOK("Must select at least one connection.", "Message");
                        return;
                    }
                    // Each candidate is handed to the manager as an extra connection before
                    // scanning.
                    foreach (var connection in oldConnections)
                    {
                        await manager.DeviceManager.AddExtraConnection(connection);
                    }
                    // Replaces each candidate by the instance the manager now holds for it, so the
                    // scan and the cleanup work on the manager's objects; RequireValue throws if
                    // none is found, and the outer catch reports it.
                    oldConnections = oldConnections.Select(x => (x, manager.DeviceManager.FindSimilar(x))).Select(x => x.Item2.RequireValue($"Failed to locate Connection ({x.x.Name}) after adding.")).ToImmutableList();

                    // The ID checks come after the connections are added, and an early return from
                    // them still reaches the finally block, which removes those connections again.
                    var startID = string.Empty;
                    var endID = string.Empty;
                    if ((DeviceType)searchType == DeviceType.CODA)
                    {
                        // Modbus IDs must parse as integers in 1..247; each end is checked
                        // separately.
                        if (int.TryParse(SearchModbusIDStart.Text, out var modbusStartID) == false || modbusStartID < 1 || modbusStartID > 247)
                        {
                            manager.MessageManager.ShowOK("Starting Modbus ID must be between 1-247", "Message");
                            return;
                        }
                        if (int.TryParse(SearchModbusIDEnd.Text, out var modbusEndID) == false || modbusEndID < 1 || modbusEndID > 247)
                        {
                            manager.MessageManager.ShowOK("Ending Modbus ID must be between 1-247", "Message");
                            return;
                        }
                        startID = modbusStartID.ToString();
                        endID = modbusEndID.ToString();
                    }
                    else
                    {
                        if (SearchDeviceIDStart.SelectedItem is string startSelected){ } else
                        {
                            manager.MessageManager.ShowOK("Must select Start Device ID.", "Message");
                            return;
                        }
                        if (SearchDeviceIDEnd.SelectedItem is string endSelected){ } else
                        {
                            manager.MessageManager.ShowOK("Must select End Device ID.", "Message");
                            return;
                        }
                        startID = startSelected;
                        endID = endSelected;
                        // The letter selectors are filled with one-character strings, so a longer
                        // value is raised as an exception rather than a user message.
                        if (startID.Length != 1 || endID.Length != 1)
                        {
                            throw new Exception("Expected Start/End Device ID to be single characters.");
                        }
                        // Letters compare by character code, so A..C is valid and C..A is refused.
                        if (startID[0] > endID[0])
                        {
                            manager.MessageManager.ShowOK("Device ID range cannot be empty.", "Message");
                            return;
                        }
                    }

                    ImmutableList<string> deviceIDs;
                    // Expands the range into the ID list. For CODA, start 3 and end 5 give count 5
                    // - 3 + 1 = 3 and IDs "3","4","5"; for letters, A..C gives Range(65, 3) and
                    // IDs "A","B","C".
                    if (((DeviceType)searchType) == DeviceType.CODA)
                    {
                        var id = int.Parse(startID);
                        var count = int.Parse(endID) - id + 1;
                        deviceIDs = Enumerable.Range(id, count).Select(x => x.ToString()).ToImmutableList();
                    }
                    else
                    {
                        deviceIDs = Enumerable.Range(startID[0], endID[0] - startID[0] + 1).Select(x => ((char)x).ToString()).ToImmutableList();
                    }

                    // Confirmation is asked only when devices are already registered; declining
                    // returns before polling is touched.
                    if (manager.DeviceManager.Devices.Any() && !manager.MessageManager.ShowYesNo("Performing a search will temporarily interrupt polling of existing devices. Continue?", "Message").Yes)
                    {
                        return;
                    }
                    // Polling is switched off for the scan; the finally block sets it back to
                    // originalPolling.
                    manager.DeviceManager.Polling.Value = false;

                    var searchCount = 0;
                    // A fresh completion source for each search, so a previous run's finished task
                    // is not awaited again.
                    completionSource = new TaskCompletionSource<Unit>();
                    // Each status becomes an async UI update, and Concat runs them one after
                    // another in arrival order. Each pause (50 ms per check, 3 s after errors, new
                    // finds and failures) therefore holds back the next message. The completion
                    // callback fires after the last update and releases the await below.
                    searchSub = SearchDevices(deviceIDs, oldConnections, (DeviceType)searchType)
                        .Select(status => Observable.FromAsync(async () =>
                        {
                            if (status is StartSearchStatus start)
                            {
                                await Dispatcher.InvokeAsync(() => SearchStatusText.Text = $"Checking {start.DeviceID} on {start.Connection.Name}..."); await Task.Delay(50);
                            }
                            else if (status is ConnectionErrorStatus connectionError)
                            {
                                await Dispatcher.InvokeAsync(() => SearchStatusText.Text = connectionError.Error.CombinedMessage($"Failed to open {connectionError.Connection.Name}:")); await Task.Delay(TimeSpan.FromSeconds(3));
                            }
                            else if (status is DeviceFoundStatus found)
                            {
                                /// <see cref="DeviceManager.AddExtraConnection"/> adds similar connections, causing a False Positive. <br/>
                                /// This checks to make sure the device isnt the same.
                                var sameExists = manager.DeviceManager.FindSimilar(found.Device).HasValue(out _);

                                // Only devices with no similar match are counted and queued; they
                                // are registered in the finally block, not here.
                                if (sameExists == false)
                                {
                                    searchCount++;
                                    foundDevices = foundDevices.Add(found.Device);
                                    await Dispatcher.InvokeAsync(() => SearchStatusText.Text = $"Added Device {found.Device.DeviceID} on {found.Device.Connection.Name}..."); await Task.Delay(TimeSpan.FromSeconds(3));
                                }
                            }
                            else if (status is SearchCompleteStatus)
                            {
                                // searchCount is the number of new devices queued; two new finds
                                // give "Added 2 new devices.".
                                await Dispatcher.InvokeAsync(() => SearchStatusText.Text = $"Search complete. Added {searchCount} new devices.");
                            }
                            else if (status is SearchFailedStatus failed)
                            {
                                await Dispatcher.InvokeAsync(() => SearchStatusText.Text = $"Search failed: {failed.Error.Message}"); await Task.Delay(TimeSpan.FromSeconds(3));
                            }
                            return Unit.Default;
                        }))
                        .Concat()
                        .Subscribe(_ => { }, () => completionSource.TrySetResult(Unit.Default));
                    // The cancel button is shown only while the scan is awaited.
                    CancelSearch.Visibility = Visibility.Visible;
                    await completionSource.Task;
                }
                catch (Exception ex)
                {
                    // The return still runs the finally block.
                    manager.MessageManager.ShowOK($"{ex.CombinedMessage("Failed to search for Devices.")}", "Message");
                    return;
                }
                finally
                {
                    try
                    {
                        // Cleanup runs on a worker task whether the search completed, was
                        // cancelled or failed, so devices found before a cancel are still
                        // registered.
                        await Task.Run(async () =>
                        {
                            try
                            {
                                // ShowOnAdd is off while the found devices are added in bulk; the
                                // inner finally sets it to true, whatever it was before.
                                manager.DeviceManager.ShowOnAdd.Value = false;
                                foreach (var device in foundDevices)
                                {
                                    // CODA finds also start polling, as in the single Add path.
                                    await manager.DeviceManager.Add(device);
                                    if(device is CODADevice cdevice)
                                    {
                                        await cdevice.StartPolling(true);
                                    }
                                }
                                // The lent connections are given back, and then any of them the
                                // manager no longer lists is closed; those still in Connections
                                // stay open.
                                foreach (var connection in oldConnections)
                                {
                                    await manager.DeviceManager.RemoveExtraConnection(connection);
                                }

                                foreach (var connection in oldConnections.Where(x => manager.DeviceManager.Connections.Contains(x) == false))
                                {
                                    await connection.Close();
                                }
                            }
                            finally
                            {
                                manager.DeviceManager.ShowOnAdd.Value = true;
                                manager.DeviceManager.Polling.Value = originalPolling;
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        manager.MessageManager.ShowOK($"{ex.CombinedMessage("Failed to finish search.")}", "Message");
                    }
                    // Runs after the cleanup, whether or not the cleanup failed.
                    CancelSearch.Visibility = Visibility.Hidden;
                }
            });
            // Cancel disposes the scan subscription, which disposes the SearchDevices cancellation
            // and stops its loop at the next ID. It then completes the awaited task directly, so
            // Search does not depend on the disposed chain to finish.
            CancelSearch.Click += (_, __) =>
            {
                SearchStatusText.Text = "Canceled";
                searchSub?.Dispose();
                searchSub = null;
                completionSource.TrySetResult(Unit.Default);
            };
        }

        /// <summary>
        /// Matches any single character that is not a digit 0-9.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9]"); //regex that matches disallowed text
        /// <summary>
        /// Restricts text boxes to only accept numeric values.
        /// <br/>Used to restrict Starting and Ending Modbus ID's to numeric values only.
        /// </summary>
        private void PreviewModbusText(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects the typed text: "7" passes, while "a" or "-" is refused.
            e.Handled = !IsModbusIDAllowed(e.Text);
        }
        private static bool IsModbusIDAllowed(string text)
        {
            return !_regex.IsMatch(text);
        }

        /// <summary>
        /// Clicking a list entry flips its selection, so several ports can be picked one click at a
        /// time.
        /// </summary>
        private void ConnectionItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item)
            {
                item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// Scans every connection for every ID on a background task and reports progress as a
        /// stream of SearchStatus values.
        /// </summary>
        static IObservable<SearchStatus> SearchDevices(ImmutableList<string> deviceIDs, ImmutableList<Connection> connections, DeviceType searchType)
        {
            return Observable.Create<SearchStatus>(observer =>
            {
                // Disposing the subscription disposes this, which cancels its token; the loop
                // checks the token before each ID.
                var cancellation = new CancellationDisposable();
                Task.Run(async () =>
                {
                    try
                    {
                        var count = 0;
                        // Connections are scanned one after another: open, try every ID, close.
                        foreach (var connection in connections)
                        {
                            try
                            {
                                // A connection that fails to open is reported and skipped, and
                                // none of its IDs are tried.
                                await connection.EnsureOpen();
                            }
                            catch (Exception ex)
                            {
                                observer.OnNext(new ConnectionErrorStatus(connection, ex));
                                continue;
                            }

                            foreach (var id in deviceIDs)
                            {
                                // Cancellation returns at once, skipping the close of the current
                                // connection and the SearchCompleteStatus, while the finally block
                                // still completes the stream.
                                if (cancellation.Token.IsCancellationRequested)
                                {
                                    return;
                                }
                                switch (searchType)
                                {
                                    case DeviceType.Cyvira:
                                        {
                                            // A probe device with no name is built for each ID;
                                            // StartSearchStatus is emitted before the probe so the
                                            // UI can show what is being checked.
                                            var device = new Device(default, id, connection);
                                            observer.OnNext(new StartSearchStatus(id, connection));
                                            var exist = await device.Exists();
                                            if (exist)
                                            {
                                                observer.OnNext(new DeviceFoundStatus(device));

                                                count++;
                                            }
                                        }
                                        break;
                                    case DeviceType.BASIS:
                                        {
                                            var device = new BASISDevice(default, id, connection);
                                            observer.OnNext(new StartSearchStatus(id, connection));
                                            var exist = await device.Exists();
                                            if (exist)
                                            {
                                                observer.OnNext(new DeviceFoundStatus(device));

                                                count++;
                                            }
                                        }
                                        break;
                                    case DeviceType.CODA:
                                        {
                                            // CODA IDs arrive as decimal strings; an ID that does
                                            // not parse produces no status at all.
                                            if (int.TryParse(id, out var encode))
                                            {
                                                var device = new CODADevice(default, encode.ToString(), connection);
                                                observer.OnNext(new StartSearchStatus(id, connection));
                                                var exist = await device.Exists();
                                                if (exist)
                                                {
                                                    observer.OnNext(new DeviceFoundStatus(device));

                                                    count++;
                                                }
                                            }
                                        }
                                        break;
                                    // An unsupported type reports a failure for each ID but does
                                    // not stop the loop.
                                    default:
                                        observer.OnNext(new SearchFailedStatus(new Exception("Unknown device search type.")));
                                        break;
                                }
                            }

                            // Close errors are reported and do not stop the scan of later
                            // connections.
                            try
                            {
                                await connection.Close();
                            }
                            catch (Exception ex)
                            {
                                observer.OnNext(new ConnectionErrorStatus(connection, ex));
                            }
                        }

                        // count is the number of probes that answered, including devices the
                        // manager already knows.
                        observer.OnNext(new SearchCompleteStatus(count));
                    }
                    catch (Exception ex)
                    {
                        // Any other exception ends the scan with a SearchFailedStatus.
                        observer.OnNext(new SearchFailedStatus(ex));
                    }
                    finally
                    {
                        // OnCompleted is sent on every exit path, which lets the Concat in the
                        // Search handler finish.
                        observer.OnCompleted();
                    }
                });
                // The returned disposable is what the subscriber disposes to cancel the scan.
                return cancellation;
            });
        }
    }
}
