using System;
using System.Threading.Tasks;

using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;


namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Used to query or command the averaging time constant of a device's pressure readings.
    /// </summary>
    public class Pressure
    {
        private readonly Device Device;

        /// <summary>
        /// A query for reading the pressure sensor type of the device.
        /// </summary>
        public Query<PressureSensorType> ReadSensorType { get; }

        /// <summary>
        /// A query for reading the averaging time constant of the device, in milliseconds.
        /// </summary>
        public Query<int> ReadAveragingMS { get; }

        /// <summary>
        /// Construct a Pressure query manager.
        /// </summary>
        /// <param name="device">A device to control.</param>
        public Pressure(Device device)
        {
            Device = device;

            const int reg38Location = 38,
                reg38Absolute = 1,
                reg38Differential = 0x4000;

            ReadSensorType = new Query<PressureSensorType>(async () =>
            {
                // Bit 0 marks absolute and bit 14 marks differential; neither set means gauge, and
                // both set throws.
                int bits = RegisterUtil.Bits((await Device.Registers.Read.Run(reg38Location)),
                    mask: reg38Absolute | reg38Differential);

                return bits switch
                {
                    0 => PressureSensorType.Gauge,
                    reg38Absolute => PressureSensorType.Absolute,
                    reg38Differential => PressureSensorType.Differential,
                    _ => throw new Exception($"Unexpected pressure type bits ({bits}).")
                };
            });

            const int legacyReg47Location = 47,
                mask65280 = 0xFF00;

            ReadAveragingMS = new Query<int>(async () =>
            {
                // Firmware older than 10.05.00 keeps the averaging time in the high byte of
                // register 47. Newer firmware answers the DCA 2 command instead.
                if (!((await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(10, 05, 00)))
                    return RegisterUtil.Bits((await Device.Registers.Read.Run(legacyReg47Location)), mask65280) >> 8;

                // The value is taken as the last space-separated token of the reply. An empty or
                // non-numeric last token throws.
                string[] tokens = (await Device.Transact("DCA 2"))
                    .Split(new char[] { ' ' }, StringSplitOptions.None);

                if (!int.TryParse(tokens[^1], out int value))
                    throw new Exception("Invalid pressure averaging time constant value");

                return value;
            });
        }

        /// <summary>
        /// Refresh cached pressure values.
        /// </summary>
        public async Task Refresh()
        {
            await ReadSensorType.Refresh();
            await ReadAveragingMS.Refresh();
        }

        /// <summary>
        /// Write the averaging time constant of the device, in milliseconds.
        /// </summary>
        /// <param name="value">A value that can be accepted by the device in milliseconds.</param>
        public async Task WriteAveragingMS(int value)
        {
            const int legacyReg47Location = 47;

            if (!((await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(10, 05, 00)))
                await Device.Registers.Integrate(legacyReg47Location, mask: 0xFF00, value: value << 8);
            else
                await Device.Transact($"DCA 2 {value}");
        }

        /// <summary>
        /// Write the averaging time constant of the device, in milliseconds, read back that value, and return it.
        /// </summary>
        /// <param name="value">A value that can be accepted by the device in milliseconds.</param>
        /// <returns>The averaging time constant, as reported by the device.</returns>
        public async Task<int> WriteReadAveragingMS(int value)
        {
            await WriteAveragingMS(value);
            return await ReadAveragingMS.Run();
        }

        /// <summary>
        /// Sends a pressure tare with a half-second timeout instead of the default transaction
        /// settings.
        /// </summary>
        public Task Tare()
        {
            var tareSettings = new TransactSettings(
                  overrideTimeout: TimeSpan.FromSeconds(0.5)
            );

            string command = "$$P";

            return Device.Transact(command, tareSettings);
        }
    }
}
