/*
 * Wraps the gas-mixing commands of one Device as awaitable queries, each of which sends a text
 * command through Device.Transact and parses the reply with Sprache. Every reply parser first
 * matches the device ID, case-insensitively, and then reads the command's fields. The settable
 * properties take an optional value: if none is given, only the command name is sent and the
 * current value is read back; if a value is given, it is appended to the command. Status and
 * GasTargets load the mix gas table through Device.Gas.ReadTable first, so that gas IDs in the
 * reply become gas entries.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.GasMixing
{
    public class Mix
    {
        /// <summary>
        /// Set only by the constructor. Every query lambda below reads this field each time it
        /// runs, so the queries always talk to the device passed in.
        /// </summary>
        readonly Device Device;

        /// <summary>Get the status of the mix.</summary>
        public Query<MixStatus> Status { get; }
        /// <summary>Get or set the current state of the mix.</summary>
        public OptionInputQuery<DesiredMixState, CurrentMixState> State { get; }
        /// <summary>Get the lower and upper bounds of the total flow rate.</summary>
        public Query<(Reading min, Reading max)> MinMaxFlow { get; }
        /// <summary>Get or set the interval (in minutes) between automatic fixed volume tares during dynamic mixing.</summary>
        public OptionInputQuery<int, int> ScheduledTareIntervalMins { get; }
        /// <summary>Get or set the tolerance (in seconds) between target and current fractions allowed before raising the 'UFV/MOT OUT OF TOLERANCE' during-mix alarm.</summary>
        public OptionInputQuery<int, int> UFVMOTToleranceSecs { get; }
        /// <summary>Get or set the toggle controlling whether dynamic mixing is used when issuing a struck mix.</summary>
        public OptionInputQuery<bool, bool> DynamicMixingToggle { get; }
        /// <summary>Get or set the baud rate used by the device-to-device UDS network (used by the prime device, for example).</summary>
        public OptionInputQuery<int, int> DeviceToDeviceBaudRate { get; }
        /// <summary>Get and optionally set a list of gas targets.</summary>
        public OptionInputQuery<ImmutableList<GasTarget>, ImmutableList<GasTarget>> GasTargets { get; }

        /// <summary>
        /// Only builds the query objects here; no command is sent until one of them is run.
        /// </summary>
        public Mix(Device device)
        {
            Device = device;

            Status = new Query<MixStatus>(async () =>
            {
                // The trailing 2 requests version 2 of the reply, and the parser below fails
                // unless the echoed version is exactly 2.
                var command = "QMXS 2";

                // Loaded before the parser is built because the gas ID tokens are mapped through
                // gasTable.Find while parsing.
                var gasTable = await Device.Gas.ReadTable.ResultOrRun(TableID.Mix);

                // The counts read early in the reply set how many tokens the later lists take:
                // numGases sets the number of gas IDs and fractions, and numFeedSources sets the
                // number of feed IDs and four-token feed groups. The alarm toggle is true for any
                // character but N or n, while the analyzer toggle is also false for '-'. Fields
                // wrapped in F may be dashes, which give None.
                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from _version in ParseUtil.Expected(ParseUtil.VisibleToken(ParseUtil.Int).Where(x => x == 2), "exactly 2")
                from status in ParseUtil.VisibleToken(ParseUtil.Int)

                let isMixing = NumUtil.Bits(status, 6) == 2
                let hasAlarm = NumUtil.BitsEnabled(status, 8)
                let serviceModeActive = NumUtil.BitsEnabled(status, 32)

                from flags in ParseUtil.VisibleToken(ParseUtil.Int)
                from pressureUnitID in ParseUtil.VisibleToken(ParseUtil.Int)
                from temperatureUnitID in ParseUtil.VisibleToken(ParseUtil.Int)
                from flowUnitID in ParseUtil.VisibleToken(ParseUtil.Int)
                from standardVolumeUnitID in ParseUtil.VisibleToken(ParseUtil.Int)
                from numGases in ParseUtil.VisibleToken(ParseUtil.Int)
                from numFeedSources in ParseUtil.VisibleToken(ParseUtil.Int)
                from gases in Parse.Select(ParseUtil.VisibleToken(ParseUtil.Int).Select(x => gasTable.Find(x)).Repeat(numGases),
                    x => x.ToImmutableList())
                from feedSources in Parse.Select(ParseUtil.VisibleToken(ParseUtil.Int).Repeat(numFeedSources),
                    x => x.ToImmutableList())
                from alarmToggle in ParseUtil.VisibleToken(ParseUtil.Visible).Select(x => char.ToUpper(x) != 'N')
                from analyzerAlarmToggle in ParseUtil.VisibleToken(ParseUtil.Visible).Select(x => char.ToUpper(x) != 'N' && x != '-')

                from pressure in ParseUtil.VisibleToken(F(ParseUtil.Double))
                from temperature in ParseUtil.VisibleToken(F(ParseUtil.Double))
                from flow in ParseUtil.VisibleToken(F(ParseUtil.Double))
                from standardVolume in ParseUtil.VisibleToken(F(ParseUtil.Double))
                from analyzerPPB in ParseUtil.VisibleToken(F(ParseUtil.Int))
                from gasFractionsPPB in Parse.Select(ParseUtil.VisibleToken(F(ParseUtil.Int)).Repeat(numGases),
                    x => x.ToImmutableList())
                from feedValues in Parse.Select((
                    from feedFlags in ParseUtil.VisibleToken(ParseUtil.Int)
                    from feedPressure in ParseUtil.VisibleToken(F(ParseUtil.Double))
                    from feedFlow in ParseUtil.VisibleToken(F(ParseUtil.Double))
                    from feedStandardVolume in ParseUtil.VisibleToken(F(ParseUtil.Double))
                    select (flags: feedFlags, pressure: feedPressure, flow: feedFlow, standardVolume: feedStandardVolume))
                    .Repeat(numFeedSources),
                    x => x.ToImmutableList())

                select new Func<MixStatus>(() =>
                {
                    // The Func is invoked inside the select, so these checks run during parsing,
                    // and a mismatch throws from the parse call itself.
                    if (gases.Count != gasFractionsPPB.Count)
                        throw new Exception("Number of gas IDs did not match number of fractions.");
                    if (feedSources.Count != feedValues.Count)
                        throw new Exception("Number of feed sources did not match number of statuses.");

                    // Pairs each feed ID with its flags, pressure, flow and volume group by
                    // position; for example, the second ID goes with the second group.
                    var feeds = feedSources.Zip(feedValues,
                            (a, b) => new MixFeedStatus(a, MixFlagUtil.From(b.flags), b.pressure, b.flow, b.standardVolume))
                        .ToImmutableList();

                    return new MixStatus(isMixing, hasAlarm, serviceModeActive,
                        MixFlagUtil.From(flags), FeatureProperties.Units.Find(Category.Pressure, pressureUnitID),
                        FeatureProperties.Units.Find(Category.MassFlow, flowUnitID), FeatureProperties.Units.Find(Category.Mass, standardVolumeUnitID),
                        numGases, numFeedSources, alarmToggle, analyzerAlarmToggle,
                        pressure, flow, standardVolume, analyzerPPB,
                        gases.Zip(gasFractionsPPB, (x, y) => (x, y)).ToImmutableList(), feeds,
                        FeatureProperties.Units.Find(Category.Temperature, temperatureUnitID), temperature);
                })();

                // The reply is parsed only after the transaction completes. A reply that does not
                // match the expected layout throws from parser.Parse.
                return parser.Parse(await Device.Transact(command));
            });

            State = new OptionInputQuery<DesiredMixState, CurrentMixState>(async write =>
            {
                var command = "MXRS";
                // Writing sends the desired state's Value() as one extra token; the reply is read
                // the same way whether or not a value was written.
                write.IfSome(x => command += $" {x.Value()}");

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from state in ParseUtil.VisibleToken(ParseUtil.Int)
                select CurrentMixStateUtil.From(state);

                return parser.Parse(await Device.Transact(command));
            });

            // Reads the lower and upper total-flow bounds from one reply.
            MinMaxFlow = new Query<(Reading min, Reading max)>(async () =>
            {
                var command = "MXRFL";

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from min in ParseUtil.VisibleToken(ParseUtil.Double)
                from max in ParseUtil.VisibleToken(ParseUtil.Double)
                from unitID in ParseUtil.VisibleToken(ParseUtil.Int)
                let info = new MeasurementInfo(FeatureProperties.Statistics.ID.MassFlow, unitID)
                select (new Reading(info, min), new Reading(info, max));

                return parser.Parse(await Device.Transact(command));
            });

            ScheduledTareIntervalMins = new OptionInputQuery<int, int>(async write =>
            {
                var command = "MXRPA";
                // For example, writing 30 sends "MXRPA 30"; the reply echoes the interval as a
                // single integer.
                write.IfSome(x => command += $" {x}");

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from interval in ParseUtil.VisibleToken(ParseUtil.Int)
                select interval;

                return parser.Parse(await Device.Transact(command));
            });

            UFVMOTToleranceSecs = new OptionInputQuery<int, int>(async write =>
            {
                var command = "MXRFU";
                // Works like the tare interval: an optional integer is appended, and a single
                // integer is read back.
                write.IfSome(x => command += $" {x}");

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from tolerance in ParseUtil.VisibleToken(ParseUtil.Int)
                select tolerance;

                return parser.Parse(await Device.Transact(command));
            });

            DynamicMixingToggle = new OptionInputQuery<bool, bool>(async write =>
            {
                var command = "MXRD";
                // A true value is sent as 1 and false as 0. On reading, only a reply of exactly 1
                // gives true, and any other integer gives false.
                write.IfSome(x => command += $" {(x ? 1 : 0)}");

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from toggle in ParseUtil.VisibleToken(ParseUtil.Int)
                select toggle == 1;

                return parser.Parse(await Device.Transact(command));
            });

            DeviceToDeviceBaudRate = new OptionInputQuery<int, int>(async write =>
            {
                // Maps the device's code (key) to a baud rate (value). For example, writing 19200
                // sends code 3, and a reply of 6 reads as 115200.
                var valid = new[] { (1, 2400), (2, 9600), (3, 19200), (4, 38400), (5, 57600), (6, 115200) };

                var command = "MXDSR";
                // A rate not in the table, such as 4800, throws before anything is sent.
                write.IfSome(x => command += $" {valid.KeyByValue(x).RequireValue($"Invalid baud rate ({x}).")}");

                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from code in ParseUtil.VisibleToken(ParseUtil.Int)
                select valid.ValueByKey(code).RequireValue($"Unexpected baud rate code ({code}).");

                return parser.Parse(await Device.Transact(command));
            });

            GasTargets = new OptionInputQuery<ImmutableList<GasTarget>, ImmutableList<GasTarget>>(async write =>
            {
                // Each target becomes one token. For example, a control target for gas 5 at 1000
                // ppb gives "5=1000", a group target with gas 5 and group gas 7 gives "5=G7", and
                // a track target gives "5=U". Any other GasTarget subtype throws before the
                // command is sent.
                var command = "MXPM";
                write.IfSome(x =>
                {
                    foreach (var target in x)
                    {
                        if (target is ControlGasTarget controlTarget)
                            command += $" {controlTarget.Gas.ID}={controlTarget.PPB}";
                        else if (target is GroupGasTarget groupTarget)
                            command += $" {groupTarget.Gas.ID}=G{groupTarget.GroupGas.ID}";
                        else if (target is TrackGasTarget trackTarget)
                            command += $" {trackTarget.Gas.ID}=U";
                        else
                            throw new Exception($"Unexpected gas target type ({target.GetType().Name}).");
                    }
                });

                // Fetched after the command string is built but before the transaction, because
                // the parsers below turn the reply's gas IDs into gas entries.
                var gasTable = await Device.Gas.ReadTable.ResultOrRun(TableID.Mix);

                var controlParser =
                from gasID in ParseUtil.Int
                from _equals in Parse.Char('=')
                from ppb in ParseUtil.Int
                select new ControlGasTarget(gasTable.Find(gasID), ppb);

                var groupParser =
                from sourceID in ParseUtil.Int
                from _equalsG in Parse.String("=G")
                from targetID in ParseUtil.Int
                select new GroupGasTarget(gasTable.Find(sourceID), gasTable.Find(targetID));

                var trackParser =
                from gasID in ParseUtil.Int
                from _equalsU in Parse.String("=U")
                select new TrackGasTarget(gasTable.Find(gasID));

                // Sprache's Or tries the next parser from the same position when one fails. A
                // token such as "5=G7" first fails the control parser at the G, then matches the
                // group parser. Many stops at the first token that no parser matches, and an empty
                // list results if none match.
                var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from gases in Parse.Many(ParseUtil.VisibleToken(Parse.Or<GasTarget>(controlParser, groupParser).Or(trackParser)))
                select gases.ToImmutableList();

                return parser.Parse(await Device.Transact(command));
            });
        }

        /// <summary>Apply all settings as those used during power on.</summary>
        public async Task SaveSettingsAsPowerUp() =>
            await Device.Transact("MXSS");

        /// <summary>
        /// Turns a value parser into one that also accepts a placeholder. A parsed value becomes
        /// Some, while one or more dashes, such as "---", become None. The value is tried first, so
        /// the dashes are only tried when it fails.
        /// </summary>
        internal static Parser<Option<T>> F<T>(Parser<T> source) =>
            source.Select(Option.Some).Or(Parse.AtLeastOnce(Parse.Char('-')).Select(a => Option<T>.None));
    }
}
