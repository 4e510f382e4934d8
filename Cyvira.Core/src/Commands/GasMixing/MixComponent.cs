/*
 * Exposes a gas-mixing module, reached through one Device, as queries and commands. Each one
 * builds a text command, sends it with Device.Transact and parses the reply with Sprache. Every
 * reply parser first matches the module's own DeviceID without regard to case, then checks or
 * extracts the fields that follow. The query objects are built once in the constructor from async
 * lambdas: keyed ones take a feed-source number or device ID, and the option-input ones turn a
 * read into a write when a value is supplied. The feed-source and device list commands compare the
 * echoed old and new values and throw when they differ. Gas IDs are resolved through the device's
 * gas table, and the full-scale flow query reads the device list to pick its channel.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using static Cyvira.Core.Util.ParseUtil;

namespace Cyvira.Core.Commands.GasMixing
{
    using Gas = Cyvira.Core.Data.Gas;

    /// <summary>
    /// Keeps no fields besides Device, so every command and query shares that one connection and
    /// its DeviceID.
    /// </summary>
    public class MixComponent
    {
        #region - Fields -
        /// <summary>
        /// Supplies the transport (Transact), the ID that every reply must begin with, and the gas
        /// table used to turn gas IDs into Gas entries.
        /// </summary>
        readonly Device Device;
        #endregion

        #region - Initialization -
        public MixComponent(Device device)
        {
            // Assigned before the query lambdas are built; the lambdas read this field only when
            // they run, not when they are created.
            Device = device;

            #region - Gases -
            // Lists the module's gases: the reply is the module ID followed by zero or more gas
            // IDs, each resolved through the gas table, so a reply holding only the ID yields an
            // empty list.
            Gases = new(async () =>
                {
                    const string command = "MXGI";

                    // The gas table is awaited before the command is sent, because the parser's
                    // select needs it to resolve every ID.
                    var gasTable = await Device.Gas.ReadTable.ResultOrRun();

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from gasIDs in ParseUtil.VisibleToken(Int).Many()
                        select gasIDs.Select(id => gasTable.Find(id)).ToImmutableList();

                    var result = await Device.Transact(command);
                    // Parse throws a ParseException when the reply does not match, and that
                    // exception propagates out of the query.
                    return parser.Parse(result);
                });
            #endregion

            #region - FeedSources -
            // Has the same reply shape as Gases, but the integers are returned as they are; MXFSI
            // with no arguments reads the list, while the feed-source commands below send it with
            // an old and a new value.
            FeedSources = new(async () =>
                {
                    const string command = "MXFSI";

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from feedSources in ParseUtil.VisibleToken(Int).Many()
                        select feedSources.ToImmutableList();

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });

            // Feed-source labels are addressed with an F prefix, so feed source 3 becomes
            // component F3 in ComponentLabel.
            FeedSourceLabel = new(async (feedSource, write) => await ComponentLabel($"F{feedSource}", write));

            // Reads a feed source's gas mix, or sets it first when write holds a list of gas and
            // ppb pairs; either way the echoed mix is parsed into a FeedSourceComposition.
            FeedSourceComposition = new(async (feedSource, write) =>
                {
                    var command = $"MXFSM {feedSource}";
                    // Each pair becomes gasID=value, so feed source 2 with gas ID 4 at 500 gives
                    // "MXFSM 2 4=500"; an empty list adds only a trailing space.
                    write.IfSome(xs =>
                        command += " " + string.Join(" ", xs.Select(x => $"{x.Item1.ID}={x.Item2}")));

                    var gasTable = await Device.Gas.ReadTable.ResultOrRun();

                    // Matches one gasID=ppb item with nothing around the '=', and looks the gas up
                    // in the table fetched above.
                    var itemParser =
                        from gasID in Int
                        from _equals in Parse.Char('=')
                        from ppb in Int
                        select (gasTable.Find(gasID), ppb);

                    // The echoed feed source must equal the one requested, otherwise parsing fails
                    // with the "exactly" message; zero items after it give an empty composition.
                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _feedSource in ParseUtil.VisibleToken(Int).Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                        from gasFractions in ParseUtil.VisibleToken(itemParser).Many()
                        select new FeedSourceComposition(feedSource, gasFractions.ToImmutableList());

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });
            #endregion

            #region - Devices -
            // Device IDs are read as whole visible tokens, while gases and feed sources are
            // integers; DeviceFullScaleFlow derives its channel numbers from the order of this
            // list.
            Devices = new(async () =>
                {
                    const string command = "MXDI";

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from deviceIDs in ParseUtil.VisibleToken(VisibleString).Many()
                        select deviceIDs.ToImmutableList();

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });

            // Device labels use a D prefix, so device A1 becomes component DA1.
            DeviceLabel = new(async (deviceID, write) => await ComponentLabel($"D{deviceID}", write));
            #endregion

            #region - PipingConnections -
            // Reads the piping layout. Each token after the module ID is one connection written as
            // source>target, and a connection with an X on either side is parsed but dropped from
            // the result.
            PipingConnections = new(async () =>
                {
                    const string command = "MXSPS";

                    // This is the shared result for every X alternative, and Somes removes these
                    // entries from the final list.
                    var none = Option.None<PipingConnection>();
                    var pipeParser = Parse.Char('>');
                    var unattachedParser = Parse.Char('X');
                    var feedSourceParser = ParseUtil.VisibleToken(Int);
                    // A device name runs up to the next '>' or non-visible character; the pipe
                    // character is excluded so the left side of "A>B" stops before the '>'. The
                    // unattached marker and the mix module's own ID are not read as device names.
                    var deviceParser = Parse.Text(Visible.Except(pipeParser).AtLeastOnce())
                        .Where(x => x != "X" && !string.Equals(x, Device.DeviceID, System.StringComparison.OrdinalIgnoreCase)).Token();
                    // Only the mix module's own ID is accepted here, so a pipe whose target is the
                    // module itself is not read as a device name and falls through to the
                    // device-to-mix-module branch.
                    var mixModuleParser = Parse.Text(Visible.Except(pipeParser).AtLeastOnce())
                        .Where(x => string.Equals(x, Device.DeviceID, System.StringComparison.OrdinalIgnoreCase)).Token();

                    // Runs a left parser, a '>' and a right parser with nothing between them, then
                    // combines both sides; every connection form below is built from it.
                    Parser<C> TPP<A, B, C>(
                        Parser<A> a,
                        Parser<B> b,
                        System.Func<A, B, C> selector) =>
                        from x in a
                        from _pipe in pipeParser
                        from y in b
                        select selector(x, y);

                    // The alternatives are tried in order, and Or starts again from the same input
                    // after a failure, so the first form that fits wins. "3>A1" becomes a
                    // feed-source-to-device link because the integer form is tried first, and
                    // "A1>B2" becomes a device-to-device link. "A1>" followed by the module ID
                    // reaches the device-to-mix-module form only because deviceParser rejects the
                    // module ID.
                    Parser<Option<PipingConnection>> toParser(IEnumerable<char> _deviceID) =>
                        TPP(feedSourceParser, deviceParser, (x, y) => Option.Some<PipingConnection>(new FeedSourceToDeviceConnection(x, y)))
                        .Or(TPP(deviceParser, deviceParser, (x, y) => Option.Some<PipingConnection>(new DeviceToDeviceConnection(x, y))))
                        .Or(TPP(deviceParser, mixModuleParser, (x, _) => Option.Some<PipingConnection>(new DeviceToMixModuleConnection(x))))
                        .Or(TPP(unattachedParser, feedSourceParser, (x, y) => none))
                        .Or(TPP(unattachedParser, deviceParser, (x, y) => none))
                        .Or(TPP(unattachedParser, mixModuleParser, (x, y) => none))
                        .Or(TPP(feedSourceParser, unattachedParser, (x, y) => none))
                        .Or(TPP(deviceParser, unattachedParser, (x, y) => none))
                        .Or(TPP(mixModuleParser, unattachedParser, (x, y) => none));

                    // Many collects one parsed connection per token until a token fails to match;
                    // Somes then keeps only the present connections, in reply order.
                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from connections in ParseUtil.VisibleToken(toParser(_deviceID)).Many()
                        select connections.Somes().ToImmutableList();

                    var commandResult = await Device.Transact(command);
                    return parser.Parse(commandResult);
                });
            #endregion

            #region - All -
            // The three max-flow queries send the same command and parse the same reply fields;
            // they differ only in what they return.
            FeedSourceMaxFlow =
                new(async feedSource =>
                {
                    // The reply carries the module ID, the echoed feed source, the maximum flow, a
                    // numeric unit code and a unit label; this query keeps only the flow number.
                    var command = $"MXFSFRS {feedSource}";

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _feedSource in ParseUtil.VisibleToken(Int).Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                        from maxFlow_ in ParseUtil.VisibleToken(Double)
                        from flowUnits in ParseUtil.VisibleToken(Int)
                        from unitLabel in ParseUtil.VisibleToken(VisibleString)
                        select maxFlow_;

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });

            // Joins the flow and the unit label with a space, so flow 12.5 with label L gives
            // "12.5 L"; the numeric unit code must parse but is not part of the result.
            FeedSourceMaxFlowUnit =
                new(async feedSource =>
                {
                    var command = $"MXFSFRS {feedSource}";

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _feedSource in ParseUtil.VisibleToken(Int).Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                        from maxFlow_ in ParseUtil.VisibleToken(Double)
                        from flowUnits in ParseUtil.VisibleToken(Int)
                        from unitLabel in ParseUtil.VisibleToken(VisibleString)
                        select $"{maxFlow_} {unitLabel}";

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });

            // Builds the same text as FeedSourceMaxFlowUnit and pairs it with the requested feed
            // source, so results for several sources stay distinguishable.
            FeedSourceMaxFlowUnitWithID =
                new(async feedSource =>
                {
                    var command = $"MXFSFRS {feedSource}";

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _feedSource in ParseUtil.VisibleToken(Int).Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                        from maxFlow_ in ParseUtil.VisibleToken(Double)
                        from flowUnits in ParseUtil.VisibleToken(Int)
                        from unitLabel in ParseUtil.VisibleToken(VisibleString)
                        select $"{maxFlow_} {unitLabel}";

                    var result = await Device.Transact(command);
                    var maxFlow = parser.Parse(result);

                    return (feedSource, $"{maxFlow}");
                });

            #endregion

            #region - Flow/Pressure -
            // Reads a device's minimum flow, or writes it when a value is given. The echoed device
            // ID is matched with Parse.String rather than IgnoreCase, so it must match the request
            // exactly, case included.
            DeviceMinFlowPercentFS = new(async (deviceID, write) =>
                {
                    var command = $"MXDMF {deviceID}";

                    // A new value is appended as formatted by ToStringPlaces(7); with no value,
                    // the command is a plain read.
                    write.IfSome(x => command += $" {x.ToStringPlaces(7)}");

                    var parser =
                        from _mixModuleID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _deviceID in ParseUtil.VisibleToken(Parse.String(deviceID))
                        from minFlow_ in ParseUtil.VisibleToken(Double)
                        select minFlow_;

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });

            // Reads or sets a feed source's minimum pressure; the reply gives the pressure and a
            // unit ID, which are wrapped into a Reading whose MeasurementInfo is built from 2 and
            // that unit ID.
            MinFeedPressure = new(async (feedSource, write) =>
                {
                    var command = $"MXFSLPS {feedSource}";

                    write.IfSome(x => command += $" {x.ToStringPlaces(7)}");

                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from _feedSource in ParseUtil.VisibleToken(Int).Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                        from pressure in ParseUtil.VisibleToken(Double)
                        from unitID in ParseUtil.VisibleToken(Int)
                        select new Reading(
                            new MeasurementInfo(2, unitID),
                            pressure);

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });
            #endregion

            #region - Commands -
            // Full-scale flow is requested by channel rather than by device ID, so the device list
            // is read first to find the device's position.
            DeviceFullScaleFlow = new(
                async deviceID =>
                {
                    var devices = await Devices.ResultOrRun();
                    // Channels start at 5 for the first listed device: index 0 gives 5, and index
                    // 2 gives 7 with the command "FPF 5@7".
                    var channel = 5 + devices.IndexOf(deviceID);

                    var command = $"FPF 5@{channel}";

                    // The Reading is built from 5, the unit code and the full-scale value; the
                    // unit label token must be present for the parse to succeed but is not kept.
                    var parser =
                        from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                        from fullScale in ParseUtil.VisibleToken(Double)
                        from flowUnits in ParseUtil.VisibleToken(Int)
                        from unitLabel in ParseUtil.VisibleToken(VisibleString)
                        select new Reading(5, flowUnits, fullScale);

                    var result = await Device.Transact(command);
                    return parser.Parse(result);
                });
            #endregion
        }
        #endregion

        #region - Queries -
        public Query<ImmutableList<Gas>> Gases { get; }
        public Query<ImmutableList<int>> FeedSources { get; }
        /// <summary>
        /// As the constructor lambdas show, an OptionKeyedInputQuery takes a key and an optional
        /// input: no input reads, and a present input is sent as the new value, with the echoed
        /// reply returned.
        /// </summary>
        public OptionKeyedInputQuery<int, string, string> FeedSourceLabel { get; }
        public OptionKeyedInputQuery<int, ImmutableList<(Gas gas, int ppb)>, FeedSourceComposition> FeedSourceComposition { get; }
        public Query<ImmutableList<string>> Devices { get; }
        public OptionKeyedInputQuery<string, string, string> DeviceLabel { get; }
        public Query<ImmutableList<PipingConnection>> PipingConnections { get; }
        public KeyedQuery<int, double> FeedSourceMaxFlow { get; }
        public KeyedQuery<int, string> FeedSourceMaxFlowUnit { get; }
        /// <summary>
        /// The result pairs the requested feed source with the flow-and-label text.
        /// </summary>
        public KeyedQuery<int, (int, string)> FeedSourceMaxFlowUnitWithID { get; }
        public OptionKeyedInputQuery<string, double, double> DeviceMinFlowPercentFS { get; }
        public OptionKeyedInputQuery<int, double, Reading> MinFeedPressure { get; }

        #region - CommandQueries -
        public KeyedQuery<string, Reading> DeviceFullScaleFlow { get; }
        #endregion
        #endregion

        #region - Commands -
        /// <summary>
        /// Sends 0 as the old value and the new number as the new value. The reply must echo
        /// exactly those two values, or a System.Exception is thrown; a reply that fails to parse
        /// throws from Sprache instead.
        /// </summary>
        public async Task AddFeedSource(int feedSource)
        {
            var command = $"MXFSI 0 {feedSource}";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(Int)
                from newValue in ParseUtil.VisibleToken(Int)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != 0 || newID != feedSource)
            {
                throw new System.Exception($"Expected exactly '0 {feedSource}'.");
            }
        }

        /// <summary>
        /// Mirrors AddFeedSource with the feed source on the old side and 0 on the new side;
        /// removing 4 sends "MXFSI 4 0" and requires "4 0" back.
        /// </summary>
        public async Task RemoveFeedSource(int feedSource)
        {
            var command = $"MXFSI {feedSource} 0";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(Int)
                from newValue in ParseUtil.VisibleToken(Int)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != feedSource || newID != 0)
            {
                throw new System.Exception($"Expected exactly '{feedSource} 0'.");
            }
        }

        /// <summary>
        /// Swaps one feed source for another in a single command; both echoed numbers must match
        /// the request.
        /// </summary>
        public async Task ReplaceFeedSource(int oldFeedSource, int newFeedSource)
        {
            var command = $"MXFSI {oldFeedSource} {newFeedSource}";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(Int)
                from newValue in ParseUtil.VisibleToken(Int)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != oldFeedSource || newID != newFeedSource)
            {
                throw new System.Exception($"Expected exactly '{oldFeedSource} {newFeedSource}'.");
            }
        }

        /// <summary>
        /// Devices use "@" where feed sources use 0. The echoed strings are compared with ordinal
        /// equality, so case must match, unlike the module ID.
        /// </summary>
        public async Task AddDevice(string deviceID)
        {
            var command = $"MXDI @ {deviceID}";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(VisibleString)
                from newValue in ParseUtil.VisibleToken(VisibleString)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != "@" || newID != deviceID)
            {
                throw new System.Exception($"Expected exactly '@ {deviceID}'.");
            }
        }

        /// <summary>
        /// Puts the device on the old side and @ on the new side, so adding then removing A1 sends
        /// "MXDI @ A1" and then "MXDI A1 @".
        /// </summary>
        public async Task RemoveDevice(string deviceID)
        {
            var command = $"MXDI {deviceID} @";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(VisibleString)
                from newValue in ParseUtil.VisibleToken(VisibleString)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != deviceID || newID != "@")
            {
                throw new System.Exception($"Expected exactly '{deviceID} @'.");
            }
        }

        /// <summary>
        /// Both echoed IDs must match the old and new IDs exactly, or the method throws.
        /// </summary>
        public async Task ReplaceDevice(string oldDeviceID, string newDeviceID)
        {
            var command = $"MXDI {oldDeviceID} {newDeviceID}";

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from oldValue in ParseUtil.VisibleToken(VisibleString)
                from newValue in ParseUtil.VisibleToken(VisibleString)
                select (oldValue, newValue);

            var result = await Device.Transact(command);
            var (oldID, newID) = parser.Parse(result);

            if (oldID != oldDeviceID || newID != newDeviceID)
            {
                throw new System.Exception($"Expected exactly '{oldDeviceID} {newDeviceID}'.");
            }
        }

        /// <summary>
        /// Asks the module to blink a device and checks that the echoed ID matches exactly, with
        /// Unit.Default as a placeholder result.
        /// </summary>
        public async Task BlinkDevice(string deviceID)
        {
            var command = $"MXDFD {deviceID}";

            var parser =
                from _mixModuleDeviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from _deviceID in ParseUtil.VisibleToken(VisibleString).Where(x => x == deviceID).Expected($"exactly '{deviceID}'")
                select Unit.Default;

            var result = await Device.Transact(command);
            _ = parser.Parse(result);

            // The task completes only after this 15-second delay, so awaiting callers are held for
            // the whole period.
            await Task.Delay(System.TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Sends F- and D-prefixed endpoints, so feed source 2 to device A1 gives "MXSPS
        /// F2&gt;DA1"; the reply must echo that connection, with no spaces inside it, after the
        /// module ID.
        /// </summary>
        public async Task ConnectFeedSourceToDevice(int feedSource, string deviceID)
        {
            var command = $"MXSPS F{feedSource}>D{deviceID}";

            var pipeParser = Parse.Char('>');

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from _f in Parse.Char('F')
                from _feedID in Int.Where(x => x == feedSource).Expected($"exactly '{feedSource}'")
                from _pipe in pipeParser
                from _d in Parse.Char('D')
                from _connDeviceID in Parse.String(deviceID)
                select Unit.Default;

            var result = await Device.Transact(command);
            _ = parser.Parse(result);
        }

        /// <summary>
        /// Uses X as the source to detach whatever feeds the device; the echo must read X&gt;D
        /// followed by the same device ID.
        /// </summary>
        public async Task DisconnectDeviceSource(string deviceID)
        {
            var command = $"MXSPS X>D{deviceID}";

            var pipeParser = Parse.Char('>');

            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from _x in Parse.Char('X')
                from _pipe in pipeParser
                from _d in Parse.Char('D')
                from _connDeviceID in Parse.String(deviceID)
                select Unit.Default;

            var result = await Device.Transact(command);
            _ = parser.Parse(result);
        }
        #endregion

        #region - Helpers -
        /// <summary>
        /// Reads or writes the label of a component named like F3 or DA1, which are the forms built
        /// by FeedSourceLabel and DeviceLabel.
        /// </summary>
        async Task<string> ComponentLabel(string component, Option<string> write = default(Option<string>))
        {
            var command = $"MXSLS {component}";
            // Whitespace in a new label becomes '_' so the label travels as one token; "Main line"
            // is sent as Main_line.
            write.IfSome(x => command += $" {new string(x.Select(c => char.IsWhiteSpace(c) ? '_' : c).ToArray())}");

            // Then discards the module ID and requires the next token to be the same component
            // before the label is read. The label's '_' characters are turned back into spaces, so
            // Main_line returns as "Main line", and any underscore stored in a label also comes
            // back as a space.
            var parser =
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    .Then(_ => ParseUtil.VisibleToken(VisibleString).Where(x => x == component).Expected($"exactly '{component}'"))
                from label in ParseUtil.VisibleToken(VisibleString)
                select label.Replace('_', ' ');

            var result = await Device.Transact(command);
            var err = parser.Parse(result);
            return err;
        }
        #endregion
    }
}
