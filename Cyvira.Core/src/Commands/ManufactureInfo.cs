/*
 * Reads a device's identity data (serial number, model name, firmware version, manufacture and
 * calibration dates) and its Modbus ID, baud rate and ASCII ID, and writes the Modbus ID and baud
 * rate on CODA devices. The constructor builds each read as a Query wrapped around an async
 * lambda, all sharing the one Device passed in. BASIS and CODA devices are read through numeric
 * register calls. Other devices answer text commands such as "??M*", whose lines are matched by
 * keyword in FindLineAndParse. Firmware text goes through ModernVersionParser, and Read falls back
 * to a plain DeviceVersion when that parse fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;

namespace Cyvira.Core.Commands
{
    public class ManufactureInfo : IManufactureInfo, ICommandGroup
    {
        private readonly IDevice Device;

        public Query<DeviceVersion> ReadModernVersion { get; }
        public Query<Data.ManufactureInfo> Read { get; }
        public Query<ManufactureInfoShort> ReadShort { get; }
        public Query<ManufactureInfoShort> ReadLong { get; }
        public Query<bool> LiquidEnabled { get; }
        public KeyedQuery<char, string> ReadModbusIDViaASCII { get; }
        public Query<int> ReadModbusID { get; }
        public Query<int> ReadBaudRate { get; }
        public Query<string> ReadASCIIID { get; }

        public ManufactureInfo(IDevice device)
        {
            Device = device;

            // Over BLE the call passes a fresh TransactSettings; other connections use Transact's
            // defaults. The reply must begin with a token equal to Device.DeviceID, ignoring case,
            // followed by a version token, otherwise Parse throws. That second token is both the
            // input and the stored original text for ModernVersionParser.
            ReadModernVersion = new(async () =>
            {
                var msg = Device.Connection is BLEConnection
                    ? await Device.Transact("ve", settings: new TransactSettings())
                    : await Device.Transact("ve");
                var toParse = ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    .SelectMany(_deviceID => ParseUtil.VisibleToken(ParseUtil.VisibleString),
                        (_deviceID, original) => original)
                    .Parse(msg);
                return ModernVersionParser(toParse).Parse(toParse);
            });

            LiquidEnabled = new(async () =>
            {
                if (Device is not Device device)
                    return false;

                // Bit 32 of register 16 marks liquid support; devices that are not Device always
                // report false.
                var register = await device.Registers.Read.Run(Register.DataFrameConfiguration, 3);
                return register.BitsEnabled(32);
            });

            Read = new(async () =>
            {
                var serial = Option<int>.None;
                var model = Option<string>.None;
                var version = Option<DeviceVersion>.None;

                // Each branch returns its own result. The serial, model and version Options
                // declared above are only used by the CODA and default branches.
                switch (Device.Type)
                {
                    case DeviceType.BASIS when Device is BASISDevice device:
                    {
                        int value = 0;
                        string softwareString = "";
                        // Any failure here is swallowed, leaving value 0 and an empty string,
                        // which yields version "V0.0.0" and serial 0.
                        try
                        {
                            value = await device.ReadInteger(25);
                            softwareString = await device.ReadString(26, 5, true);
                        }
                        catch (Exception) { }

                        // The integer packs the version as major in the high byte and one nibble
                        // each for minor and build: 643 (0x283) gives 643/256 = 2, 643/16 = 40, 40
                        // % 16 = 8, and 643 % 16 = 3, so "V2.8.3".
                        int major = value / 256;
                        int minor = value / 16 % 16;
                        int build = value % 16;

                        // Only the digits of the string are kept, so "SN 01234" becomes 1234.
                        int serialNumber = string.IsNullOrWhiteSpace(softwareString) ? 0 : int.Parse(new(softwareString.Where(char.IsDigit).ToArray()));
                        var ver = new ModernDeviceVersion($"V{major}.{minor}.{build}", major, minor,
                            build, Option<string>.None, "BASIS2", ImmutableList<string>.Empty);
                        // The " 2.0" suffix is added only when ver.AtLeast(2, 8) holds.
                        var modelName = "BASIS" + (ver.AtLeast(2, 8) ? " 2.0" : "");

                        return new(serialNumber, modelName, ver);
                    }
                    case DeviceType.CODA:
                    {
                        var ver = await GetCODAVersion();
                        // GetCODAVersion returns an empty string when the register read comes back
                        // empty; that case becomes version "0.0.0".
                        version = new DeviceVersion(string.IsNullOrEmpty(ver) ? "0.0.0" : ver);

                        var serialInt = await GetCODASerialInt();
                        serial = serialInt;

                        var name = await ((CODADevice)Device).Control.ReadIsController.ResultOrRun() ? "CODA Controller" : "CODA Meter";

                        return new(serialInt, name, version.Or(() => new("Unknown")));
                    }
                    default:
                    {
                        // The Boolean result is discarded; the query is only run here.
                        await LiquidEnabled.Run();

                        var lines = await Device.TransactTableAll("??M*");
                        {
                            // Option.Try turns a failing ReadModernVersion, such as a reply that
                            // does not parse, into None. That selects the clean-up branch below.
                            if ((await Option.Try(async () => await ReadModernVersion.ResultOrRun())).HasValue(out var ver))
                            {
                                // Ignore the below product line stuff if it's a modern device
                            }
                            else
                            {
                                // For devices without a modern version reply, status codes are
                                // stripped from every line and runs of spaces collapse to one, so
                                // the last-token parser below lands on the value itself.
                                lines = lines.Select(line =>
                                {
                                    foreach (var code in FeatureProperties.DeviceStatusCodes)
                                    {
                                        line = line.Replace(code, "", StringComparison.InvariantCultureIgnoreCase);
                                    }

                                    return line.ReplaceRegex(" +", " ");
                                }).ToImmutableList();
                            }
                        }

                        if (lines is not null)
                        {
                            // Takes the last visible token of a matched line, so "Serial Number
                            // 123456" yields "123456".
                            var endOfLine = Parse.AtLeastOnce(ParseUtil.VisibleToken(ParseUtil.VisibleString)).Select(it => it.Last());
                            serial = FindLineAndParse(lines, new[] { "serial" }, endOfLine).Bind(StringUtil.ParseInt);
                            model = FindLineAndParse(lines, new[] { "model", "mdl" }, endOfLine);
                            version = FindLineAndParse(lines, new[] { "software" }, endOfLine)
                                .Map(token =>
                                    ModernVersionParser(token).TryParse(token).ToOption().Or(() => new DeviceVersion(token)));
                        }

                        // When no serial line parsed, the serial comes from the "$$R76" reply, as
                        // the trimmed text after its first '='. For example "R76= 4521" gives
                        // 4521.
                        var serialOrValue = await serial.Map(Task.FromResult).Or(async () => int.Parse((await Device.Transact("$$R76")).Split('=')[1].Trim()));
                        return new(serialOrValue, model.Or(() => $"Cyvira #{serialOrValue}"), version.Or(() => new("Unknown")));
                    }
                };
            });

            ReadShort = new(async () =>
            {
                var serial = Option<int>.None;
                var model = Option<string>.None;
                var version = Option<DeviceVersion>.None;
                var mfgDate = Option<DateTime>.None;
                var calDate = Option<DateTime>.None;

                // Expects a ten-line table, which the fixed indices below rely on.
                var batch = new TransactSettings(expectedTableLines: 10);

                try
                {
                    var fullInfo = await Device.TransactTableAll("??M*", batch);

                    // Each line is picked by position but still has to contain its keyword. A line
                    // whose position has shifted gives None and falls back to the default below.
                    const int indexSN = 5;
                    const int indexModel = 4;
                    const int indexFirmware = 9;
                    const int indexMfg = 6;
                    const int indexCal = 7;

                    var endOfLine = Parse.AtLeastOnce(ParseUtil.VisibleToken(ParseUtil.VisibleString)).Select(x => x.Last());
                    serial = FindLineAndParse([fullInfo[indexSN]], new[] { "serial" }, endOfLine).Bind(StringUtil.ParseInt);
                    model = FindLineAndParse([fullInfo[indexModel]], new[] { "model", "mdl" }, endOfLine);
                    version = FindLineAndParse([fullInfo[indexFirmware]], new[] { "software" }, endOfLine)
                        .Map(token =>
                        ModernVersionParser(token).TryParse(token).ToOption().Or(() => new DeviceVersion(token)));
                    mfgDate = FindLineAndParse([fullInfo[indexMfg]], new[] { "manufactured" }, endOfLine)
                        .Bind(StringUtil.ParseDateTime);
                    calDate = FindLineAndParse([fullInfo[indexCal]], new[] { "calibrated" }, endOfLine)
                        .Bind(StringUtil.ParseDateTime);
                }
                catch (ParseException) { }

                return new(serial.Or(() => 0),
                    model.Or(() => $"Cyvira #{serial}"),
                    version.Or(() => new("Unknown")),
                    mfgDate.Or(() => DateTime.MinValue),
                    calDate.Or(() => DateTime.MinValue)
                );
            });

            ReadLong = new(async () =>
            {
                var serial = Option<int>.None;
                var model = Option<string>.None;
                var version = Option<DeviceVersion>.None;
                var mfgDate = Option<DateTime>.None;
                var calDate = Option<DateTime>.None;
                
                var settings = new TransactSettings();

                // Asks for each field with its own command instead of one table, then parses each
                // reply on its own. "??M8" is not requested.
                try
                {
                    var d_model = await Device.Transact("??M4", settings);
                    var d_serial = await Device.Transact("??M5", settings);
                    var d_mfg = await Device.Transact("??M6", settings);
                    var d_cal = await Device.Transact("??M7", settings);
                    var d_firmware = await Device.Transact("??M9", settings);

                    var endOfLine = Parse.AtLeastOnce(ParseUtil.VisibleToken(ParseUtil.VisibleString)).Select(x => x.Last());
                    serial = FindLineAndParse([d_serial], new[] { "serial" }, endOfLine).Bind(StringUtil.ParseInt);
                    model = FindLineAndParse([d_model], new[] { "model", "mdl" }, endOfLine);
                    version = FindLineAndParse([d_firmware], new[] { "software" }, endOfLine).Map(token =>
                        ModernVersionParser(token).TryParse(token).ToOption().Or(() => new DeviceVersion(token)));
                    mfgDate = FindLineAndParse([d_mfg], new[] { "manufactured" }, endOfLine)
                        .Bind(StringUtil.ParseDateTime);
                    calDate = FindLineAndParse([d_cal], new[] { "calibrated" }, endOfLine)
                        .Bind(StringUtil.ParseDateTime);
                }
                catch (ParseException) { }

                return new(
                    serial.Or(() => 0),
                    model.Or(() => $"Cyvira #{serial}"),
                    version.Or(() => new("Unknown")),
                    mfgDate.Or(() => DateTime.MinValue),
                    calDate.Or(() => DateTime.MinValue)
                );
            });

            // Keyed by a single character that is put in front of "RM" and sent straight over the
            // connection, so 'A' sends "ARM".
            ReadModbusIDViaASCII = new(async input => await Device.Connection.Transact(input + "RM"));
            ReadModbusID = new(async () =>
            {
                var id = 0;
                // Only BASIS devices are queried; every other type returns 0.
                if (Device.Type == DeviceType.BASIS)
                {
                    if (Device is BASISDevice device)
                    {
                        // Chooses the source by the firmware from Read: devices passing AtLeast(2,
                        // 7) hold the ID in integer 45, and older ones answer the "RM" text
                        // command.
                        if ((await device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(2, 7))
                        {
                            id = await device.ReadInteger(45);
                        }
                        else
                        {
                            var mInfoResponse = await device.Transact("RM");
                            // A reply without '=' leaves the ID at 0; "ID=12" gives 12.
                            if (mInfoResponse.Contains('='))
                            {
                                id = Convert.ToInt32(mInfoResponse.Split('=')[1]);
                            }
                        }
                    }
                }

                return id;
            });
            ReadBaudRate = new(async () =>
            {
                if (Device.Type == DeviceType.BASIS)
                {
                    const string command = "RB";

                    var msg = await Device.Transact(command);

                    // The reply must contain "BAUD" and an integer after its first '=', as in
                    // "BAUD=9600" giving 9600; otherwise an exception is thrown. Non-BASIS devices
                    // return 0.
                    if (!msg.Contains("BAUD")) throw new Exception("Failed to read device baud rate");

                    if (!int.TryParse(msg.Split('=')[1].Trim(), out var value))
                        throw new Exception("Failed to read device baud rate");

                    return value;
                }

                return 0;
            });
            ReadASCIIID = new(async () =>
            {
                var id = 0;
                if (Device.Type == DeviceType.BASIS)
                {
                    id = await ((BASISDevice)Device).ReadInteger(46);
                }

                // The stored integer is a character code, so 65 becomes "A". A non-BASIS device
                // keeps 0 and gets the one-character string U+0000.
                return ((char)id).ToString();
            });
        }

        /// <summary>
        /// Refreshes Read first, then ReadModernVersion. The other queries are not refreshed here.
        /// </summary>
        public async Task Refresh()
        {
            await Read.Refresh();
            await ReadModernVersion.Refresh();
        }

        private async Task<int> GetCODASerialInt()
        {
            // Reads two values starting at 1153. An empty response gives serial 0.
            var response = await ((CODADevice)Device).Read(1153, 2);

            if (response.Length > 0) // Verify data is OK
            {
                // Joins the bytes of response[1] ahead of those of response[0], and the loop then
                // consumes them in that order.
                var bcdByte = BitConverter.GetBytes(response[1]).Concat(BitConverter.GetBytes(response[0]));

                // Decode BCD
                int result = 0;
                foreach (byte value in bcdByte)
                {
                    // Each byte holds two BCD digits, but the low nibble is weighted 10 and the
                    // high nibble 1, so the digits come out swapped within each pair; the string
                    // reversal below undoes the overall order. The result is padded back to the
                    // full digit count before reversal, so a zero that ends up leading is kept.
                    result *= 100;
                    int lowNibble = value & 0b00_1111;
                    // For example the byte 0x21 adds 1 * 10 + 2 = 12 to the running total after it
                    // has been multiplied by 100.
                    result += lowNibble * 10;
                    int highNibble = value >> 4;
                    result += highNibble;
                }

                // Reverse string because its read backwards
                char[] charArray = result.ToString().PadLeft(bcdByte.Count() * 2, '0').ToCharArray();
                Array.Reverse(charArray);
                return int.Parse(new(charArray));
            }

            return 0;
        }

        private async Task<string> GetCODAVersion()
        {
            // Reads three values starting at 1150, one each for major, minor and build.
            var response = await ((CODADevice)Device).Read(1150, 3);
            if (response.Length > 0) // Verify data OK
            {
                var majorByte = BitConverter.GetBytes(response[0]);
                var minorByte = BitConverter.GetBytes(response[1]);
                var buildByte = BitConverter.GetBytes(response[2]);

                // ToUInt16 reads the first two bytes that GetBytes returned for each value, giving
                // a string such as "1.4.0".
                var major = BitConverter.ToUInt16(majorByte);
                var minor = BitConverter.ToUInt16(minorByte);
                var build = BitConverter.ToUInt16(buildByte);
                return $"{major}.{minor}.{build}";
            }

            return string.Empty;
        }

        public async Task WriteModbusID(int newID)
        {
            // Only CODA devices are written; for any other type the call returns without sending
            // anything.
            if (Device.Type == DeviceType.CODA)
            {
                await ((CODADevice)Device).SpecialCommand(32767, newID);
            }
        }

        public async Task WriteBaudRate(int newBaudRate)
        {
            // The device receives the rate's index in BaudRates.All, not the rate itself. If the
            // rate is the third entry, 2 is sent. A rate not in the list sends nothing.
            if (Device.Type == DeviceType.CODA && BaudRates.All.Any(x => x == newBaudRate))
            {
                await ((CODADevice)Device).SpecialCommand(32768, Array.IndexOf(BaudRates.All, newBaudRate));
            }
        }


        /// <summary>
        /// Picks a line containing any keyword, ignoring case, through TryFind, and runs the parser
        /// on that line alone. The result is None when no line matches or that line fails to parse.
        /// </summary>
        private static Option<T> FindLineAndParse<T>(IEnumerable<string> lines, IEnumerable<string> keywords, Parser<T> parser)
        {
            return lines.TryFind(line =>
                keywords.Any(keyword =>
                    line.Contains(keyword, StringComparison.InvariantCultureIgnoreCase))).Bind(line => parser.TryParse(line).ToOption());
        }

        /// <summary>
        /// Accepts major, 'v' and minor, then an optional ".build", an optional ".internalBuild"
        /// without '/' or '-', an optional "-boardRev" without '/', and any number of "/adder"
        /// parts. For example "2v14.3.7b-RevC/A/B" gives major 2, minor 14, build 3, internal build
        /// "7b", board revision "RevC" and adders A and B. The whole original string is stored as
        /// the version text.
        /// </summary>
        public static Parser<DeviceVersion> ModernVersionParser(string original)
        {
            var nonSlashes = Parse.Text(Parse.AtLeastOnce(ParseUtil.Visible.Except(Parse.Char('/'))))
                .Expected("a visible character that is not '/'");
            var nonSlashDashes = Parse.Text(Parse.AtLeastOnce(ParseUtil.Visible.Except(Parse.Char('/').Or(Parse.Char('-')))))
                .Expected("a visible character that is not '/' or '-'");

            return ParseUtil.PositiveInt
                .SelectMany(major =>
                    Parse.Char('v'),
                    (major, v) =>
                        new {major, v})
                .SelectMany(a =>
                        ParseUtil.PositiveInt,
                    (a, minor) =>
                        new {Ver = a, minor})
                .SelectMany(a =>
                        ParseUtil.Option(
                            Parse.Char('.')
                                .Then(_ => ParseUtil.PositiveInt)),
                    (a, build) =>
                        new { Ver = a.Ver, minor = a.minor, build })
                .SelectMany(a =>
                        ParseUtil.Option(
                            Parse.Char('.')
                                .Then(_ => nonSlashDashes)),
                    (a, internalBuild) =>
                        new
                        {
                            Ver = a.Ver,
                            internalBuild = internalBuild,
                            minor = a.minor,
                            build = a.build,
                        }
                ).SelectMany(a =>
                        ParseUtil.Option(
                            Parse.Char('-')
                                .Then(_ => nonSlashes)),
                    (a, boardRev) => new
                    {
                        Ver = a.Ver,
                        internalBuild = a.internalBuild,
                        minor = a.minor,
                        build = a.build,
                        boardRev = boardRev
                    }
                ).SelectMany(a =>
                        Parse.Many(
                            Parse.Char('/')
                                .Then(_ => nonSlashes)),
                    (a, adders) => new ModernDeviceVersion(original, a.Ver.major, a.minor, a.build, a.internalBuild, a.boardRev, adders.ToImmutableList()));
        }
    }
}
