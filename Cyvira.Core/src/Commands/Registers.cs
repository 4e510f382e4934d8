#nullable enable

using System.Threading.Tasks;

using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

using Sprache;


namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Used to query or command modbus registers.
    /// </summary>
    public class Registers
    {
        private readonly IDevice Device;

        /// <summary>
        /// Retrieve the value(s) of one or more registers.
        /// </summary>
        public KeyedQuery<int, Register> Read { get; }

        /// <summary>
        /// Read the contents of a modbus register as a floating point value (a non-standard register operation).
        /// </summary>
        public KeyedQuery<int, double> ReadFloat { get; }

        /// <summary>
        /// Construct a Registers query manager.
        /// </summary>
        /// <param name="device">A device to control.</param>
        public Registers(IDevice device)
        {
            Device = device;

            Read = new KeyedQuery<int, Register>(async location =>
            {
                Register register;

                // BASIS and CODA devices read registers through their own integer reads. Every
                // other type uses the $$R text command and parses the reply.
                switch (Device.Type)
                {
                    case DeviceType.BASIS:
                        
                        register = new Register(
                            location: location,
                            value: await ((BASISDevice)Device).ReadInteger(location)
                        );

                        break;

                    case DeviceType.CODA:

                        register = new Register(
                            location: location,
                            value: await ((CODADevice)Device).ReadInteger(location)
                        );

                        break;

                    default: // Ethernet, Modbus, Pressure, Rello

                        Parser<Register> parser = Parser(Device.DeviceID, expectedLocation: location);
                        string dataFrame = await Device.Transact($"$$R{location}");
                        // The parser requires the reply to echo this device's ID and the requested
                        // location; any other reply throws.
                        register = parser.Parse(dataFrame);
                        break;
                }

                return register;
            });

            ReadFloat = new KeyedQuery<int, double>(async location =>
            {
                // Float reads always use the text command, whatever the device type.
                Parser<double> parser = ParserFloat(Device.DeviceID, expectedLocation: location);
                string dataFrame = await Device.Transact($"$$R{location}");
                return parser.Parse(dataFrame);
            });
        }

        /// <summary>
        /// Refresh cached register values.
        /// </summary>
        public async Task Refresh()
        {
            await Read.Refresh();
        }

        /// <summary>
        /// Write the value of a modbus register.
        /// </summary>
        /// <param name="value">A modbus register to be written.</param>
        /// <param name="transactSettings">
        /// Override the default transaction settings, if any value(s) are provided.
        /// </param>
        public async Task Write(Register value, Option<TransactSettings> transactSettings = default)
        {
            // Negative values on BASIS and CODA devices are sent through the text command rather
            // than the typed write.
            if (Device.Type is DeviceType.BASIS && value.Value >= 0)
            {
                await ((BASISDevice)Device).Write(value.Location, value.Value);
            }
            else if (Device.Type is DeviceType.CODA && value.Value >= 0)
            {
                await ((CODADevice)Device).Write(value.Location, value.Value);
            }
            else // Ethernet, Modbus, Pressure, Rello
            {
                await Device.Transact($"$$W{value.Location}={value.Value}", transactSettings);
            }
        }

        /// <summary>
        /// Write the value of a modbus register, read back that value, and return it.
        /// </summary>
        /// <param name="value">A modbus register to be written.</param>
        /// <param name="transactSettings">
        /// Override the default transaction settings, if any value(s) are provided.
        /// </param>
        /// <returns>The modbus register, as read back from the device.</returns>
        public async Task<Register> WriteRead(Register value, Option<TransactSettings> transactSettings = default)
        {
            await Write(value, transactSettings);
            return await Read.Run(value.Location);
        }

        /// <summary>
        /// Integrate a value into a modbus register.
        /// </summary>
        /// <param name="location">The location of the modbus register to be written.</param>
        /// <param name="mask">A mask applied to the value to be written.</param>
        /// <param name="value">The masked value to be integrated.</param>
        public async Task Integrate(int location, int mask, int value)
        {
            // Read-modify-write: bits outside the mask keep their value as read here. A write from
            // elsewhere between the read and this write is overwritten.
            var currentRegister = await Read.Run(location);
            // The mask selects which bits of the register take their value from the given value;
            // all other bits keep their current value.
            var updatedRegister = RegisterUtil.IntegrateBits(currentRegister, mask, value);
            
            await Write(updatedRegister);
        }

        /// <summary>
        /// Integrate a value into a modbus register and return the updated register value.
        /// </summary>
        /// <param name="location">The location of the modbus register to be written.</param>
        /// <param name="mask">A mask applied to the value to be written.</param>
        /// <param name="value">The masked value to be integrated.</param>
        /// <returns>The modbus register, as read back from the device.</returns>
        public async Task<Register> IntegrateRead(int location, int mask, int value)
        {
            await Integrate(location, mask, value);
            return await Read.Run(location);
        }

        /// <summary>
        /// Write the floating point value of a modbus register (a non-standard register operation).
        /// </summary>
        /// <param name="location">The location of the modbus register to be written.</param>
        /// <param name="value">A floating point value to be written.</param>
        /// <param name="transactSettings">
        /// Override the default transaction settings, if any value(s) are provided.
        /// </param>
        public async Task WriteFloat(int location, double value, Option<TransactSettings> transactSettings = default)
        {
            await Device.Transact($"$$W{location}={NumUtil.ToStringFull(value)}", transactSettings);
        }

        /// <summary>
        /// Write the floating point value of a modbus register, read back that value, and return it (a non-standard register operation).
        /// </summary>
        /// <param name="location">The location of the modbus register to be written.</param>
        /// <param name="value">A floating point value to be written.</param>
        /// <param name="transactSettings">
        /// Override the default transaction settings, if any value(s) are provided.
        /// </param>
        /// <returns>The floating point value, as read back from the modbus register.</returns>
        public async Task<double> WriteReadFloat(int location, double value, Option<TransactSettings> transactSettings = default)
        {
            await WriteFloat(location, value, transactSettings);
            return await ReadFloat.Run(location);
        }

        /// <summary>
        /// Expects "&lt;deviceID&gt; &lt;location&gt;=&lt;int&gt;" with the device ID matched
        /// case-insensitively. A reply that names a different location fails with an "expected
        /// register location" message.
        /// </summary>
        public static Parser<Register> Parser(string deviceID, int expectedLocation) =>
            from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(deviceID))
            from location in Parse
                .Where(ParseUtil.VisibleToken(ParseUtil.Int), x => x == expectedLocation)
                .Expected($"register location {expectedLocation}")
            from eq in ParseUtil.VisibleToken(Parse.Char('='))
            from value in ParseUtil.VisibleToken(ParseUtil.Int)
            select new Register(location, value);

        public static Parser<double> ParserFloat(string deviceID, int expectedLocation) =>
            from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(deviceID))
            from location in Parse
                .Where(ParseUtil.VisibleToken(ParseUtil.Int), x => x == expectedLocation)
                .Expected($"register location {expectedLocation}")
            from eq in ParseUtil.VisibleToken(Parse.Char('='))
            from value in ParseUtil.VisibleToken(ParseUtil.Double)
            select value;
    }
}
