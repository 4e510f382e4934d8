/*
 * Provides a dialog that reprograms a serial Modbus device's firmware from a .fwf file. Connect
 * wires every control once on the UI thread, and its local functions share the captured message
 * manager, brushes, serial log path and automation arguments. ConnectDevice opens the port, starts
 * serial logging, checks the device and enters its bootloader, then stores Device and
 * OriginalBaud. ProgramDevice later reads those two fields and picks one of two streaming paths by
 * firmware version. Both paths restore the user's baud rate at the end, and ExitProcess closes
 * whatever connection is stored before the window closes.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FlowVision.Views.Dialogs
{
    public partial class Bootloader : Window
    {
        /// <summary>
        /// All dialog state lives in the app's state folder (Documents by default), so firmware
        /// files and logs survive restarts and need no admin rights.
        /// </summary>
        private static readonly String DefaultStatePath = AppManagerFV.StatePath.Value;
        /// <summary>
        /// Connect creates this folder. It receives .fwf files found next to the executable and
        /// files picked through Browse, and SetFirmwareFilesSource lists them from here.
        /// </summary>
        private static readonly String FirmwareFilesPath = Path.Combine(DefaultStatePath, "Firmware_Files");

        /// <summary>
        /// Set only once a connection reaches "Ready to program device.", and cleared before a
        /// reconnect. ProgramDevice and ExitProcess act on it only when it holds a value.
        /// </summary>
        private Option<Device> Device;
        /// <summary>
        /// Holds the three logging subscriptions of the current connection, so a reconnect can
        /// dispose them and the old connection stops writing to the log.
        /// </summary>
        private Option<IDisposable> SerialLoggerSub;
        /// <summary>
        /// Created on the first connect and then reused, so every connection made while the dialog
        /// is open writes to the same Serial.log.
        /// </summary>
        private SerialLogger SerialLogger = null;
        /// <summary>
        /// The rate the user connected at. Both programming paths switch the host back to it once
        /// the bootloader work is done.
        /// </summary>
        private Option<Int32> OriginalBaud;
        /// <summary>
        /// Guards Connect, so a second call throws instead of attaching every handler twice.
        /// </summary>
        private Boolean Connected = false;
        /// <summary>
        /// Choices for the connection baud rate. ProgramV10 also uses positions in this array as
        /// rate IDs: it sends a position to the device and sets the host to the rate stored there
        /// (position 2 is 19200).
        /// </summary>
        private Int32[] _baudRates = new Int32[] { 2400, 9600, 19200, 38400, 57600, 115200, 230400, 460800 };

        public Bootloader()
        {
            // Only builds the XAML. All behaviour is attached in Connect, which the caller must
            // invoke before the dialog is useful.
            InitializeComponent();
        }

        /// <summary>
        /// Must run once, on the dispatcher thread, before the window is used. It registers click
        /// handlers, starts port enumeration and fills the firmware list.
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            // Throws when called off the UI thread; the control access below depends on that
            // thread.
            Dispatcher.VerifyAccess();

            if (Connected) { throw new InvalidOperationException("UI already connected."); }
            // Set before any wiring, so a repeated call is rejected even if this one fails partway
            // through.
            Connected = true;

            // Store message manager.
            var messageManager = manager.MessageManager;

            // Initialize folders.
            Directory.CreateDirectory(FirmwareFilesPath);

            // Initialize args.
            var autoArgs = default(Option<AutoArgs>);

            // Open Center
            Loaded += (sender, e) => Cyvira.WPF.Util.WPFUtil.CenterOnParent(this);

            // Initialize serial port log.
            var serialLogPath = Path.Combine(DefaultStatePath, "Serial.log");
            // Deleting the old log here means Serial.log, and the debug log built from it, covers
            // only traffic from this dialog session.
            if (File.Exists(serialLogPath)) { File.Delete(serialLogPath); }

            // Initialize ui colors;
            var normalProgressBrush = (Brush)FindResource("CyviraSecondaryL1");
            // These brushes are captured by the local functions below, which switch the status
            // text between normal and error colours.
            Brush normalBrush = (Brush)FindResource("CyviraText");
            Brush errorBrush = (Brush)FindResource("CyviraError");

            // Start COM port enumeration.
            new Looper(async c =>
            {
                // Get value from UI thread.
                var names = await Dispatcher.InvokeAsync(() =>
                {
                    // Runs on the UI thread because it assigns the combo box's ItemsSource. The
                    // loop delegate was started with a three-second interval, so newly attached
                    // ports can appear while the dialog is open.
                    var values = COMPort.ItemsSource = ModbusConnection.Ports;
                    return values;
                });
            }, TimeSpan.FromSeconds(3)).Start();

            // Initialize Connection UI.
            BaudRate.ItemsSource = _baudRates;
            // The boxed Int32 matches an item in _baudRates, so the combo box shows 19200 as the
            // initial selection.
            BaudRate.SelectedItem = 19_200;
            // Range('A', 26) yields the codes 65 through 90, which become the one-letter strings
            // "A" to "Z".
            DeviceID.ItemsSource = Enumerable.Range('A', 26).Select(x => ((Char)x).ToString());
            DeviceID.SelectedItem = "A";
            // ConnectDevice is a local function so the automation block further down can invoke it
            // directly, as well as through the button.
            ConnectButton.ClickWait(ConnectDevice);
            // Validates the selections, tears down any earlier device and the other connections on
            // the same port, opens a new connection with a 3 s timeout, hooks up logging, then
            // either stops early when the version check is skipped or checks the board and enters
            // the bootloader.
            async Task ConnectDevice()
            {
                // Confirm operation.
                if (!App.MessageManager.ShowYesNo("Connecting to a device will cause all other devices using this COM port to stop polling. Do you wish to continue?", "Confirm").Yes) { return; }

                // Any exception in this block ends in the error-coloured status text and a message
                // box. Device is stored only at the ends of the success paths, so a failed attempt
                // leaves it empty.
                try
                {
                    // Get values from connection ui.
                    var comPort = (String)COMPort.SelectedItem;
                    // A nullable cast, so an empty selection becomes null and fails the check
                    // below instead of throwing.
                    var baudRate = (Int32?)BaudRate.SelectedItem;
                    var deviceID = (String)DeviceID.SelectedItem;

                    // Validate UI.
                    if (comPort is null) { messageManager.ShowOK("Must specify COM Port.", "Message"); return; }
                    if (baudRate is null) { messageManager.ShowOK("Must specify Baud Rate.", "Message"); return; }
                    if (deviceID is null) { messageManager.ShowOK("Must specify Device ID.", "Message"); return; }

                    // Clear old data.
                    if (Device.HasValue(out var oldDevice))
                    {
                        // The previous device is stopped and closed, and the field cleared, before
                        // a new one is built. A failure after this point therefore leaves no stale
                        // device for ProgramDevice.
                        await oldDevice.StopPolling();
                        await oldDevice.Connection.Close();
                        Device = default;
                    }
                    // Frees the COM port from other devices in the app, as the confirmation prompt
                    // warns, so the new connection can open it.
                    await App.Current.Manager.DeviceManager.CloseConnectionsOnPort(comPort);
                    // Stops the previous connection's handlers from writing to the shared log.
                    if (SerialLoggerSub.HasValue(out var sub)) { sub.Dispose(); }
                    // Created lazily on the first connect and kept afterwards, so later
                    // connections append to the same file.
                    if (SerialLogger is null) { SerialLogger = new SerialLogger(serialLogPath); }

                    // Create new device.
                    var device = new Device(default, deviceID, new ModbusConnection(comPort, baudRate.Value, timeout: TimeSpan.FromSeconds(3)));

                    // Open connection.
                    await device.Connection.EnsureOpen();

                    // Initialize serial logging.
                    SerialLoggerSub = new System.Reactive.Disposables.CompositeDisposable
                    {
                        device.Connection.OnWriteLine.WithTimes().Subscribe(x => {
                            // Each handler swallows logger exceptions, so a failed log write does
                            // not propagate into the connection's event stream.
                            try { SerialLogger.Append(x.Item1, SerialLogger.Type.Write, device.Connection, x.Item2); }
                            catch { }
                        }),
                        device.Connection.OnReadLine.WithTimes().Subscribe(x => {
                            // Read lines also record the initial and total response values that
                            // come with each line.
                            try { SerialLogger.Append(x.Item1.Line, SerialLogger.Type.Read, device.Connection, x.Item2, (x.Item1.InitialResponse, x.Item1.TotalResponse)); }
                            catch { }
                        }),
                        device.Connection.OnError.WithTimes().Subscribe(x => {
                            try { SerialLogger.Append(x.Item1.Message, SerialLogger.Type.Error, device.Connection, x.Item2); }
                            catch { }
                        }),
                    };

                    // Clear status window.
                    Status.Text = "";
                    // Resets the colour in case a previous failure left the status box in the
                    // error brush.
                    Status.Foreground = normalBrush;

                    // Log event.
                    AppendStatus("Device connected.");

                    // Stop if skipping version check.
                    if (SkipVersionCheckToggle.IsChecked is true)
                    {
                        // Log event.
                        AppendStatus("Ready to program device.");

                        // Store values.
                        Device = device;
                        // In this path OptionsPanel stays hidden and the bootloader is not entered
                        // here. ProgramV8 and ProgramV10 both enter it themselves before writing.
                        OriginalBaud = (Int32)baudRate;

                        // Show programming option.
                        ProgramDeviceButton.Visibility = Visibility.Visible;

                        // Returns before the exit, version and board checks below.
                        return;
                    }

                    // Ensure bootloader has exited.
                    await EnsureBootloaderExit(device, baudRate.Value, ValidateWithoutIDToggle.IsChecked.Value);

                    // Query device version.
                    var versionSupported = false;
                    // Status, Exit and Status are sent in turn. If all three succeed, the device
                    // answered bootloader commands and the manufacture-info read is skipped. Any
                    // failure takes the branch that reads the version.
                    try
                    {
                        // Check if in programming mode.
                        await device.Bootloader.Status();

                        // Exit bootloader.
                        await device.Bootloader.Exit();

                        // Check if programming mode has exited.
                        await device.Bootloader.Status();

                        // Mark version supported.
                        versionSupported = true;
                    }
                    catch
                    {
                        // Any exception from the three calls above lands here, including a timeout
                        // from a device that is not in its bootloader.
                        versionSupported = false;
                    }

                    // Here the device answered bootloader commands, so it reports no version
                    // string.
                    if (versionSupported)
                    {
                        // Log event.
                        AppendStatus("Device Version: None");
                    }
                    else
                    {
                        // Otherwise get device version.
                        var manufactureInfo = await device.ManufactureInfo.Read.ResultOrRun(3);

                        // Log event.
                        AppendStatus("Device Version: " + manufactureInfo.Version.Original);

                        // Ensure supported version.
                        if (!(manufactureInfo.Version is ModernDeviceVersion modernVersion) || (modernVersion.BoardRev.ToUpper() != "R23" && modernVersion.BoardRev.ToUpper() != "R24" && modernVersion.BoardRev.ToUpper() != "I03" && modernVersion.BoardRev.ToUpper() != "C0A")) { throw new Exception("Device does not support bootloading."); }

                        // Enter device bootloader.
                        var result = await this.Action(() => device.Bootloader.Enter(true, modernVersion.AtLeast(10, 0, 0)), response => "Entered device bootloader.", "Device does not support bootloading.");
                        // Enter's second argument is true when the firmware is at least 10.0.0.
                        // The reply must be Success and leave the state Unchanged, otherwise the
                        // thrown exception reaches the handler below.
                        ValidateBootloaderResult(result);
                        ValidateBootloaderState(result, BootloaderState.Unchanged);
                    }

                    // Log event.
                    AppendStatus("Ready to program device.");

                    // Store values.
                    Device = device;
                    // Stored only after every check passed, so a non-empty Device means the device
                    // is ready to be programmed.
                    OriginalBaud = (Int32)baudRate;

                    // Show options.
                    OptionsPanel.Visibility = Visibility.Visible;
                    // Programming stays hidden until a connect succeeds; ProgramDevice's finally
                    // block hides it again.
                    ProgramDeviceButton.Visibility = Visibility.Visible;
                }
                catch (Exception e)
                {
                    // CombinedMessage joins the context text with the exception's own messages,
                    // and the result goes to both the status box and a message box.
                    AppendStatusAndShow(ExceptionUtil.CombinedMessage(e, "Failed to connect to device and enter bootloader."), errorBrush);
                }
            }

            // Close button behavior.
            CloseButton.Click += (sender, e) => ExitProcess();
            // Both buttons route through ExitProcess, which closes the device connection before
            // the window goes away.
            CancelButton.Click += (sender, e) => ExitProcess();

            // Copy firmware files from executing directory if any.
            foreach (String file in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)))
            {
                // Skip non-FWF files.
                if (Path.GetExtension(file).ToLower() != ".fwf") { continue; }

                // Copy file to firmware files directory.
                FileUtil.CopyOverReadonly(file, Path.Combine(FirmwareFilesPath, Path.GetFileName(file)));
            }

            // Populate firmware files.
            SetFirmwareFilesSource();

            // Firmware browse button behavior.
            Browse.ClickWait(() => TaskUtil.From(() =>
            {
                // Errors from the dialog or the copy are shown in a message box; the firmware list
                // keeps its previous contents.
                try
                {
                    // Show open file dialog window.
                    var dialog = new OpenFileDialog
                    {
                        Filter = "Firmware files (*.fwf)|*.fwf"
                    };
                    // The filter already limits the choice to .fwf files, but a typed name can
                    // still bypass it, hence the extension check below.
                    if (dialog.ShowDialog(this) is true)
                    {
                        // Validate selection.
                        if (Path.GetExtension(dialog.FileName).ToLower() != ".fwf") { messageManager.ShowOK("Must select an FWF file.", "Message"); return; }

                        // Copy file to firmware files directory.
                        var newFileName = Path.Combine(FirmwareFilesPath, Path.GetFileName(dialog.FileName));
                        // The file is copied into the firmware folder, so it stays in the list on
                        // later runs; the list is then rebuilt from that folder.
                        FileUtil.CopyOverReadonly(dialog.FileName, newFileName);

                        // Reset firmware files..
                        SetFirmwareFilesSource();

                        // Select file.
                        FirmwareFile.SelectedValue = newFileName;
                    }
                }
                catch (Exception e)
                {
                    // Reported only by message box; the status box is left untouched.
                    messageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to browse for firmware file."), "Message");
                }
            }));

            // Initialize bootloader baud rate ui.
            BootloaderBaudRate.SelectionChanged += (sender, e) => HighBaudWarning.Visibility = BootloaderBaudRate.SelectedItem is Int32 baud ? baud > 57600 ? Visibility.Visible : Visibility.Collapsed : Visibility.Collapsed;
            // A separate set of rates used during programming; it lacks 2400 and 460800 from the
            // connection list.
            BootloaderBaudRate.ItemsSource = new Int32[] { 9600, 19200, 38400, 57600, 115200, 230400 };
            // 57600 is the highest rate that keeps HighBaudWarning collapsed. Choosing 115200, for
            // example, makes the warning visible.
            BootloaderBaudRate.SelectedItem = 57600;

            // Program device button behavior.
            ProgramDeviceButton.ClickWait(ProgramDevice);
            // Locks the UI, requires a stored device, a firmware file and a bootloader rate, asks
            // for confirmation, reads the version and runs ProgramV10 or ProgramV8. Whatever
            // happens, the finally block tries a bootloader exit and unlocks the controls.
            async Task ProgramDevice()
            {
                // The finally block below also runs for the early returns, so validation failures
                // still re-enable the panels and hide the program button.
                try
                {
                    // Disable opting selection.
                    ConnectionPanel.IsEnabled = false;
                    // Disabled so the connection and rate cannot change while lines are streaming.
                    OptionsPanel.IsEnabled = false;
                    CancelButton.IsEnabled = false;
                    // Prevents ExitProcess from closing the connection mid-program.
                    CloseButton.IsEnabled = false;

                    // Validate device object.
                    if (!Device.HasValue(out var device) || !OriginalBaud.HasValue(out var originalBaud))
                    {
                        // After this return the finally block still hides ProgramDeviceButton, so
                        // the user has to connect again before trying another program.
                        messageManager.ShowOK("Must connect to a device first.", "Message");
                        return;
                    }

                    // Validate or specify firmware file.
                    if (!(FirmwareFile.SelectedValue is String firmwareFile))
                    {
                        // SelectedValue holds the full file path set up by SetFirmwareFilesSource.
                        messageManager.ShowOK("Must select a firmware file.", "Message");
                        return;
                    }

                    // Validate bootloader baud rate.
                    if (!(BootloaderBaudRate.SelectedItem is Int32 bootloaderBaud))
                    {
                        // Pattern matching also rejects an empty selection.
                        messageManager.ShowOK("Must select bootloader Baud Rate.", "Message");
                        return;
                    }

                    // Confirm operation.
                    var confirm = messageManager.ShowYesNo("This will erase the current firmware program on the device and load the selected file." + Environment.NewLine +
                                                            Environment.NewLine +
                                                            "It is imperative that you DO NOT disconnect or disturb the device during this process, and that you remove all other devices connected to the computer besides the mouse/keyboard." + Environment.NewLine +
                                                            Environment.NewLine +
                                                            "If this process fails, or if the device is connected to the computer using anything other than a direct USB serial adapter, the device may be rendered inoperable until a successful programming operation is performed, either through this software, or by the manufacturer." + Environment.NewLine +
                                                            Environment.NewLine +
                                                            "Are you sure you would like to continue?", "Confirm");
                    // Declining returns before the device is touched; the finally block still
                    // tries an exit and unlocks the UI.
                    if (!confirm.Yes) { return; }

                    // Get device version.
                    var manufactureInfo = await device.ManufactureInfo.Read.ResultOrRun(3);

                    // Start programming operation based on version
                    if (manufactureInfo.Version.Is10VPlus)
                    {
                        // Is10VPlus selects the script-aware path, which streams lines without
                        // waiting for replies.
                        await ProgramV10(device, firmwareFile, originalBaud, bootloaderBaud);
                    }
                    else
                    {
                        await ProgramV8(device, firmwareFile, originalBaud, bootloaderBaud);
                    }
                }
                catch (Exception e)
                {
                    // The progress bar turns red so a partial program is visible next to the error
                    // text.
                    Progress.Foreground = errorBrush;
                    AppendStatusAndShow(ExceptionUtil.CombinedMessage(e, "Failed to program device."), errorBrush);
                    // Shown after the error box, because at this point the device may have been
                    // erased partway.
                    messageManager.ShowOK("This device may no longer be operable." + Environment.NewLine + "Please retry the programming operation or contact the manufacturer.", "Message");
                }
                finally
                {
                    // Reset device.
                    if (Device.HasValue(out var device)) { await EnsureBootloaderExit(device, ValidateWithoutIDToggle.IsChecked.Value); }

                    // Re-enable options;
                    ConnectionPanel.IsEnabled = true;
                    OptionsPanel.IsEnabled = true;
                    // Hidden after every attempt, whatever its outcome, so another programming run
                    // needs a fresh connect.
                    ProgramDeviceButton.Visibility = Visibility.Collapsed;
                    CancelButton.IsEnabled = true;
                    CloseButton.IsEnabled = true;
                    // Relabelled because the dialog's work is done once programming has been
                    // attempted.
                    CancelButton.Content = "Exit";
                }
            }

            // Save debug log behavior.
            SaveDebugLog.ClickWait(async () =>
            {
                // Builds Debug.log in the state folder from the status text and the serial log,
                // then copies it to the path the user chooses.
                try
                {
                    // Store debug logs in temp file.
                    var localDebugLog = Path.Combine(DefaultStatePath, "Debug.log");
                    // WriteAllTextAsync replaces any earlier Debug.log, so each save starts fresh.
                    await File.WriteAllTextAsync(localDebugLog, "Status:" + Environment.NewLine);
                    await File.AppendAllLinesAsync(localDebugLog, Status.Text.Split(Environment.NewLine));
                    await File.AppendAllTextAsync(localDebugLog, Environment.NewLine);
                    // Skipped when no serial log file exists at this point.
                    if (File.Exists(serialLogPath))
                    {
                        await File.AppendAllTextAsync(localDebugLog, "Serial:" + Environment.NewLine);
                        await File.AppendAllLinesAsync(localDebugLog, await File.ReadAllLinesAsync(serialLogPath));
                    }

                    // Default file name with current time.
                    var time = DateTime.Now;
                    // Slashes, colons and spaces in the local date and time are turned into
                    // underscores, so the default name contains no characters that are invalid or
                    // awkward in a file name.
                    var timeString = time.ToShortDateString().Replace('/', '_') + "_" + time.ToShortTimeString().Replace(':', '_').Replace(' ', '_');

                    // Show save file dialog.
                    var dialog = new SaveFileDialog
                    {
                        FileName = "Debug_" + timeString + ".log",
                        Filter = "Log files (*.log)|*.log"
                    };
                    if (dialog.ShowDialog(this) is true)
                    {
                        // The copy goes to whatever path the save dialog returned, overwriting an
                        // existing file there.
                        FileUtil.CopyOverReadonly(localDebugLog, dialog.FileName);
                    }
                }
                catch (Exception e)
                {
                    messageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to save debug log."), "Message");
                }
            });

            // Run with auto args.
            if (autoArgs.HasValue(out var args))
            {
                // Runs off the UI thread and marshals each step through the dispatcher. The window
                // is disabled for the whole run, and ConnectDevice then ProgramDevice are invoked
                // as if the buttons had been pressed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Disable window while running.
                        await Dispatcher.InvokeAsync(() => IsEnabled = false);

                        // Waits three seconds, giving the three-second port enumeration a chance
                        // to fill COMPort before it is selected.
                        await Task.Delay(3_000);

                        // Set UI values (must be done on UI thread);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // These selections must match items already in each list, or they stay
                            // unset and the connect validation rejects them.
                            COMPort.SelectedItem = args.COMPort;
                            BaudRate.SelectedItem = args.BaudRate;
                            DeviceID.SelectedItem = args.DeviceID;
                            FirmwareFile.SelectedValue = args.FirmwareFile;
                        });

                        // Simulate pressing connect button.
                        await Dispatcher.Invoke<Task>(ConnectDevice);

                        // Simulate pressing program button.
                        await Dispatcher.Invoke<Task>(ProgramDevice);
                    }
                    finally
                    {
                        // Re-enable window.
                        await Dispatcher.InvokeAsync(() => IsEnabled = true);
                    }
                });
            }

            // Reads the file, forces a clean bootloader entry, raises the rate, erases, then sends
            // every non-empty line and waits for a Success reply to each one. It finishes with a
            // ProgrammedComplete check, an exit, and a switch back to the original rate.
            async Task ProgramV8(Device device, String firmwareFile, Int32 originalBaud, Int32? bootloaderBaud)
            {
                // Passing normalBrush clears any error colour left by an earlier failure.
                AppendStatus("Starting operation.", normalBrush);

                // Load firmware file.
                String[] programLines;
                // A read failure returns before any bootloader command is sent, so the device is
                // untouched.
                try
                {
                    // Read all lines from file.
                    programLines = await File.ReadAllLinesAsync(firmwareFile);
                }
                catch (Exception e)
                {
                    messageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to load firmware file. The operation has been canceled, and the device is unchanged."), "Message");
                    // The caller's finally block still sends a bootloader exit after this return.
                    return;
                }

                // Validate firmware file.
                if (!programLines.Any(line => !String.IsNullOrWhiteSpace(line)))
                {
                    // Lines holding only whitespace count as empty here.
                    messageManager.ShowOK("Firmware file is empty. The operation has been canceled, and the device is unchanged.", "Message");
                    return;
                }

                // DelayIncrease adds a one-second pause only when the delay toggle is checked, for
                // slow links.
                await DelayIncrease();
                AppendStatus("Read firmware file.");

                // Ensure bootloader connection.
                AppendStatus("Ensuring bootloader connection...");
                // First forces the device out of any bootloader state, trying other rates if
                // needed, and leaves the host at originalBaud. The entry that follows then starts
                // from a known state.
                await EnsureBootloaderExit(device, originalBaud, ValidateWithoutIDToggle.IsChecked.Value);
                await DelayIncrease();
                // Failures here are swallowed; if the device never entered the bootloader, the
                // rate change below fails and reports it.
                await EnsureBootloaderEntrance(device, ValidateWithoutIDToggle.IsChecked.Value);
                AppendStatus("Bootloader connection ensured.");
                await DelayIncrease();

                // Change baud rate if set.
                var baudResponse = await this.Action(() => device.Bootloader.WriteTempBaudRate(bootloaderBaud.Value, false), response => $"Changed temporary baud rate to ({bootloaderBaud.Value}).", "Failed to change temporary baud rate.");
                // bootloaderBaud is non-null, because ProgramDevice validated the selection. The
                // device is told the new rate before the host switches to it.
                ValidateBootloaderResult(baudResponse);
                await DelayIncrease();

                // Switch connection to the bootloader baud rate.
                try
                {
                    // The host follows the device to the new rate; until this succeeds the two
                    // sides cannot talk to each other.
                    await ((ModbusConnection)device.Connection).Update(baudRate: bootloaderBaud.Value);
                }
                catch (Exception e)
                {
                    // Wrapped so the status shows a baud-rate message, with the driver's error
                    // kept as the inner exception.
                    throw new Exception("Baud rate not supported.", e);
                }
                AppendStatus($"Set temporary baud rate ({bootloaderBaud.Value}).");
                await DelayIncrease();

                // Erase old firmware program.
                var initialResponse = await this.Action(() => device.Bootloader.Erase(), response => "Erased old firmware program.", "Failed to erase old firmware program.");
                // The erase must report Success before its state is checked.
                ValidateBootloaderResult(initialResponse);
                // After erasing, the device must report the ErasedAndReady state before any line is
                // sent.
                ValidateBootloaderState(initialResponse, BootloaderState.ErasedAndReady);
                // The erase is complete by this point; from here on, a failure leaves the device
                // without firmware.
                await DelayIncrease();

                AppendStatus("Programming new firmware...");
                // The progress bar returns to the normal colour after a previous error turned it
                // red.
                Progress.Foreground = normalProgressBrush;
                for (var i = 0; i < programLines.Length; i++)
                {
                    // Skip if line is empty.
                    if (String.IsNullOrEmpty(programLines[i])) { continue; }

                    // Program each line.
                    var programResponse = await device.Bootloader.Program(programLines[i], ValidateWithoutIDToggle.IsChecked.Value);
                    // A non-success reply throws and stops programming partway; ProgramDevice
                    // reports it as a failed program.
                    ValidateBootloaderResult(programResponse);

                    // Display status.
                    Progress.Value = NumUtil.Clamp(Convert.ToDouble(i) / Convert.ToDouble(programLines.Length) * 100, 0, 100);
                }

                // Get value from client.
                var statusResponse = await device.Bootloader.Status(ValidateWithoutIDToggle.IsChecked.Value, false);

                // Validate response.
                ValidateBootloaderResult(statusResponse);
                // The device must report ProgrammedComplete, confirming it took the whole image.
                ValidateBootloaderState(statusResponse, BootloaderState.ProgrammedComplete);

                // Get value from client.
                var exitResponse = await this.Action(() => device.Bootloader.Exit(), response => "Exited device bootloader.", "Failed to exit device bootloader.");

                // Update baud rate to original rate.
                await ((ModbusConnection)device.Connection).Update(baudRate: originalBaud);

                // Refresh version.
                var manufactureInfo = await device.ManufactureInfo.Read.Run(3);
                // Version is read at the original rate, after the bootloader exit, to confirm that
                // the new firmware runs.
                AppendStatus("Updated Device Version: " + manufactureInfo.Version.Original);

                // Complete operation.
                Progress.Value = 100;
                // Green marks success, replacing the normal progress colour.
                Progress.Foreground = WPFUtil.HexBrush("#4BB543");

                // Complete operation for automation.
                if (autoArgs.HasValue(out _))
                {
                    await Task.Delay(2000);
                    // With automation arguments the window closes itself two seconds after
                    // success.
                    Close();
                }
            }

            // Blank lines are dropped before streaming. A line starting with ':' is a timed
            // command sent with Transact; a "C Max Baud" line may lower the rate; any other line
            // is written without a reply and paced by its transmission time.
            async Task ProgramV10(Device device, String firmwareFile, Int32 originalBaud, Int32? bootloaderBaud)
            {
                // Load firmware file.
                String[] programLines;
                // Position of the current rate in _baudRates; the write pacing below divides by
                // the rate found at this position.
                Int32 bootloaderBaudIndex;
                // Captured so data lines can return to the normal timeout after a script line has
                // changed it.
                TimeSpan originalTimeout = ((ModbusConnection)device.Connection).Timeout;
                AppendStatus("Starting operation.", normalBrush);
                // A read failure returns before the device is touched.
                try
                {
                    // Read all lines from file.
                    programLines = await File.ReadAllLinesAsync(firmwareFile);

                    // Strip out empty lines.
                    programLines = programLines.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();
                }
                catch (Exception e)
                {
                    messageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to load firmware file. The operation has been canceled, and the device is unchanged."), "Message");
                    return;
                }

                // Validate firmware file.
                if (!programLines.Any(line => !String.IsNullOrWhiteSpace(line)))
                {
                    // After the blank-line filter this only triggers when the file had no
                    // non-blank lines at all.
                    messageManager.ShowOK("Firmware file is empty. The operation has been canceled, and the device is unchanged.", "Message");
                    return;
                }

                await DelayIncrease();
                AppendStatus("Read firmware file.");

                // Ensure bootloader connection.
                AppendStatus("Ensuring bootloader connection...");
                // The true flag selects the 10-and-later form of the exit command. The host is
                // left at originalBaud afterwards.
                await EnsureBootloaderExit(device, originalBaud, ValidateWithoutIDToggle.IsChecked.Value, true);
                await DelayIncrease();
                await EnsureBootloaderEntrance(device, ValidateWithoutIDToggle.IsChecked.Value, true);
                AppendStatus("Bootloader connection ensured.");
                await DelayIncrease();

                // Change baud rate if set.
                var enterBootResponse = await this.Action(() => device.Bootloader.WriteTempBaudRate(bootloaderBaud.Value, false, true), response => $"Changed temporary baud rate to ({bootloaderBaud.Value}).", "Failed to change temporary baud rate.");
                // Unlike ProgramV8, there is no host rate switch or erase step between this and
                // the streaming loop.
                ValidateBootloaderResult(enterBootResponse);

                AppendStatus("Programming new firmware...");
                Progress.Foreground = normalProgressBrush;
                await DelayIncrease();

                //Assumes they are already in the proper baud rate.
                bootloaderBaudIndex = Array.IndexOf(_baudRates, bootloaderBaud.Value);

                // Script lines may change the timeout or the rate partway through, and data lines
                // always use whatever rate is current.
                for (var j = 0; j < programLines.Length; j++)
                {
                    String firmwareLine = programLines[j];    //Line in the firmware file

                    // Lines are non-blank, so index 0 always exists.
                    if (firmwareLine[0] == ':')
                    {
                        // Splits on ':', drops empty or blank fields and trims the rest.
                        // ":5:2:CMD" becomes ["5", "2", "CMD"]: the second field is the timeout in
                        // seconds and the third is the command.
                        String[] ParsedScriptLine = firmwareLine.Split(':', StringSplitOptions.RemoveEmptyEntries).Where(x => !String.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
                        var TimeoutSec = float.Parse(ParsedScriptLine[0]);
                        var TimeoutLocal = float.Parse(ParsedScriptLine[1]);  //Timeout to set for the action
                        // The command is prefixed with the device ID and sent with Transact, which
                        // waits up to the new timeout.
                        String Action = ParsedScriptLine[2];

                        //Update timeout.
                        await ((ModbusConnection)device.Connection).Update(timeout: TimeSpan.FromSeconds(TimeoutLocal));

                        //Send line to device.
                        var Result = await device.Connection.Transact(device.DeviceID + Action);
                    }
                    else if (firmwareLine.StartsWith("C Max Baud"))
                    {
                        // The last space-separated token is the limit, so "C Max Baud 3" gives 3.
                        Int32 MaxBaud = Int32.Parse(firmwareLine.Split(' ', StringSplitOptions.None).Select(x => x.Trim()).ToArray().Last());

                        // Example: with a bootloader rate of 57600 (position 4) and a limit of 3,
                        // the result is position 3. The device is told ID 3 and the host moves to
                        // 38400.
                        Int32 bootloaderBaudIndex2 = Array.IndexOf(_baudRates, bootloaderBaud.Value);
                        var newBaudIndex = Math.Min(bootloaderBaudIndex2, MaxBaud);

                        // When the limit does not lower the position, the current rate stays.
                        if (bootloaderBaudIndex2 == newBaudIndex)
                            continue;

                        try
                        {
                            // The device is told the position first; the host then follows to the
                            // rate at that position.
                            await device.Bootloader.WriteTempBaudRateID(newBaudIndex, true, true);
                            // The host switches to the rate at the chosen position so both sides
                            // match, and the data lines are paced at that rate.
                            await ((ModbusConnection)device.Connection).Update(baudRate: _baudRates[newBaudIndex]);
                            // Later data lines are paced at the new rate.
                            bootloaderBaudIndex = newBaudIndex;
                        }
                        catch (Exception e)
                        {
                            // Wrapped so the status box shows a baud-rate message with the
                            // original error as the inner exception.
                            throw new Exception("Baud rate not supported.", e);
                        }
                    }
                    else
                    {
                        //Restore timeout if a script line changed it.
                        if (device.Connection.Timeout != originalTimeout)
                        {
                            // Data lines go back to the timeout captured at the start.
                            await ((ModbusConnection)device.Connection).Update(timeout: originalTimeout);
                        }

                        // No reply is awaited. The delay after it paces the stream: a 43-character
                        // line at 57600 baud waits (43+2)×10/57600 ≈ 7.8 ms.
                        await device.Connection.WriteLineNoResponse(device.DeviceID + firmwareLine);

                        //Wait for the line to be sent (10 bits per character, plus CR line feed).
                        await Task.Delay(TimeSpan.FromSeconds((firmwareLine.Length + 2d) * 10d / _baudRates[bootloaderBaudIndex]));
                        // Progress counts only non-blank lines here. The last line reaches just
                        // under 100%, and success sets it to 100 later.
                        Progress.Value = NumUtil.Clamp(Convert.ToDouble(j) / Convert.ToDouble(programLines.Length) * 100, 0, 100);
                    }
                }

                // After the final line, the bare device ID (or an empty string when there is none)
                // is sent as a transaction, followed by an "R" command.
                var Response = await device.Connection.Transact(device.DeviceID ?? "");

                String version = await device.Connection.Transact(device.DeviceID + "R");
                AppendStatus("Exited device bootloader.");

                // Waits a second after those commands before the host switches back to the
                // original rate.
                await Task.Delay(1 * 1000);

                // Change baud rate to original rate.
                await ((ModbusConnection)device.Connection).Update(baudRate: originalBaud);

                // Refresh version.
                var manufactureInfo = await device.ManufactureInfo.Read.Run(3);
                // Version is re-read at the original rate to show the firmware now running.
                AppendStatus("Updated Device Version: " + manufactureInfo.Version.Original);

                // Complete operation.
                Progress.Value = 100;
                Progress.Foreground = WPFUtil.HexBrush("#4BB543");

                // Complete operation for automation.
                if (autoArgs.HasValue(out _))
                {
                    await Task.Delay(2000);
                    // With automation arguments the window closes itself two seconds after
                    // success.
                    Close();
                }
            }

            // Writes the text to the status box in the given colour and also shows it in a message
            // box.
            void AppendStatusAndShow(String text, Option<Brush> brush = default)
            {
                AppendStatus(text, brush);
                messageManager.ShowOK(text, "Message");
            }
        }

        /// <summary>
        /// async void, so the caller does not wait for it. It closes any stored connection, pauses
        /// a second, then closes the window.
        /// </summary>
        private async void ExitProcess()
        {
            // Handle current device.
            if (Device.HasValue(out var device))
            {
                await device.Connection.Close();

                // Wait 1 second for any polling operation to stop.
                await Task.Delay(1000);
            }

            // Close this window.
            Close();
        }

        #region Helper Functions
        /// <summary>
        /// Runs the action and logs the success text built from its reply. Any failure, including
        /// one thrown by the formatter, is rethrown with the fail text as the outer message and the
        /// original error as the inner exception.
        /// </summary>
        private async Task<T> Action<T>(Func<Task<T>> action, Func<T, String> success, String fail)
        {
            try
            {
                var response = await action();
                AppendStatus(success(response));
                return response;
            }
            catch (Exception e)
            {
                throw new Exception(fail, e);
            }
        }

        /// <summary>
        /// Appends a line and scrolls to it. A brush sets Foreground for the whole status box, so
        /// earlier lines change colour too.
        /// </summary>
        private void AppendStatus(String text, Option<Brush> brush = default)
        {
            Status.AppendText(text + Environment.NewLine);
            if (brush.HasValue(out var b)) { Status.Foreground = b; }
            Status.ScrollToEnd();
        }

        /// <summary>
        /// A null (indeterminate) toggle or an unchecked one adds no delay; only a checked toggle
        /// pauses for one second.
        /// </summary>
        private async Task DelayIncrease()
        {
            if (IncreaseDelayToggle.IsChecked.HasValue)
            {
                if (IncreaseDelayToggle.IsChecked.Value)
                { await Task.Delay(1000); }
            }
        }

        /// <summary>
        /// Compares extensions case-insensitively, so "X.FWF" is listed. Items carry the full path
        /// as value and the file name as display text.
        /// </summary>
        private void SetFirmwareFilesSource()
        {
            FirmwareFile.SetItemsSource(Directory.GetFiles(FirmwareFilesPath).Where(x => Path.GetExtension(x).ToLower() == ".fwf").Select(file => ObjectUtil.Named(file, Path.GetFileName(file))));
        }

        /// <summary>
        /// Drops the timeout to 50 ms and tries an exit at the current rate. On failure it tries
        /// each listed rate other than originalBaud and stops at the first exit that succeeds; for
        /// originalBaud 19200 it tries 57600, 115200, 230400, 38400, 9600, then 2400. The timeout
        /// and originalBaud are restored in every case.
        /// </summary>
        private async Task EnsureBootloaderExit(Device device, Int32 originalBaud, Boolean validateWithoutId, Boolean is10vplus = false)
        {
            // Exit while shortening timeout and checking other baud rates.
            TimeSpan originalTimeout = device.Connection.Timeout;
            await device.Connection.Update(timeout: TimeSpan.FromMilliseconds(50));
            try
            {
                // Try exit normally.
                await device.Bootloader.Exit(validateWithoutId, is10vplus);
            }
            catch
            {
                // Try other rates.
                foreach (var baud in new Int32[] { 57600, 19200, 115200, 230400, 38400, 9600, 2400 }.Where(x => x != originalBaud))
                {
                    // A rate the host cannot switch to is skipped.
                    try { await ((ModbusConnection)device.Connection).Update(baudRate: baud); }
                    catch { continue; }
                    // Returning here still runs the finally block, which restores the timeout and
                    // the original rate.
                    try { await device.Bootloader.Exit(validateWithoutId, is10vplus); return; }
                    catch { }
                }
            }
            finally
            {
                // Reset timeout.
                await ((ModbusConnection)device.Connection).Update(timeout: originalTimeout, baudRate: originalBaud);
            }
        }

        /// <summary>
        /// Errors are ignored; the steps that follow expose an entry that did not happen.
        /// </summary>
        private async Task EnsureBootloaderEntrance(Device device, Boolean validateWithoutId, Boolean is10vplus = false)
        {
            try { await device.Bootloader.Enter(validateWithoutId, is10vplus); } catch { }
        }

        /// <summary>
        /// A single exit attempt at the current settings, with errors ignored. This keeps
        /// ProgramDevice's finally block from throwing.
        /// </summary>
        private async Task EnsureBootloaderExit(Device device, Boolean validateWithoutId, Boolean is10vplus = false)
        {
            try { await device.Bootloader.Exit(validateWithoutId, is10vplus); } catch { }
        }

        private void ValidateBootloaderResult(BootloaderResponse response)
        {
            // Any result other than Success throws, stopping the current operation and naming the
            // result received.
            if (response.Result != BootloaderResult.Success) { throw new Exception($"Bootloader responded with a non-success result ({response.Result})."); }
        }

        private void ValidateBootloaderState(BootloaderResponse response, BootloaderState expected)
        {
            // Throws when the reported state differs, naming both the received state and the
            // expected one.
            if (response.State != expected) { throw new Exception($"Unexpected bootloader state ({response.State}), expected ({expected})."); }
        }
        #endregion
    }
}
