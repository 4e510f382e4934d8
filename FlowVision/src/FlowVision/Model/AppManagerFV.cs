/*
 * Holds the application's shared state and moves it between memory and JSON or XML files in a
 * per-user state directory. The constructor registers JSON mappings for logs, devices, analysis
 * results and references, then subscribes to device, log, settings and serial-log streams to push
 * or dismiss keyed notifications in three-second batches. LoadState or LoadStateSynchronously then
 * restores state in a fixed order: settings, fluid tables, serial logging, devices, IO devices,
 * logs, charts, scripts, custom values, user events and finally the dock layout, followed by an
 * update check. Every save and most loads run inside Queue.Run, and all file paths derive from the
 * static StatePath.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Charts;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Database;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Telerik.Windows.Controls;
using CyviraLogs = Cyvira.Core.Logs;
using System.ComponentModel;
using System.Windows.Threading;
using System.Diagnostics;
using Cyvira.Core.Logs;
using Cyvira.Core.Commands.CODA;

namespace FlowVision.Model
{
	/// <summary>
	/// The entry point/main "scene" for the application.
	/// This class is more or less the top-most entry point and
	/// all other components are derived from it and can be accessed
	/// via an instance of this class.
	/// </summary>
	public class AppManagerFV : AppManagerWPF
	{

		public const string Name = "FlowVision 2.0";
		/// <summary>
		/// Base address for update checks: CheckForUpdates reads a version file under it and
		/// downloads the file named by that check from the same base.
		/// </summary>
		public const string ReleaseURL = "https://www.vendor.example/downloads/FlowVision2.0";

		/// <summary>
		/// The directory where application-level settings are stored (only when --user flag is not enabled)
		/// Defaults to Documents\\Cyvira_Scientific\\FlowVision_2.0
		/// </summary>
		public static Locked<string> StatePath { get; } = LockedUtil.Locked(System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Cyvira_Scientific", "FlowVision_2.0"));
		/// <summary> Indicates whether the app was started with the --user flag and is therefore using a custom user path </summary>
		public static Locked<bool> HasCustomStatePath { get; } = LockedUtil.Locked(false);
		/// <summary>
		/// Set and cleared by MasterReset after a yes/no prompt; the prompt ties it to a reset that
		/// runs when the program closes, so setting the flag deletes nothing by itself.
		/// </summary>
		public bool MasterResetEnabled = false;

		/// <summary>
		/// Each path is recomputed from StatePath on every access, so changing StatePath, for
		/// example for a custom user path, before the first load or save redirects every state file
		/// at once.
		/// </summary>
		private static string SettingsPath => Path.Combine(StatePath.Value, "Settings.json");
		private static string DockLayoutPath => Path.Combine(StatePath.Value, "DockLayout.xml");
		private static string DockLayoutDataPath => Path.Combine(StatePath.Value, "DockLayoutData.json");

		private static string DevicesPath => Path.Combine(StatePath.Value, "Devices.json");
		private static string OptimizationHistoryPath => Path.Combine(StatePath.Value, "Optimization.json");
		private static string ResponseAnalysisHistoryPath => Path.Combine(StatePath.Value, "ResponseAnalysis.json");

		private static string CODADevicesPath => Path.Combine(StatePath.Value, "CODADevices.json");
		private static string BASISDevicesPath => Path.Combine(StatePath.Value, "BASISDevices.json");

		private static string CyviraStandardGasesPath => Path.Combine(StatePath.Value, "CyviraStandardGases.json");
		private static string CyviraNonstandardFluidsPath => Path.Combine(StatePath.Value, "CyviraNonstandardFluids.json");
		private static string LogsPath => Path.Combine(StatePath.Value, "Logs.json");
		private static string ChartsPath => Path.Combine(StatePath.Value, "Charts.json");
		private static string ScriptsPath => Path.Combine(StatePath.Value, "Scripts.json");
		private static string CustomValuesPath => Path.Combine(StatePath.Value, "CustomValues.json");
		private static string UserEventsPath => Path.Combine(StatePath.Value, "UserEvents.json");
		private static string IODevicesPath => Path.Combine(StatePath.Value, "IODevices.json");

		/// <summary>
		/// With a custom state path the CSV goes in the parent directory of the state folder;
		/// otherwise it goes on the desktop. Example: StatePath C:\Data\Profile gives
		/// C:\Data\FV_Serial_Log.csv.
		/// </summary>
		private static string SerialLoggerPath => Path.Combine(
			HasCustomStatePath.Value ? Path.GetDirectoryName(StatePath.Value) : Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
			"FV_Serial_Log.csv"
		);

		/// <summary>
		/// Starts with all ten Settings options empty, so Settings can be read before LoadSettings
		/// runs or when no settings file exists.
		/// </summary>
		private readonly Signal<Settings> _settings = SignalUtil.Signal(new Settings(
			new Option<System.Drawing.RectangleF>(),
			new Option<Cyvira.WPF.Util.WindowMode>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<bool>(),
			new Option<string>()
		));
		/// <summary>
		/// The private setter writes through the signal, so replacing the whole value in
		/// LoadSettings reaches SettingsChanges subscribers; changing a property on the current
		/// object does not.
		/// </summary>
		public Settings Settings
		{
			get => _settings.Value;
			private set => _settings.Value = value;
		}
		public IObservable<Settings> SettingsChanges => _settings.Values.WithChanges();

		/// <summary>
		/// Sink for failures of SerialLogger.Append raised in the SetupSerialLog subscriptions; the
		/// constructor batches it every three seconds into one error notification showing the
		/// latest failure.
		/// </summary>
		private static readonly Subject<Exception> SerialLoggerErrors = new Subject<Exception>();

		/// <summary>
		/// Copied from the constructor's skipUpdates; LoadSettings then forces
		/// Settings.CheckForUpdates off, and both load paths pass it as the skip flag to
		/// CheckForUpdates.
		/// </summary>
		public bool DisableUpdates;
		/// <summary>
		/// Receives the download percentage from the WebClient progress event while an update
		/// downloads.
		/// </summary>
		private readonly Subject<int> _updateProgressChanged = new Subject<int>();
		public IObservable<int> UpdateProgressChanged => _updateProgressChanged.AsObservable();

		/// <summary>
		/// Emits true just before an update download starts and false when it completes, whether it
		/// failed or succeeded.
		/// </summary>
		private readonly Subject<bool> _isDownloadingUpdateChanged = new Subject<bool>();
		public IObservable<bool> IsDownloadingUpdateChanged => _isDownloadingUpdateChanged.AsObservable();

		public LogManager LogManager { get; }
		public ChartManager ChartManager { get; }
		public FlowVision.Views.Nodes.NodeManagerFV NodeManagerFV { get; }
		/// <summary>
		/// Filled by LoadFluidLists from the state files or, when a file is absent, from embedded
		/// resources; SaveFluidLists writes them back only where no file exists yet.
		/// </summary>
		public ImmutableList<StandardGas> GasDensityTableStandard { get; set; }
		public ImmutableList<NonStandardFluid> GasDensityTableNonstandard { get; set; }
		/// <summary>
		/// Exposes the same NodeManagerFV instance through the base class's NodeManager member.
		/// </summary>
		public override FlowVision.Views.Nodes.NodeManagerFV NodeManager => NodeManagerFV;

		/// <summary> Indicates whether any scripts or user events exist </summary>
		public bool HasAutomation => ScriptManager.Scripts.Any() || UserEventManager.UserEvents.Any();

		/// <summary>
		/// Assigned by SetupSerialLog, which throws if it is already set; since LoadState and
		/// LoadStateSynchronously both call SetupSerialLog, only one load may run per instance.
		/// </summary>
		private SerialLogger SerialLogger;

		/// <summary>
		/// Constructs a new instance of the application state manager.
		/// The <see cref="LoadState"/> method can be used to populate this manager
		/// with the application's latest settings, devices, logs, charts, etc.
		/// which will otherwise default to empty.
		/// </summary>
		public AppManagerFV(bool skipUpdates = false) : base()
		{
			/// Make the "FlowVision" namespace the "root" namespace
			/// for the purposes of exception logging
			ExceptionUtil.RegisterRootNamespace("FlowVision");

			// The reference mappings registered below read DeviceManager and LogManager only when
			// a reference is resolved, not when the mapping is registered.
			LogManager = new LogManager();
			ChartManager = new ChartManager();
			// The node manager is handed this instance, so it can reach the other managers through
			// it.
			NodeManagerFV = new FlowVision.Views.Nodes.NodeManagerFV(this);
			DisableUpdates = skipUpdates;

			// On reading, an enabled CSV log starts at once if Settings.ResumeLoggingOnStartup is
			// set, so settings must be loaded before LoadLogs for the saved preference to apply.
			JSONService.MapType(
				(CSVLog x) => new { x.Enabled, x.Name, x.Rate, x.Entries, x.Path, x.Split, x.SkipValidation, x.CustomDateTimeFormat, x.AppendElapsedTimeColumn },
				(x) => new CSVLog(x.Name, x.Rate, x.Entries, x.Path, x.Split, x.SkipValidation, x.CustomDateTimeFormat, x.AppendElapsedTimeColumn).Also((log) =>
				{
					if (x.Enabled && this.Settings.ResumeLoggingOnStartup)
					{
						log.Start();
					}
				}));
			// Same rule as the CSV mapping: an enabled database log restarts on read only when
			// ResumeLoggingOnStartup is already true.
			JSONService.MapType(
				(DBLog x) => new { x.Enabled, x.Name, x.Rate, x.Entries, x.DBConnectionType, x.DBConnectionString, x.TableName, x.CustomDateTimeFormat, x.AppendElapsedTimeColumn },
				(x) => new DBLog(x.Name, x.Rate, x.Entries, x.DBConnectionType, x.DBConnectionString, x.TableName, x.CustomDateTimeFormat, x.AppendElapsedTimeColumn).Also((log) =>
				{
					if (x.Enabled && this.Settings.ResumeLoggingOnStartup)
					{
						log.Start();
					}
				}));
			// Round-trips the six control characteristics by name; the constructor takes them in
			// the order Delay, Constant, Rise, Bandwidth, Overshoot, Noise.
			JSONService.MapType(
					(ControlCharacteristics x) => new { x.Delay, x.Constant, x.Rise, x.Bandwidth, x.Overshoot, x.Noise },
					(x) => new ControlCharacteristics(x.Delay, x.Constant, x.Rise, x.Bandwidth, x.Overshoot, x.Noise)
				);
			JSONService.MapType(
					(PerformanceResults x) => new {
						x.Valve,
						x.UpOrDown,
						x.StatisticID,
						x.Algorithm,
						x.PGain,
						x.IGain,
						x.DGain,
						x.Characteristics,
						x.FinalProcessVariableValue,
						x.FinalValveDrive
					},
					(x) => new PerformanceResults(
						x.Valve,
						x.UpOrDown,
						x.StatisticID,
						x.Algorithm,
						x.PGain,
						x.IGain,
						x.DGain,
						x.Characteristics,
						x.FinalProcessVariableValue,
						x.FinalValveDrive
					)
				);
			// Written with Characteristics as one nested object but read back through a
			// constructor that takes the six values separately in the order Overshoot, Delay,
			// Constant, Rise, Bandwidth, Noise, which differs from the ControlCharacteristics
			// order above; keep that argument order when editing either side.
			JSONService.MapType(
					(ResponseAnalysis x) => new {
						x.Termination,
						x.Notes,
						x.SetpointUnitName,
						x.Characteristics,
						x.Timestamp,
						x.SetpointStart,
						x.SetpointTarget,
						x.CollectionTimeSeconds
					},
					(x) => new ResponseAnalysis(
						x.Termination,
						x.Notes,
						x.SetpointUnitName,
						x.Characteristics.Overshoot,
						x.Characteristics.Delay,
						x.Characteristics.Constant,
						x.Characteristics.Rise,
						x.Characteristics.Bandwidth,
						x.Characteristics.Noise,
						x.Timestamp,
						x.SetpointStart,
						x.SetpointTarget,
						x.CollectionTimeSeconds
					)
				);
			// Field-for-field round trip; DeviceGuid is the key LoadDevices uses to regroup these
			// results under their device.
			JSONService.MapType(
					(ResponseAnalysisResult x) => new {
						x.ID,
						x.DeviceGuid,
						x.Termination,
						x.Notes,
						x.Characteristics,
						x.SetpointUnitName,
						x.SetpointStart,
						x.SetpointTarget,
						x.CollectionTimeSeconds,
						x.Timestamp
					},
					(x) => new ResponseAnalysisResult(
						x.ID,
						x.DeviceGuid,
						x.Termination,
						x.Notes,
						x.Characteristics,
						x.SetpointUnitName,
						x.SetpointStart,
						x.SetpointTarget,
						x.CollectionTimeSeconds,
						x.Timestamp
					)
				);
			JSONService.MapType(
					(OptimizationResult x) => new {
						x.ID,
						x.DeviceGuid,
						x.Result,
						x.SpeedMode,
						x.Duration,
						x.Performance,
						x.ProcessVariableUnit,
						x.Timestamp,
						x.AsFoundPGain,
						x.AsFoundIGain,
						x.AsFoundDGain,
						x.TargetTimeConstant
					},
					(x) => new OptimizationResult(
						x.ID,
						x.DeviceGuid,
						x.Result,
						x.SpeedMode,
						x.Duration,
						x.Performance,
						x.ProcessVariableUnit,
						x.Timestamp,
						x.AsFoundPGain,
						x.AsFoundIGain,
						x.AsFoundDGain,
						x.TargetTimeConstant
					)
				);
			// PollingRate and ModbusID are written wrapped in Option.Some, and the read side
			// passes those Option-typed properties straight to the constructor.
			JSONService.MapType(
					(BASISDevice x) => new {
						x.Name,
						x.DeviceID,
						x.Connection,
						PollingRate = Option.Some(x.PollingRate),
						ModbusID = Option.Some(x.ModbusID)
					},
					(x) => new BASISDevice(
						x.Name,
						x.DeviceID,
						x.Connection,
						x.PollingRate,
						x.ModbusID
					)
				);
			// Stores only the referenced ID; on resolution the lambda searches
			// DeviceManager.Devices at that moment and casts the found value to BASISDevice, so
			// the ID must belong to a BASIS device.
			JSONService.MapType(
					(BASISDeviceReference x) => new {
						x.ID
					},
					(x) => new BASISDeviceReference(
						x.ID,
						(id) => this.DeviceManager.Devices.TryFind((c) => c.ID == id)
							.Map((c) => (BASISDevice)c.Value)
					)
				);
			// As with BASISDevice, polling rate, configuration and units are wrapped in
			// Option.Some when written; ConsiderController is stored as it is.
			JSONService.MapType(
					(CODADevice x) => new {
						x.Name,
						x.DeviceID,
						x.Connection,
						PollingRate = Option.Some(x.PollingRate),
						Config = Option.Some(x.Config),
						Units = Option.Some(x.Units),
						x.ConsiderController
					},
					(x) => new CODADevice(
						x.Name,
						x.DeviceID,
						x.Connection,
						x.PollingRate,
						x.Config,
						x.Units,
						x.ConsiderController
					)
				);
			// Resolved lazily against DeviceManager like the BASIS reference, with the found value
			// cast to CODADevice.
			JSONService.MapType(
					(CODADeviceReference x) => new {
						x.ID
					},
					(x) => new CODADeviceReference(
						x.ID,
						(id) => this.DeviceManager.Devices.TryFind((c) => c.ID == id)
							.Map((c) => (CODADevice)c.Value)
					)
				);
			// The device's optimization and response-analysis histories are embedded in this
			// projection too, although LoadDevices rebuilds them from the separate history files
			// instead.
			JSONService.MapType(
					(Device x) => new {
						x.Name,
						x.DeviceID,
						x.Connection,
						PollingRate = Option.Some(x.PollingRate),
						OptimizationHistory = Option.Some(x.OptimizationHistory),
						ResponseAnalysisHistory = Option.Some(x.ResponseAnalysisHistory)
					},
					(x) => new Device(
						x.Name,
						x.DeviceID,
						x.Connection,
						x.PollingRate,
						x.OptimizationHistory,
						x.ResponseAnalysisHistory
					)
				);
			// Resolution builds a new Device from the found entry's name, ID, connection, polling
			// rate and histories, so a reference to any device type yields a plain Device made at
			// the moment of lookup.
			JSONService.MapType(
					(DeviceReference x) => new {
						x.ID
					},
					(x) => new DeviceReference(
						x.ID,
						(id) => this.DeviceManager.Devices.TryFind((c) => c.ID == id)
							.Map((c) => (IDevice)new Device(c.Value.NameOrDefault, c.Value.DeviceID, c.Value.Connection, c.Value.PollingRate, c.Value.OptimizationHistory, c.Value.ResponseAnalysisHistory))
					)
				);
			// Resolves by ID against LogManager.Logs each time the reference is used.
			JSONService.MapType(
					(LogReference x) => new {
						x.ID
					},
					(x) => new LogReference(
						x.ID,
						(id) => this.LogManager.Logs.TryFind((c) => c.ID == id)
							.Map((c) => c.Value)
					)
				);
            // Registers subtype handling for Log and ViewData, the base types under which the logs
            // file and the dock layout data list are stored.
            JSONService.HandleSubTypes<Log>();
            JSONService.HandleSubTypes<ViewData>();

            try
			{
				// CreateDirectory succeeds when the folder already exists; if it fails the user is
				// only warned and construction continues.
				Directory.CreateDirectory(StatePath.Value);
			}
			catch (Exception e)
			{
				MessageManager.ShowOK($"{e.CombinedMessage("Failed to create state directory (" + StatePath.Value + ").")}{Environment.NewLine}Check that the directory is valid and accessible.{Environment.NewLine}If you continue, no settings or state will be saved. This is not recommended.", "Message");
			}

			// Shared by the notification texts below: each listed item goes on a new line indented
			// by four spaces.
			var indent = "    ";
			var nl = Environment.NewLine;

			// Polling statuses are collected in three-second windows and handled on the UI thread.
			// An empty window dismisses the error notification only when no devices remain, so an
			// existing warning otherwise stays up. A non-empty window reports the single status in
			// it with the most DevicePollingError entries.
			DeviceManager.PollingStatus.Buffer(TimeSpan.FromSeconds(3)).ObserveOnWPF().Subscribe((buffer) =>
			{
				var errorNAME = "DEVICE_POLLING_ERRORS";
				if (!buffer.Any())
				{
					if (!DeviceManager.Devices.Any())
						NotificationManager.DismissByKey(errorNAME);
					return;
				}

				// MaxBy returns that status with its error count. Example: a window whose statuses
				// hold 0, 2 and 1 errors yields the second status and count 2, so the notification
				// lists two devices under the heading; if every status has 0 errors it is
				// dismissed.
				var (max, count) = buffer.MaxBy(xs => xs.OfType<DevicePollingError>().Count(), false);
				if (count > 0)
				{
					// Pushing and dismissing under the same key ties both to one notification.
					NotificationManager.PushByKey(errorNAME, new Cyvira.Core.Messaging.Notification(
						Cyvira.Core.Messaging.Urgency.Error,
						string.Join(nl + indent,
							max.OfType<DevicePollingError>().Select(x => x.Device.NameOrDefault + ": " + x.Error.Message)
								.Prepend("The following devices are producing errors:")
						)
					));
				}
				else
				{
					NotificationManager.DismissByKey(errorNAME);
				}
			});

			// Same windowing as device polling; an empty window dismisses the log-error
			// notification only if there are no logs or every log is disabled.
			LogManager.Status.Buffer(TimeSpan.FromSeconds(3)).ObserveOnWPF().Subscribe((buffer) =>
			{
				var errorNAME = "LOG_ERRORS";
				if (!buffer.Any())
				{
					if (!LogManager.Logs.Any() || LogManager.Logs.All((x) => !x.Value.Enabled))
						NotificationManager.DismissByKey(errorNAME);
					return;
				}

				var (max, count) = buffer.MaxBy(xs => xs.OfType<LogError>().Count(), false);
				if (count > 0)
				{
					NotificationManager.PushByKey(errorNAME, new Cyvira.Core.Messaging.Notification(
						Cyvira.Core.Messaging.Urgency.Error,
						string.Join(nl + indent,
							max.OfType<LogError>().Select(x => x.Log.Name + ": " + x.Error.Message)
								.Prepend("The following logs are producing errors:")
						)
					));
				}
				else
				{
					NotificationManager.DismissByKey(errorNAME);
				}
			});

			LogManager.EntriesStatus.Buffer(TimeSpan.FromSeconds(3)).ObserveOnWPF().Subscribe((buffer) =>
			{
				var errorNAME = "LOG_ENTRY_ERRORS";
				if (!buffer.Any())
				{
					if (!LogManager.Logs.Any() || LogManager.Logs.All((x) => !x.Value.Enabled))
						NotificationManager.DismissByKey(errorNAME);
					return;
				}

				// Each status here holds per-log entry states, so the score is the total
				// LogEntryError count across all logs. Example: statuses with totals 3 and 1 pick
				// the first; if all totals are 0 the notification is dismissed.
				var (max, count) = buffer.MaxBy((xs) => xs.Sum((x) => x.Status.OfType<LogEntryError>().Count()), false);
				if (count > 0)
				{
					NotificationManager.PushByKey(errorNAME, new Cyvira.Core.Messaging.Notification(
						Cyvira.Core.Messaging.Urgency.Warning,
						string.Join(nl + indent,
							max.SelectMany((x) =>
							{
								var errors = x.Status.OfType<LogEntryError>();
								if (!errors.Any())
									return Enumerable.Empty<string>();
								return errors.Select((item) => indent + item.LogEntry.Name + ": " + item.Error.Message)
									.Prepend(x.Log.Name + ":");
							}).Prepend("The following log entries are missing values:")
						)
					));
				}
				else
				{
					NotificationManager.DismissByKey(errorNAME);
				}
			});

			// Raised when a log's column layout changes and the old table or file was copied
			// aside; the message names both.
			LogManager.Migrations.ObserveOnWPF().Subscribe((x) =>
			{
				string message;
				if (x.Log is DBLog)
				{
					message =
							$"The column structure of the database table ({x.NewName}) has changed.{nl}" +
							$"The old data table has been copied to ({x.OldName}). " +
							$"It is recommended to notify consumers of this data.";
				}
				else if (x.Log is CSVLog)
				{
					message =
							$"The column structure of the CSV file ({x.NewName}) has changed.{nl}" +
							$"The old CSV file has been copied to ({x.OldName}). " +
							$"It is recommended to notify consumers of this data.";
				}
				else
				{
					// Only DBLog and CSVLog have message text; any other subtype throws here.
					throw new Exception($"Unexpected Log type ({x.Log.GetType().Name}).");
				}
				// A plain Push with a Dismiss button, so each migration gets its own notification
				// instead of replacing a keyed one.
				NotificationManager.Push(new Cyvira.Core.Messaging.Notification(
					Cyvira.Core.Messaging.Urgency.Warning,
					message,
					("Dismiss", (Func<Cyvira.Core.Messaging.Notification, Task>)DismissNotification)
					));
			});

			// Runs for each settings value on the UI thread and reads the current EnableSerialLog
			// to show or remove the info notice carrying SerialLoggerPath.
			SettingsChanges.ObserveOnWPF().Subscribe((x) =>
			{
				/// Toggle serial log notification
				var SERIAL_LOG_NOTIFICATION_KEY = "SERIAL_LOG_RUNNING";
				if (this.Settings.EnableSerialLog)
				{
					NotificationManager.PushByKey(
						SERIAL_LOG_NOTIFICATION_KEY,
						new Cyvira.Core.Messaging.Notification(
							Cyvira.Core.Messaging.Urgency.Info,
							$"All serial communication is currently being logged to the file:{Environment.NewLine}{SerialLoggerPath}{Environment.NewLine}" +
							$"Note that this file may grow very large if you leave this enabled for too long.{Environment.NewLine}" +
							"This setting can be adjusted from the settings menu."
						)
					);
				}
				else
				{
					NotificationManager.DismissByKey(SERIAL_LOG_NOTIFICATION_KEY);
				}
			});

			// Serial-log failures are buffered into three-second windows on the task pool; an
			// empty window dismisses the error, so the message disappears about three seconds
			// after failures stop, and a busy window shows only its last exception.
			SerialLoggerErrors.OnTaskPool().Buffer(TimeSpan.FromSeconds(3)).Subscribe((buffer) =>
			{
				var SERIAL_LOG_ERRORS_KEY = "SERIAL_LOG_ERRORS";
				if (!buffer.Any())
				{
					NotificationManager.DismissByKey(SERIAL_LOG_ERRORS_KEY);
					return;
				}
				NotificationManager.PushByKey(
					SERIAL_LOG_ERRORS_KEY,
					new Cyvira.Core.Messaging.Notification(
						Cyvira.Core.Messaging.Urgency.Error,
						buffer.Last().CombinedMessage($"Writing data to the serial log recently failed:{Environment.NewLine}Path: {SerialLoggerPath}{Environment.NewLine}")
					)
				);
			});
		}

		/// <summary>
		/// Returns early when told to skip, when the update-check setting is off or when there is
		/// no internet connection. The version check yields an optional pair of a version and a
		/// file name, and a notification is pushed only when that version is greater than the entry
		/// assembly's version.
		/// </summary>
		private void CheckForUpdates(bool skip)
		{
			if (skip || !Settings.CheckForUpdates)
				return;

			if (!InternetConnectionStatus.IsConnected())
				return;

			if (CheckLatestVersion($"{ReleaseURL}/Latest_Version.txt").HasValue(out var latest))
			{
				if (latest.Item1 > Assembly.GetEntryAssembly()?.GetName().Version)
				{
					// The notification offers three actions: dismiss it, open the version view and
					// close notification windows, or download and run the update.
					NotificationManager.Push(new Cyvira.Core.Messaging.Notification(
						Cyvira.Core.Messaging.Urgency.Info,
						$"A new version of this software is available: {latest.Item1}.",
						("Dismiss", DismissNotification),
						("What's New?", async (x) =>
						{
							App.Current.MainWindow.Toolbox.OpenVersionView();
							WPFUtil.CloseWindowsOfType<NotificationWindowNew>();
							await Task.CompletedTask;
						}),
						("Update", async (x) =>
						{
							// The file name from the version check names both the remote file
							// under ReleaseURL and the local copy in the temp directory.
							var (_, filename) = latest;

							if (!MessageManager.ShowYesNo("Download and install the update?", "Confirm").Yes) return;

							var url = new Uri($"{ReleaseURL}/{filename}", UriKind.Absolute);
							var targetPath = Path.Combine(Microsoft.VisualBasic.FileIO.SpecialDirectories.Temp, filename);

							// Progress and completion are reported through events because
							// DownloadFileAsync returns before the download finishes; the
							// completion handler below runs once at the end.
							var client = new WebClient();
							client.DownloadProgressChanged += (object sender, DownloadProgressChangedEventArgs args) =>
							{
								_updateProgressChanged.OnNext(args.ProgressPercentage);
							};
							client.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs args) =>
							{
								_isDownloadingUpdateChanged.OnNext(false);
								// On failure the user sees the error and the app keeps running; on
								// success the downloaded file is started with the argument shown
								// and the main window closes without its usual confirmation.
								if (args.Error != null)
								{
									MessageManager.ShowOK(args.Error.CombinedMessage("Failed to download the update."), "Message");
									return;
								}
								Process.Start(targetPath, "/VERYSILENT");
								App.Current.MainWindow.CloseNoConfirm();

							};
							// The flag goes true before the download starts so observers react at
							// once; the completion handler resets it on both outcomes.
							_isDownloadingUpdateChanged.OnNext(true);
							client.DownloadFileAsync(url, targetPath);

							// The work has been handed to the event handlers, so the action
							// completes immediately.
							await Task.CompletedTask;
						})
					));
				}
			}
		}

		/// <summary>
		/// Toggles the pending reset after a yes/no prompt; answering no in either branch leaves
		/// the flag as it was.
		/// </summary>
		public void MasterReset()
		{
			if (MasterResetEnabled)
			{
				if (MessageManager.ShowYesNo("A master reset is already enabled and will run upon closing the program. Do you wish to cancel it?", "Confirm").Yes)
				{
					MasterResetEnabled = false;
				}
			}
			else
			{
				if (MessageManager.ShowYesNo("A master reset will completely remove all data and configuration files from FlowVision upon closing the program. Are you sure you wish to proceed?", "Confirm").Yes)
				{
					MasterResetEnabled = true;
				}
			}
		}

		/// <summary>
		/// Deletes only the files directly inside StatePath, not subfolders or the folder itself.
		/// The first failure stops the loop and shows a message, so files already deleted stay gone
		/// and later ones remain.
		/// </summary>
		public static async Task DeleteAllSettings()
		{
			try
			{
				foreach (var file in Directory.GetFiles(StatePath.Value))
				{
					File.Delete(file);
				}
				// The only await in the method.
				await Task.Delay(1);
			}
			catch (Exception e)
			{
				// The static App.MessageManager is used because this method is static and cannot
				// reach the instance MessageManager.
				App.MessageManager.ShowOK(e.CombinedMessage("Failed to delete state directory."), "Message");
			}
		}

		/// <summary>
		/// Populates this manager with the most-recent state
		/// </summary>
		public void LoadStateSynchronously()
		{
			// ShowOnAdd is off while saved devices are re-added and set to true at the end, not to
			// its earlier value. Settings load first because the log mappings read
			// ResumeLoggingOnStartup and LoadSettings applies DisableUpdates; devices load before
			// logs, charts and scripts, whose references resolve against DeviceManager, and the
			// dock layout comes last because its panes look up devices, charts and scripts.
			DeviceManager.ShowOnAdd.Value = false;
			// Each step is wrapped so that its failure becomes a retryable notification and the
			// remaining steps still run.
			NotifyRetryDismissSync(async (_) => await LoadSettings(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Settings.");
			NotifyRetryDismissSync(async (_) => await LoadFluidLists(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load fluid density lists.");
			// Called directly, so an exception here, such as from a second call, is not turned
			// into a notification.
			SetupSerialLog();
			NotifyRetryDismissSync(async (_) => await LoadDevices(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Devices.");
			NotifyRetryDismissSync(async (_) => await LoadIODevices(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load IO Devices.");
			NotifyRetryDismissSync(async (_) => await LoadLogs(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Logs.");
			NotifyRetryDismissSync(async (_) => await LoadCharts(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Charts.");
			NotifyRetryDismissSync(async (_) => await LoadScripts(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Scripts.");
			NotifyRetryDismissSync(async (_) => await LoadCustomValues(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load User Expressions/Variables.");
			NotifyRetryDismissSync(async (_) => await LoadUserEvents(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load User Events.");
			NotifyRetryDismissSync(async (_) => await LoadDockLayout(App.Current.MainWindow.RadDocking), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Dock Layout.");
			DeviceManager.ShowOnAdd.Value = true;
			CheckForUpdates(skip: DisableUpdates);
		}

		/// <summary>
		/// Runs the operation with false and blocks the caller while still pumping the dispatcher.
		/// On failure it shows a notification offering Retry, which reruns the operation with true,
		/// dismisses the notification and pushes a success message, and Dismiss; a failed retry
		/// shows a message box. The shown callers ignore the bool argument.
		/// </summary>
		public void NotifyRetryDismissSync(Func<bool, Task> operation, Cyvira.Core.Messaging.Urgency urgency, string message)
		{
			try
			{
				var task = operation.Invoke(false);
				// A nested DispatcherFrame keeps processing UI messages until the task ends; when
				// called on the UI thread this lets steps that marshal work onto the dispatcher,
				// such as LoadDockLayout, finish instead of waiting forever on a blocked thread.
				var frame = new DispatcherFrame();
				// ContinueWith fires on success, fault or cancellation alike, so the frame exits
				// in every case.
				task.ContinueWith(_ => frame.Continue = false);
				Dispatcher.PushFrame(frame);
				// The task is finished by now; GetResult rethrows its original exception rather
				// than an AggregateException, and the catch below turns it into the notification.
				task.GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				Notify(
					new Cyvira.Core.Messaging.Notification(
						urgency,
						e.CombinedMessage(message),
						new (string, Func<Cyvira.Core.Messaging.Notification, Task>)[] {
						("Retry", async notification =>
						{
							try
							{
								await operation.Invoke(true);
								await DismissNotification(notification);
								NotificationManager.Push(new Cyvira.Core.Messaging.Notification(
									Cyvira.Core.Messaging.Urgency.Info,
									$"Settings loaded successfully."
								));
							}
							catch (Exception e)
							{
								MessageManager.ShowOK("Retry failed: " + e.Message, "Message");
							}
						}),
						("Dismiss", DismissNotification),
						}
					)
				);
			}
		}

		/// <summary>
		/// Asynchronous counterpart of LoadStateSynchronously with the same order and the same
		/// reasons for it; each step is awaited through NotifyRetryDismiss before the next begins.
		/// </summary>
		public async Task LoadState()
		{
			DeviceManager.ShowOnAdd.Value = false;
			await NotifyRetryDismiss(async (_) => await LoadSettings(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Settings.");
			await NotifyRetryDismiss(async (_) => await LoadFluidLists(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load fluid density lists.");
			SetupSerialLog();
			await NotifyRetryDismiss(async (_) => await LoadDevices(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Devices.");
			await NotifyRetryDismiss(async (_) => await LoadIODevices(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load IO Devices.");
			await NotifyRetryDismiss(async (_) => await LoadLogs(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Logs.");
			await NotifyRetryDismiss(async (_) => await LoadCharts(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Charts.");
			await NotifyRetryDismiss(async (_) => await LoadScripts(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Scripts.");
			await NotifyRetryDismiss(async (_) => await LoadCustomValues(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load User Expressions/Variables.");
			await NotifyRetryDismiss(async (_) => await LoadUserEvents(), Cyvira.Core.Messaging.Urgency.Error, "Failed to load User Events.");
			await NotifyRetryDismiss(async (_) => await LoadDockLayout(App.Current.MainWindow.RadDocking), Cyvira.Core.Messaging.Urgency.Error, "Failed to load Dock Layout.");
			DeviceManager.ShowOnAdd.Value = true;
			CheckForUpdates(skip: DisableUpdates);
		}

		/// <summary>
		/// Writes the whole current Settings object to Settings.json.
		/// </summary>
		public async Task SaveSettings()
		{
			await Queue.Run(async () =>
			{
				await JSONService.SerializeToFile<Settings>(SettingsPath, Settings);
			}, queueForMore: false);
		}

        /// <summary>
        /// Writes each fluid table only when its file does not exist yet, so a file already on disk
        /// is left untouched; on first use this seeds the files with the tables LoadFluidLists took
        /// from the embedded resources.
        /// </summary>
        public async Task SaveFluidLists()
		{
			await Queue.Run(async () =>
			{
				if (!File.Exists(CyviraNonstandardFluidsPath))
				{
					await JSONService.SerializeToFile<ImmutableList<NonStandardFluid>>(CyviraNonstandardFluidsPath, GasDensityTableNonstandard);
				}
				if (!File.Exists(CyviraStandardGasesPath))
				{
					await JSONService.SerializeToFile<ImmutableList<StandardGas>>(CyviraStandardGasesPath, GasDensityTableStandard);
				}
			}, queueForMore: false);
		}

		/// <summary>
		/// Saves the layout as two linked files: a JSON list of ViewData describing each pane's
		/// content and the docking control's XML layout. They are joined by each pane's
		/// serialization tag GUID, which LoadDockLayout uses to match them up again.
		/// </summary>
		public async Task SaveDockLayout(RadDocking radDocking)
		{
			await Queue.Run(async () =>
			{
				// Panes are UI objects, so they are read through the dispatcher; panes for which
				// ParsePane returns nothing are left out of the list.
				var allViewData = await App.Current.Dispatcher.InvokeAsync(() =>
					Option.Somes(
						radDocking.Panes.Select(ParsePane)
					).ToImmutableList()
				);
				await JSONService.SerializeToFile<ImmutableList<ViewData>>(DockLayoutDataPath, allViewData);

				using (var stream = new MemoryStream())
				{
					// SaveLayout must also run on the dispatcher; it fills the stream there and
					// the stream is read back here.
					Task RunInDispatcher() =>
						App.Current.Dispatcher.InvokeAsync(() => radDocking.SaveLayout(stream)).Task;

					await RunInDispatcher();
					// SaveLayout leaves the position at the end of the stream; without rewinding,
					// XmlDocument.Load would find no content.
					stream.Seek(0, SeekOrigin.Begin);

					// The XML is parsed and rewritten so the saved file is indented with four
					// spaces and puts each attribute on its own line.
					var settings = new XmlWriterSettings()
					{
						Indent = true,
						IndentChars = "".PadLeft(4, ' '),
						NewLineOnAttributes = true,
						ConformanceLevel = ConformanceLevel.Auto
					};
					using (var writer = XmlWriter.Create(DockLayoutPath, settings))
					{
						XmlDocument xmlDoc = new XmlDocument();
						xmlDoc.Load(stream);
						xmlDoc.WriteContentTo(writer);
					}
                }
            }, queueForMore: false);
		}

		/// Parses a RadPane for important information such as content type and map it to a ViewData for saving in the layout
		internal static Option<ViewData> ParsePane(RadPane pane)
		{
            // Only panes whose serialization tag parses as a GUID are recorded. The first matching
            // content type decides the ViewData, and device views also record which device kind
            // they show so LoadDockLayout can rebuild the right view. Any other content, or a
            // missing or invalid tag, yields an empty Option.
            var tagIDString = pane.GetValue(RadDocking.SerializationTagProperty) as string;
			if (tagIDString != null && Guid.TryParse(tagIDString, out var tagID))
			{
				if (pane.Content is DeviceView device_view)
				{
					// The device ID stays optional, so a view without a device still saves, with
					// an empty ID, and its pane is closed on load.
					return new DeviceViewData(tagID, device_view.Device.Map(x => x.ID), DeviceType.Cyvira);
				}
                else if (pane.Content is CODADeviceView coda_view)
                {
                    return new DeviceViewData(tagID, coda_view.Device.Map(x => x.ID), DeviceType.CODA);
                }
                else if(pane.Content is BASISDeviceView basis_view)
                {
                    return new DeviceViewData(tagID, basis_view.Device.Map(x => x.ID), DeviceType.BASIS);
                }
				else if (pane.Content is TerminalView terminal_view)
				{
					return new TerminalViewData(tagID, terminal_view.Connection);
				}
				else if (pane.Content is LogsView)
				{
					return new LogsViewData(tagID);
				}
                else if (pane.Content is ChartView chart_view)
                {
                    // The chart's display rate is kept alongside its ID and passed back to
                    // ChartView.Connect on load.
                    return new ChartViewData(tagID, chart_view.Chart.Map(x => x.ID), chart_view.ChartRate);
                }
                else if (pane.Content is ScriptView script_view)
                {
                    return new ScriptViewData(tagID, script_view.Script.Map(x => x.ID));
                }
            }
            return new Option<ViewData>();
		}

        /// Parses the layout data into a list of ViewData and the layout itself in an xml and restores the panes to a state saved previously
        public async Task LoadDockLayout(RadDocking radDocking)
        {
            // Does nothing unless both layout files exist. The XML layout is applied first, which
            // creates the panes, and then each pane is matched by its tag to its saved ViewData
            // and given fresh content. Per-pane failures are collected rather than thrown so the
            // other panes still load, and all of them are reported together at the end as one
            // AggregateException.
            await Queue.Run(async () =>
            {
                if (!File.Exists(DockLayoutPath) || !File.Exists(DockLayoutDataPath))
                    return;

                var allViewData = await JSONService.DeserializeFromFile<ImmutableList<ViewData>>(DockLayoutDataPath);

                // The file stays open until the dispatcher has finished LoadLayout, because the
                // await sits inside the using block.
                using (var stream = new FileStream(DockLayoutPath, FileMode.Open))
                {
                    Task RunInDispatcher() =>
                        App.Current.Dispatcher.InvokeAsync(() => radDocking.LoadLayout(stream)).Task;

                    await RunInDispatcher();
                }

                // tasks holds background connection setups started for terminal panes; errors
                // gathers every pane and task failure.
                var tasks = new List<Task>();
                var errors = new List<Exception>();

                Task RunInDispatcher1() =>
                    App.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Panes without a GUID tag are left as the layout created them.
                        foreach (var pane in radDocking.Panes)
                        {
                            try
                            {
                                var tagIDString = pane.GetValue(RadDocking.SerializationTagProperty) as string;
                                if (tagIDString == null || !Guid.TryParse(tagIDString, out var tagID))
                                {
                                    continue;
                                }
                                // A pane ParsePane gave no data for (Changelog, user event) is not restored.
                                allViewData.TryFind(x => x.Tag.Equals(tagID)).IfNone(pane.Close);
                                allViewData.TryFind(x => x.Tag.Equals(tagID)).IfSome(viewData =>
                                {
                                    switch (viewData)
                                    {
                                        case DeviceViewData device_view:
                                            // The pane closes unless the saved view had a device
                                            // ID and that device still exists in DeviceManager.
                                            if (!device_view.Device.HasValue(out var deviceID) || !DeviceManager.Find(deviceID).HasValue(out var device))
                                            {
                                                pane.Close();
                                                return;
                                            }
                                            // The device kind saved by ParsePane picks the view
                                            // class, and the stored device is cast to the matching
                                            // concrete type before it is connected.
                                            if (device_view.Type == DeviceType.BASIS)
                                            {
                                                App.Current.MainWindow.InitializePane(pane, (pane) =>
                                                new BASISDeviceView().Also(x =>
                                                {
                                                    x.Connect(this, pane, new Unique<BASISDevice>(device.ID, (BASISDevice)device.Value));
                                                }));

                                            }
                                            else if(device_view.Type == DeviceType.CODA)
                                            {
                                                App.Current.MainWindow.InitializePane(pane, (pane) =>
                                                new CODADeviceView().Also(x =>
                                                {
                                                    x.Connect(this, pane, new Unique<CODADevice>(device.ID, (CODADevice)device.Value));
                                                }));
                                            }
                                            else
                                            {
                                                App.Current.MainWindow.InitializePane(pane, (pane) =>
                                                new DeviceView().Also(x =>
                                                {
                                                    x.Connect(this, pane, new Unique<Device>(device.ID, (Device)device.Value));
                                                }));
                                            }
                                            break;

                                        case TerminalViewData terminal_view:
                                            var connection = terminal_view.Connection;
                                            // A terminal pane needs a saved connection; without
                                            // one it is closed.
                                            if (!connection.HasValue(out var conn))
                                            {
                                                pane.Close();
                                                return;
                                            }
                                            // When no similar connection is known yet, one is
                                            // added on the thread pool rather than on the
                                            // dispatcher, and the pane is still set up right away
                                            // with whatever FindSimilarOrKeep returns for the
                                            // saved connection.
                                            if (!DeviceManager.FindSimilar(conn).HasValue(out _))
                                            {
                                                tasks.Add(Task.Run(async () => await DeviceManager.AddExtraConnection(conn)));
                                            }
                                            App.Current.MainWindow.InitializePane(pane, (pane) =>
                                            new TerminalView().Also(x =>
                                            {
                                                x.Connect(this, pane, DeviceManager.FindSimilarOrKeep(conn));
                                            }));
                                            break;

                                        case LogsViewData logs_view:
                                            App.Current.MainWindow.InitializePane(pane, 
                                            (pane) => new LogsView().Also(x =>
                                            {
                                                x.Connect(this);
                                            }));
                                            break;

                                        case ChartViewData chart_view:
                                            // Same rule as device panes: the pane closes unless a
                                            // chart ID was saved and that chart still exists.
                                            if (!chart_view.Chart.HasValue(out var chart_guid) || !this.ChartManager.Find(chart_guid).HasValue(out var chart))
                                            {
                                                pane.Close();
                                                return;
                                            }
                                            App.Current.MainWindow.InitializePane(pane,
                                            (pane) => new ChartView().Also(x =>
                                            {
                                                x.Connect(this, pane, chart, chart_view.ChartRate);
                                            }));
                                            break;

                                        case ScriptViewData script_view:
                                            // Same rule for scripts: the pane closes unless the
                                            // saved script ID still resolves in ScriptManager.
                                            if (!script_view.Script.HasValue(out var script_guid) || !this.ScriptManager.Find(script_guid).HasValue(out var script))
                                            {
                                                pane.Close();
                                                return;
                                            }
                                            App.Current.MainWindow.InitializePane(pane,
                                            (pane) => new ScriptView().Also(x =>
                                            {
                                                x.Connect(this, script, pane);
                                            }));
                                            break;

                                        // ViewData types without a case here are reported through
                                        // errors, and their pane is left open.
                                        default:
                                            errors.Add(new Exception($"Unexpected ViewData type ({viewData.GetType().Name})."));
                                            break;
                                    }
                                });

                            }
                            catch (Exception e)
                            {
                                // Wraps the original exception and names the pane by its header,
                                // using <null> when it has none.
                                errors.Add(new Exception($"Failed to load pane ({pane.Header?.ToString() ?? "<null>"}).", e));
                            }
                        }
                    }).Task;

                await RunInDispatcher1();

                // Setup tasks are awaited one by one only after every pane is built, so connection
                // setup does not hold up the UI pass; each failure is recorded instead of stopping
                // the loop.
                foreach (var task in tasks)
                {
                    try
                    {
                        await task;
                    }
                    catch (Exception e)
                    {
                        errors.Add(new Exception($"Failed to perform setup task during pane initialization.", e));
                    }
                }
                // Throwing here lets the caller's retry notification report every pane failure at
                // once.
                if (errors.Any())
                {
                    throw new AggregateException("One or more panes failed to load.", errors);
                }
            }, queueForMore: false);
        }

        /// <summary>
        /// Splits the devices by DeviceType into three files, rebuilding each as a fresh object of
        /// its concrete class from the current fields. The optimization and response-analysis
        /// results of the devices in alicats are then flattened into two separate files, which
        /// LoadDevices regroups by DeviceGuid; results of BASIS and CODA devices are not collected.
        /// </summary>
        public async Task SaveDevices()
        {
            await Queue.Run(async () =>
            {
                // ToList materialises the plain devices because the list is used twice: once for
                // Devices.json and again for the history files.
                var alicats = DeviceManager.Devices
                .Where(x => x.Value.Type == DeviceType.Cyvira)
                .Select(x => new Unique<Device>(x.ID,
                    new Device(x.Value.NameOrDefault, x.Value.DeviceID, x.Value.Connection, x.Value.PollingRate, x.Value.OptimizationHistory, x.Value.ResponseAnalysisHistory)))
                .ToList();
                await JSONService.SerializeToFile<List<Unique<Device>>>(DevicesPath, alicats);

                // The cast to BASISDevice relies on Type matching the concrete class; the same
                // holds for the CODA casts below.
                await JSONService.SerializeToFile<IEnumerable<Unique<BASISDevice>>>(
					BASISDevicesPath,
					DeviceManager.Devices
						.Where(x => x.Value.Type == DeviceType.BASIS)
						.Select(x => new Unique<BASISDevice>(x.ID,
							new BASISDevice(x.Value.NameOrDefault, x.Value.DeviceID, x.Value.Connection, x.Value.PollingRate, ((BASISDevice)x.Value).ModbusID))));

				await JSONService.SerializeToFile<IEnumerable<Unique<CODADevice>>>(
					CODADevicesPath,
					DeviceManager.Devices
						.Where(x => x.Value.Type == DeviceType.CODA)
						.Select(x => new Unique<CODADevice>(x.ID,
							new CODADevice(x.Value.NameOrDefault, x.Value.DeviceID, x.Value.Connection, x.Value.PollingRate, ((CODADevice)x.Value).Config, ((CODADevice)x.Value).Units, ((CODADevice)x.Value).ConsiderController))));

				var optimizationHistoryList = new List<OptimizationResult>();
				var analysisHistoryList = new List<ResponseAnalysisResult>();

                foreach (var cyvira in alicats) {
					foreach (var result in cyvira.Value.OptimizationHistory)
					{
						optimizationHistoryList.Add(result);
					}
					foreach (var result in cyvira.Value.ResponseAnalysisHistory)
					{
						analysisHistoryList.Add(result);
					}
				}
				// Both history files are rewritten on every save, so a device removed since the
				// last save no longer contributes results to them.
				await JSONService.SerializeToFile<OptimizationResult[]>(OptimizationHistoryPath, optimizationHistoryList.ToArray());
				await JSONService.SerializeToFile<ResponseAnalysisResult[]>(ResponseAnalysisHistoryPath, analysisHistoryList.ToArray());
			}, queueForMore: false);
        }

		public async Task SaveIODevices()
		{
			await SaveUniqueItems(IODevicesPath, IODeviceManager);
		}

		public async Task SaveLogs()
		{
			await SaveUniqueItems(LogsPath, LogManager);
		}

		public async Task SaveCharts()
		{
			await SaveUniqueItems(ChartsPath, ChartManager);
		}

		public async Task SaveScripts()
		{
			await SaveUniqueItems(ScriptsPath, ScriptManager);
		}

		public async Task SaveCustomValues()
		{
			await SaveUniqueItems(CustomValuesPath, CustomValueManager);
		}

		public async Task SaveUserEvents()
		{
			await SaveUniqueItems(UserEventsPath, UserEventManager);
		}

		/// <summary>
		/// Writes the script as JSON to any chosen path, through the same queue as the state files;
		/// ImportScript reads such files back.
		/// </summary>
		public async Task ExportScript(Script script, string destPath)
		{
			await Queue.Run(async () =>
			{
				await JSONService.SerializeToFile(destPath, script);
			}, queueForMore: false);
		}

		/// <summary>
		/// Shared by six of the manager saves: writes manager.Items as a whole to the given file.
		/// </summary>
		private async Task SaveUniqueItems<T>(string path, UniqueItemManager<T> manager)
		{
			await Queue.Run(async () =>
			{
				await JSONService.SerializeToFile(path, manager.Items);
			}, queueForMore: false);
		}


		/// <summary>
		/// Keeps the default Settings when no file exists. A serialization error naming
		/// IsExtendedCharactersEnabled is repaired in the file and read again, and any other
		/// serialization error overwrites the file with the in-memory settings and rereads it.
		/// Other exceptions, such as malformed JSON raising JsonReaderException, reach the caller.
		/// </summary>
		public async Task LoadSettings()
		{
			await Queue.Run(async () =>
			{
				if (!File.Exists(SettingsPath))
					return;
				try
				{
					Settings = await JSONService.DeserializeFromFile<Settings>(SettingsPath);
				}
				catch (JsonSerializationException e)
				{
					/// We must first check for this exception type and its contents because
					/// the Json serializer could crash at some indeterminate point in the future
					/// should FlowVision be updated with changes to the Settings type.
					if (e.Message.Contains("IsExtendedCharactersEnabled"))
					{
						/// Manually patch the broken settings file with the default for the missing field
						var lines = await File.ReadAllLinesAsync(SettingsPath);
						// The missing property is inserted right after the first line containing
						// IsPollingControlVisible. Example: the line  "IsPollingControlVisible":
						// true  gains a trailing comma and is followed by
						// "IsExtendedCharactersEnabled": false.
						var i = lines.FirstIndexWhere((x) => x.Contains("IsPollingControlVisible"));
						var list = lines.ToList();
						// A comma is appended only when the line has none, so a line that already
						// ends in one keeps a single comma.
						if (!list[i].Contains(','))
						{
							list[i] = list[i] + ",";
						}
						list.Insert(i + 1, "  \"IsExtendedCharactersEnabled\": false");
						await File.WriteAllLinesAsync(SettingsPath, list);
						Settings = await JSONService.DeserializeFromFile<Settings>(SettingsPath);
					}
					else
					{
						NotificationManager.Push(new Cyvira.Core.Messaging.Notification(Cyvira.Core.Messaging.Urgency.Error,
						"Configuration corruption detected - settings will be reset to default values"));
						// SaveSettings writes the in-memory Settings, still the defaults or the
						// last loaded value at this point, over the unreadable file, and the
						// reread installs them.
						await SaveSettings();
						Settings = await JSONService.DeserializeFromFile<Settings>(SettingsPath);
					}
				}
				// This changes the property on the loaded object without going through the signal,
				// so SettingsChanges does not see it.
				if (DisableUpdates)
				{
					Settings.CheckForUpdates = false;
				}
			}, queueForMore: false);
		}

		/// <summary>
		/// Loads the devices from the last saved state,
		/// including the Optimization and ResponseAnalysis history of each device.
		/// </summary>
        public async Task LoadDevices()
        {
            await Queue.Run(async () =>
            {
                // Polling is paused while devices are re-added and set back to whatever it was
                // before.
                var originalPolling = DeviceManager.Polling.Value;
                DeviceManager.Polling.Value = false;

                // Histories are grouped by DeviceGuid, keeping file order. Example: results for A,
                // B, A give A two results in that order and B one; a device with no entry gets an
                // empty list.
                var deviceHistoryDictionary = new Dictionary<Guid, ImmutableList<OptimizationResult>>();
                var deviceResponseAnalysisDictionary = new Dictionary<Guid, ImmutableList<ResponseAnalysisResult>>();
                if (File.Exists(OptimizationHistoryPath))
                {
                    var OptimizationHistoryFromFile = await JSONService.DeserializeFromFile<OptimizationResult[]>(OptimizationHistoryPath);
                    foreach (OptimizationResult OptimizationHistoryInstance in OptimizationHistoryFromFile)
                    {
                        if (!deviceHistoryDictionary.ContainsKey(OptimizationHistoryInstance.DeviceGuid))
                        {
                            deviceHistoryDictionary.Add(OptimizationHistoryInstance.DeviceGuid, ImmutableList<OptimizationResult>.Empty);
                        }
                        var foundList = deviceHistoryDictionary[OptimizationHistoryInstance.DeviceGuid];
                        var newList = foundList.Append(OptimizationHistoryInstance);
                        deviceHistoryDictionary[OptimizationHistoryInstance.DeviceGuid] = newList.ToImmutableList();

                    }
                }
                if (File.Exists(ResponseAnalysisHistoryPath))
                {
                    var ResponseAnalysisFromFile = await JSONService.DeserializeFromFile<ResponseAnalysisResult[]>(ResponseAnalysisHistoryPath);
                    foreach (ResponseAnalysisResult ResponseAnalysisInstance in ResponseAnalysisFromFile)
                    {
                        if (!deviceResponseAnalysisDictionary.ContainsKey(ResponseAnalysisInstance.DeviceGuid))
                        {
                            deviceResponseAnalysisDictionary.Add(ResponseAnalysisInstance.DeviceGuid, ImmutableList<ResponseAnalysisResult>.Empty);
                        }
                        var foundList = deviceResponseAnalysisDictionary[ResponseAnalysisInstance.DeviceGuid];
                        var newList = foundList.Append(ResponseAnalysisInstance);
                        deviceResponseAnalysisDictionary[ResponseAnalysisInstance.DeviceGuid] = newList.ToImmutableList();
                    }
                }
                // A missing device file loads no devices of that kind. Each plain device is
                // rebuilt with its regrouped histories, not those embedded in Devices.json, and
                // keeps its saved ID so references and layout data still match it.
                var alicats = File.Exists(DevicesPath) ? await JSONService.DeserializeFromFile<ImmutableList<Unique<Device>>>(DevicesPath) : ImmutableList<Unique<Device>>.Empty;
                foreach (var cyvira in alicats)
                {
                    await DeviceManager.Add(new Unique<IDevice>(cyvira.ID, new Device(cyvira.Value.Name, cyvira.Value.DeviceID, cyvira.Value.Connection, cyvira.Value.PollingRate,
                        deviceHistoryDictionary.ContainsKey(cyvira.ID) ? deviceHistoryDictionary[cyvira.ID] : ImmutableList<OptimizationResult>.Empty,
                        deviceResponseAnalysisDictionary.ContainsKey(cyvira.ID) ? deviceResponseAnalysisDictionary[cyvira.ID] : ImmutableList<ResponseAnalysisResult>.Empty)));
                }
                // BASIS and CODA devices are added after the plain ones and are built without any
                // history.
                var basises = File.Exists(BASISDevicesPath) ? await JSONService.DeserializeFromFile<ImmutableList<Unique<BASISDevice>>>(BASISDevicesPath) : ImmutableList<Unique<BASISDevice>>.Empty;
                foreach (var basis in basises)
                {
                    await DeviceManager.Add(new Unique<IDevice>(basis.ID, new BASISDevice(basis.Value.Name, basis.Value.DeviceID, basis.Value.Connection, basis.Value.PollingRate, basis.Value.ModbusID)));
                }

                var codas = File.Exists(CODADevicesPath) ? await JSONService.DeserializeFromFile<ImmutableList<Unique<CODADevice>>>(CODADevicesPath) : ImmutableList<Unique<CODADevice>>.Empty;
                foreach (var coda in codas)
                {
                    await DeviceManager.Add(new Unique<IDevice>(coda.ID, new CODADevice(coda.Value.Name, coda.Value.DeviceID, coda.Value.Connection, coda.Value.PollingRate, coda.Value.Config, coda.Value.Units, coda.Value.ConsiderController)));
                }
                DeviceManager.Polling.Value = originalPolling;
            }, queueForMore: false);
        }

		public async Task LoadIODevices()
		{
			await LoadUniqueItems(IODevicesPath, IODeviceManager);
		}

        public async Task LoadLogs()
		{
			await LoadUniqueItems(LogsPath, LogManager);
		}

		public async Task LoadCharts()
		{
			await LoadUniqueItems(ChartsPath, ChartManager);
		}

		public async Task LoadScripts()
		{
			await LoadUniqueItems(ScriptsPath, ScriptManager);
		}

		public async Task LoadCustomValues()
		{
			await LoadUniqueItems(CustomValuesPath, CustomValueManager);
		}

		public async Task LoadUserEvents()
		{
			await LoadUniqueItems(UserEventsPath, UserEventManager);
		}

		/// <summary>
		/// A missing file is not an error. Items are added one at a time in file order with their
		/// saved IDs, each Add awaited before the next.
		/// </summary>
		private async Task LoadUniqueItems<T>(string path, UniqueItemManager<T> manager)
		{
			await Queue.Run(async () =>
			{
				if (!File.Exists(path))
					return;
				var items = await JSONService.DeserializeFromFile<ImmutableList<Unique<T>>>(path);
				foreach (var x in items)
				{
					await manager.Add(x);
				}
			}, queueForMore: false);
		}

		/// <summary>
		/// Returns null for a missing file. Files ending in .als are parsed line by line into
		/// serial-command and delay actions; any other file is read as a JSON Script.
		/// </summary>
		public async Task<Script> ImportScript(string path)
		{
			if (!File.Exists(path))
				return null;

            if (path.EndsWith(".als"))
            {
                var lines = await File.ReadAllLinesAsync(path);

                // time_so_far is the time in seconds already covered by inserted delays; devices
                // and id_to_reference cache each device and its UserValue so all commands for one
                // device share a single reference.
                var time_so_far = 0;
                var devices = new List<Unique<IDevice>>();
                var actions = new List<UserAction>();
                var id_to_reference = new Dictionary<Guid, UserValue<DeviceReference>>();

                foreach (var line in lines)
                {
                    // Each line holds a time, a colon, a one-character device ID and a command
                    // number. Example: 5:A 12 gives time 5, device A and command 12, because the
                    // text after the ID is trimmed.
                    var line_parts = line.Split(':');
                    var time_str = line_parts[0];
                    var device_str = line_parts[1][0].ToString();
                    var command_str = line_parts[1].Substring(1, line_parts[1].Length - 1).Trim();

                    // A non-numeric time or command rejects the whole file with null, not just
                    // that line.
                    if (!int.TryParse(time_str, out var time))
                        return null;

                    if (!int.TryParse(command_str, out var command))
                        return null;

                    // Devices already used in this file are searched first, then DeviceManager by
                    // DeviceID; the first match wins, and an unknown ID rejects the file.
                    var device = devices.Any((x) => x.Value.DeviceID == device_str) ? devices.First((x) => x.Value.DeviceID == device_str) : DeviceManager.Devices.FirstOrDefault(x => x.Value.DeviceID == device_str);
                    if (device == null)
                        return null;

                    if (devices.All((z) => z.Value.DeviceID != device_str))
                        devices.Add(device);
                    try
                    {
                        var ref_to_add = id_to_reference.ContainsKey(device.ID) ? id_to_reference[device.ID] : GetUserValueFromID(device.ID);
                        if (!id_to_reference.ContainsKey(device.ID))
                            id_to_reference.Add(device.ID, ref_to_add);

                        var action = new SerialCommandAction(ref_to_add, command.ToString());

                        // Times count from the start of the script, so only the gap is delayed.
                        // Example: lines at 0, 5, 5 and 8 give a command, a 5 s delay, two
                        // commands, a 3 s delay and a command; a time lower than the last adds no
                        // delay and does not move time_so_far back.
                        var diff = time - time_so_far;
                        if (diff > 0)
                        {
                            var delay = new DelayAction(TimeSpan.FromSeconds(diff));
                            time_so_far = time;

                            actions.Add(delay);
                        }

                        actions.Add(action);
                    }
                    catch (Exception)
                    {
                        // GetUserValueFromID throws for an unknown ID; that and any other failure
                        // in this block reject the file.
                        return null;
                    }
                }
                // The imported script gets an empty name.
                return new Script("", actions.ToImmutableList());
            }
            else
            {
                var script = await JSONService.DeserializeFromFile<Script>(path);
                return script;
            }
		}

		/// <summary>
		/// Checks that the device exists now, then returns a constant value whose reference looks
		/// the device up again through DeviceManager.Find each time it is resolved. An unknown ID
		/// throws.
		/// </summary>
		public UserValue<DeviceReference> GetUserValueFromID(Guid id)
		{
			if (DeviceManager.Devices.TryFind(x => x.ID == id).HasValue(out var _))
			{
				return new ConstantDeviceValue(new DeviceReference(id, c => DeviceManager.Find(c).Map(x => x.Value)));
			}
			throw new Exception($"Device or Device Variable ID ({id}) was not found.");
		}

		/// <summary>
		/// Each table comes from its state file when present, otherwise from a JSON resource
		/// embedded in the assembly. Unlike the other loads this does not run through Queue.Run.
		/// </summary>
		public async Task LoadFluidLists()
		{
			if (!File.Exists(CyviraStandardGasesPath))
			{
				using var rdr = Assembly.GetExecutingAssembly().GetManifestResourceStream("FlowVision.Model.gas_densities.json");
				using var reader = new StreamReader(rdr);
				var json = reader.ReadToEnd();
				// The var pattern always matches; the null check alone guards the assignment, so a
				// null result leaves the property unchanged.
				if (JsonConvert.DeserializeObject<ImmutableList<StandardGas>>(json) is var density_table && density_table != null)
					GasDensityTableStandard = density_table;
			}
			else
			{
				GasDensityTableStandard = await JSONService.DeserializeFromFile<ImmutableList<StandardGas>>(CyviraStandardGasesPath);
			}
			if (!File.Exists(CyviraNonstandardFluidsPath))
			{
				using var rdr = Assembly.GetExecutingAssembly().GetManifestResourceStream("FlowVision.Model.gas_densities_nonstandard.json");
				using var reader = new StreamReader(rdr);
				var json = reader.ReadToEnd();
				if (JsonConvert.DeserializeObject<ImmutableList<NonStandardFluid>>(json) is var fluid_table && fluid_table != null)
					GasDensityTableNonstandard = fluid_table;
			}
			else
			{
				GasDensityTableNonstandard = await JSONService.DeserializeFromFile<ImmutableList<NonStandardFluid>>(CyviraNonstandardFluidsPath);
			}
		}

		/// <summary>
		/// Hooks a window's Closed event to start the save on the thread pool without waiting for
		/// it; a failure shows a message naming what failed to save.
		/// </summary>
		private void SaveOnClose(Window window, Func<Task> save, string what)
		{
			window.Closed += (sender, e) =>
			{
				Task.Run(async () =>
				{
					try
					{
						await save();
					}
					catch (Exception ex)
					{
						MessageManager.ShowOK(ex.CombinedMessage($"Failed to save {what}."), "Message");
					}
				});
			};
		}

		/// <summary>
		/// Builds three parallel pipelines for written lines, read lines and connection errors.
		/// Whenever the set of connections changes, Switch drops the streams of the old set and
		/// merges those of the new one. Each event is timestamped, then filtered by EnableSerialLog
		/// at the moment it arrives, so toggling the setting needs no resubscription.
		/// </summary>
		private void SetupSerialLog()
		{
			if (SerialLogger != null)
				throw new InvalidOperationException("Serial Logger already set up.");

			// The logger is created unconditionally; the Where filters below decide whether
			// anything is written.
			SerialLogger = new SerialLogger(SerialLoggerPath);

			DeviceManager.ConnectionsChanges.Select(xs =>
				Observable.Merge(
					xs.Select(x =>
						x.OnWriteLine.Select(line => (Connection: x, Line: line))
					)
				)
			).Switch().WithTimes().Where(_ => this.Settings.EnableSerialLog).Subscribe(x =>
			{
				// Append failures go to SerialLoggerErrors so the subscription keeps running after
				// a failed write.
				try
				{
					SerialLogger.Append(x.value.Line, SerialLogger.Type.Write, x.value.Connection, x.time);
				}
				catch (Exception e)
				{
					SerialLoggerErrors.OnNext(e);
				}
			});

			DeviceManager.ConnectionsChanges.Select(xs =>
				Observable.Merge(
					xs.Select(x =>
						x.OnReadLine.Select(info => (Connection: x, Info: info))
					)
				)
			).Switch().WithTimes().Where(_ => this.Settings.EnableSerialLog).Subscribe(x =>
			{
				try
				{
					// Read entries also carry the initial and total response values reported with
					// the line.
					SerialLogger.Append(x.value.Info.Line, SerialLogger.Type.Read, x.value.Connection, x.time, (x.value.Info.InitialResponse, x.value.Info.TotalResponse));
				}
				catch (Exception e)
				{
					SerialLoggerErrors.OnNext(e);
				}
			});

			DeviceManager.ConnectionsChanges.Select(xs =>
				Observable.Merge(
					xs.Select(x =>
						x.OnError.Select(error => (Connection: x, Error: error))
					)
				)
			).Switch().WithTimes().Where(_ => this.Settings.EnableSerialLog).Subscribe(x =>
			{
				try
				{
					// Connection errors are logged by their message only.
					SerialLogger.Append(x.value.Error.Message, SerialLogger.Type.Error, x.value.Connection, x.time);
				}
				catch (Exception e)
				{
					SerialLoggerErrors.OnNext(e);
				}
			});
		}
	}
}
