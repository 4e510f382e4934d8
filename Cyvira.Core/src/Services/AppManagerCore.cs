/*
 * Builds the application core, which a subclass extends, and allows only one instance of it per
 * process. The constructor first claims a static flag under a lock, then creates the managers and
 * registers JSON mappings on the default JSON service. Each mapping has two lambdas: the first
 * lists the fields written out and the second rebuilds the object from them. The reference
 * mappings store only an ID and rebuild with a lookup closure over the managers, so the managers
 * must be assigned before these mappings are registered. CheckLatestVersion separately downloads a
 * two-line text file and reads a version number and a URL from it.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Messaging;
using Cyvira.Core.References;
using Cyvira.Core.Scripts;
using Cyvira.Core.Serialization;
using Cyvira.Core.Timing;
using Cyvira.Core.UserEvents;
using Cyvira.Core.Util;
using Cyvira.Core.IO;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using Sprache;
using static Cyvira.Core.Util.ParseUtil;
using Cyvira.Core.Database;
using Cyvira.Core.Values;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Actions;

namespace Cyvira.Core.Services
{
    public abstract class AppManagerCore : IDisposable
    {
        #region App Manager Fields

        public JSONService JSONService { get; }
        public NotificationManager NotificationManager { get; }
        public DeviceManager DeviceManager { get; }
        public ScriptManager ScriptManager { get; }
        public UserEventManager UserEventManager { get; }
        public CustomValueManager CustomValueManager { get; }
        public IODeviceManager IODeviceManager { get; }
        protected readonly CompositeDisposable Disposables = new CompositeDisposable();
        protected readonly AsyncQueue Queue = new AsyncQueue();

        #endregion

        public AppManagerCore()
        {
            // The check and the set happen under one lock, so two threads constructing at once
            // cannot both pass. Created is never reset, not even by Dispose, so any later
            // construction in the same process throws.
            lock (CreatedLock)
            {
                if (Created)
                {
                    throw new InvalidOperationException("AppManagerCore only supports a single instance.");
                }
                Created = true;
            }
            // The managers are created before the mappings because the reference rebuild lambdas
            // below read these properties.
            NotificationManager = new NotificationManager();
            DeviceManager = new DeviceManager();
            ScriptManager = new ScriptManager();
            UserEventManager = new UserEventManager();
            CustomValueManager = new CustomValueManager();
            IODeviceManager = new IODeviceManager();

            // JSON: serialization mapping

            JSONService = JSONService.Default;

            JSONService.MapType(
                (RectangleF v) => new { v.X, v.Y, v.Width, v.Height },
                v => new RectangleF(v.X, v.Y, v.Width, v.Height)
            );
            JSONService.MapType(
                (SerialPortConnection v) => new { v.Name, v.COMPort, v.BaudRate, v.NewLine, v.Timeout },
                v => new SerialPortConnection(v.COMPort, v.BaudRate, v.NewLine, v.Timeout)
            );
            // StopBits is wrapped in Option.Some, so the mapped shape carries it as an Option
            // value rather than a bare one.
            JSONService.MapType(
                (ModbusConnection v) => new { v.COMPort, v.BaudRate, v.NewLine, v.Timeout, StopBits = Option.Some(v.StopBits) },
                v => new ModbusConnection(v.COMPort, v.BaudRate, v.NewLine, v.Timeout, v.StopBits)
            );
            // Only DeviceID is written out; on rebuild the other two constructor arguments get
            // their default Option values.
            JSONService.MapType(
                (BlueGigaConnection v) => new { v.DeviceID },
                v => new BlueGigaConnection(v.DeviceID, default(Option<string>), default(Option<TimeSpan>))
            );
            JSONService.MapType(
                (USConvertersConnection v) => new { v.DeviceID },
                v => new USConvertersConnection(v.DeviceID, default(Option<string>), default(Option<TimeSpan>))
            );
            JSONService.MapType(
                (Device v) => new { v.Name, v.DeviceID, v.Connection, PollingRate = Option.Some(v.PollingRate) },
                v => new Device(v.Name, v.DeviceID, v.Connection, v.PollingRate, default, default)
            );
            // A MixModule is stored flattened as its wrapped Device's name, ID and connection. It
            // is rebuilt around a new Device whose polling rate is a default Option.
            JSONService.MapType(
                (MixModule v) => new { v.Device.Name, v.Device.DeviceID, v.Device.Connection },
                v => new MixModule(new Device(v.Name, v.DeviceID, v.Connection, default(Option<TimeSpan>), default, default))
            );
            JSONService.MapType(
                (Statistic v) => new { v.Category, v.ID, v.Name, v.ShortName },
                v => new Statistic(v.Category, v.ID, v.Name, v.ShortName)
            );
            // The first Match branch handles a stored MassUnitType with no value; it falls back to
            // the unit found in FeatureProperties.Units by category and ID, and a stored value is
            // used as it is.
            JSONService.MapType(
                (UnitOfMeasure v) => new { v.Category, v.ID, v.Name, v.MassUnitType },
                v => new UnitOfMeasure(v.Category, v.ID, v.Name, v.MassUnitType.Match(() => FeatureProperties.Units.Find(v.Category, v.ID).MassUnitType, a => (Option<MassUnitType>)a), default(Option<string>))
            );
            JSONService.MapType(
                (MeasurementInfo v) => new { v.Statistic, v.Unit },
                v => new MeasurementInfo(v.Statistic, v.Unit)
            );
            JSONService.MapType(
                (Reading v) => new { v.Info, v.Value },
                v => new Reading(v.Info, v.Value)
            );
            JSONService.MapType(
                (IODevice v) => new { v.SerialNumber, v.Name, v.IOType, v.AnalogConfig },
                v => new IODevice(v.SerialNumber, v.Name, v.IOType, v.AnalogConfig)
            );
            // Enabled is not a constructor argument. Instead, the rebuilt event is started when
            // the stored flag is true, so reading an enabled event from JSON also starts it.
            JSONService.MapType(
                (UserEvent v) => new { v.Enabled, v.Name, v.TriggerMode, v.Rate, v.Condition, v.TrueActions, v.FalseActions },
                v => new UserEvent(v.Name, v.TriggerMode, v.Rate, v.Condition, v.TrueActions, v.FalseActions).Also(userEvent =>
                {
                    if (v.Enabled)
                    {
                        userEvent.Start();
                    }
                })
            );
            JSONService.MapType(
                (CustomNumericValue v) => new { v.Name, v.Value },
                v => new CustomNumericValue(v.Name, v.Value)
            );
            JSONService.MapType(
                (CustomCondition v) => new { v.Name, v.Value },
                v => new CustomCondition(v.Name, v.Value)
            );
            // The variable types write their whole Value but rebuild from Value.ConstantValue, and
            // the same holds for the three variable mappings that follow.
            JSONService.MapType(
                (CustomConditionVariable v) => new { v.Name, v.Value },
                v => new CustomConditionVariable(v.Name, v.Value.ConstantValue)
            );
            JSONService.MapType(
                (CustomNumericVariable v) => new { v.Name, v.Value },
                v => new CustomNumericVariable(v.Name, v.Value.ConstantValue)
            );
            JSONService.MapType(
                (CustomDeviceVariable v) => new { v.Name, v.Value },
                v => new CustomDeviceVariable(v.Name, v.Value.ConstantValue)
            );
            JSONService.MapType(
                (CustomCODADeviceVariable v) => new { v.Name, v.Value },
                v => new CustomCODADeviceVariable(v.Name, v.Value.ConstantValue)
            );
            // A reference is stored as its ID alone. The rebuild passes a closure that, each time
            // it is called, searches the manager's current Devices for a matching ID and yields
            // the found value as an Option. The other reference mappings below follow this same
            // pattern against their own manager collections.
            JSONService.MapType(
                (DeviceReference v) => new { v.ID },
                v => new DeviceReference(v.ID, id => DeviceManager.Devices.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (ScriptReference v) => new { v.ID },
                v => new ScriptReference(v.ID, id => ScriptManager.Scripts.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (UserEventReference v) => new { v.ID },
                v => new UserEventReference(v.ID, id => UserEventManager.UserEvents.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (NumericComparisonCondition v) => new { v.Left, v.Right, v.ComparisonOperator },
                v => new NumericComparisonCondition(v.Left, v.Right, v.ComparisonOperator)
            );
            JSONService.MapType(
                (CustomConditionReference v) => new { v.ID },
                v => new CustomConditionReference(v.ID, id => CustomValueManager.CustomConditions.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (CustomNumericValueReference v) => new { v.ID },
                v => new CustomNumericValueReference(v.ID, id => CustomValueManager.CustomNumericValues.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (CustomConditionVariableReference v) => new { v.ID },
                v => new CustomConditionVariableReference(v.ID, id => CustomValueManager.CustomConditionVariables.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (CustomNumericVariableReference v) => new { v.ID },
                v => new CustomNumericVariableReference(v.ID, id => CustomValueManager.CustomNumericVariables.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (CustomDeviceVariableReference v) => new { v.ID },
                v => new CustomDeviceVariableReference(v.ID, id => CustomValueManager.CustomDeviceVariables.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (IODeviceReference v) => new { v.ID },
                v => new IODeviceReference(v.ID, id => IODeviceManager.IODevices.TryFind(item => item.ID == id).Map(a => a.Value))
            );
            JSONService.MapType(
                (Notification v) => new { v.Urgency, v.Message },
                v => new Notification(v.Urgency, v.Message)
            );

            // These calls register base types whose values may be any of several concrete
            // subtypes, so the JSON service can handle values typed as the base.
            JSONService.HandleSubTypes<Connection>();
            JSONService.HandleSubTypes<DBConnection>();

            JSONService.HandleSubTypes<UserValue>();
            JSONService.HandleSubTypes<UserAction>();
            JSONService.HandleSubTypes<CustomValue>();

            JSONService.HandleSubTypes<Reference>();

            // ConstantDeviceValue is given the subtype alias "DeviceReference" and is stored as
            // just its device's ID. It is rebuilt around a new DeviceReference that uses the same
            // Devices lookup as the DeviceReference mapping.
            JSONService.SubTypeAlias(typeof(ConstantDeviceValue), "DeviceReference");
            JSONService.MapType(
                (ConstantDeviceValue v) => new { v.ConstantValue.ID },
                v => new ConstantDeviceValue(new DeviceReference(v.ID, id => DeviceManager.Devices.TryFind(item => item.ID == id).Map(a => a.Value)))
            );
        }

        /// <summary>
        /// Logging is shut down before the composite disposables are released. The single-instance
        /// flag stays set afterwards.
        /// </summary>
        public void Dispose()
        {
            NLog.LogManager.Shutdown();
            Disposables.Dispose();
        }

        /// <summary>
        /// Expects a text file whose first non-empty line is a version of the form
        /// major.minor.build and whose second non-empty line is a URL. For example, lines "2.10.3"
        /// and a download link give Version(2, 10, 3) paired with that link text. Any exception,
        /// such as a network failure, becomes the default result.
        /// </summary>
        protected static Option<(Version latestVersion, string latestVersionURL)> CheckLatestVersion(string latestVersionFileURL)
        {
            try
            {
                // Each later part must start with a dot followed by a positive integer, so a
                // two-part line like "2.10" fails to parse.
                var semVerParser = from major in ParseUtil.VisibleToken(PositiveInt)
                                   from minor in ParseUtil.VisibleToken(Parse.Char('.').Then(_ => PositiveInt))
                                   from build in ParseUtil.VisibleToken(Parse.Char('.').Then(_ => PositiveInt))
                                   select new Version(major, minor, build);

                using (var client = new WebClient())
                {
                    // Splitting on all three line-ending styles handles files saved on any
                    // platform. RemoveEmptyEntries drops blank lines, so a blank line between the
                    // version and the URL does not shift the URL out of index 1.
                    var lines = client.DownloadString(latestVersionFileURL).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // With fewer than two non-empty lines there is no URL to pair with the
                    // version, so the result is the default.
                    if (lines.Length < 2)
                    {
                        return default;
                    }
                    // A parse failure on the first line gives an empty Option; otherwise the
                    // parsed version is paired with the second line exactly as downloaded.
                    return semVerParser.TryParse(lines[0]).ToOption().Map(x => (x, lines[1]));
                }
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// The flag is static, so the single-instance rule holds across the whole process rather
        /// than per subclass.
        /// </summary>
        private static bool Created = false;
        private static readonly object CreatedLock = new object();
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
