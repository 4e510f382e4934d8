using System;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Provides methods to save and read the current values to nonvolatile storage which persists after power cycles in Cyvira digital devices.
    /// </summary>
    /// <example>
    /// The following code displays a series of modes to the console and applies them to the device to demonstrate reading, programming, and saving values to nonvolitle storage:
    /// <code>
    /// Console.WriteLine("Looping through setpoint save modes");
    /// for(bool saveSetpoint = false; !saveSetpoint; saveSetpoint = true)
    /// {
    ///     Console.WriteLine($"Reading setpoint save to be {saveSetpoint}...");
    ///     await device.EEPROM.WriteSaveSetpoint(saveSetpoint);
    ///     var readSetpoint = await device.EEPROM.ReadSaveSetpoint.Run();
    ///     Console.WriteLine($"Reading setpoint as {readSetpoint}, from device: {saveSetpoint == readSetpoint}");
    /// }
    ///
    /// Console.WriteLine("Looping through gas save modes");
    /// for (bool saveGas = false; !saveGas; saveGas = true)
    /// {
    ///     Console.WriteLine($"Writing gas save to be {saveGas}...");
    ///     await device.EEPROM.WriteSaveGas(saveGas);
    ///     var readGas = await device.EEPROM.ReadSaveGas.Run();
    ///     Console.WriteLine($"Reading save gas as {readGas}, from device: {saveGas == readGas}");
    /// }
    /// </code>
    /// </example>
    public class EEPROM
    {
        private readonly Device Device;

        /// <summary>
        /// The save setpoint at poweron query provided by this command group
        /// </summary>
        public Query<bool> ReadSaveSetpoint { get; }
        /// <summary>
        /// The save gas at poweron query provided by this command group
        /// </summary>
        public Query<bool> ReadSaveGas { get; }

        /// <summary>
        /// In UserDataTwo, bit 0x8000 set means the setpoint is saved. The gas bit 0x0800 is
        /// inverted: set means the gas is not saved.
        /// </summary>
        public EEPROM(Device device)
        {
            Device = device;

            // Create read save setpoint query
            ReadSaveSetpoint = new(async () => 
                (await Device.Registers.Read.Run(Register.UserDataTwo)).BitsEnabled(0x8000));

            // Create read save gas query
            ReadSaveGas = new(async () =>
                !(await Device.Registers.Read.Run(Register.UserDataTwo)).BitsEnabled(0x0800));
        }

        /// <summary>
        /// Writes the given value of the save setpoint at poweron query
        /// </summary>
        /// <param name="value">
        /// True if the device should save any updated setpoint to nonvolatile storage when it disconnects from power, otherwise false
        /// </param>
        /// <returns> An await-able task </returns>
        public async Task WriteSaveSetpoint(bool value) => 
            await Device.Registers.Integrate(Register.UserDataTwo, 0x8000, value ? 0x8000 : 0);

        /// <summary>
        /// Writes the given value of the save setpoint at poweron query and then imediately reads the resulting value
        /// </summary>
        /// <param name="value">
        /// True if the device should save any updated setpoint to nonvolatile storage when it disconnects from power, otherwise false
        /// </param>
        /// <returns> The save setpoint value after it has been updated and read </returns>
        /// <seealso cref="WriteSaveSetpoint(bool)"/>
        public async Task<bool> WriteReadSaveSetpoint(bool value)
        {
            // The read follows the awaited write; reversing the two steps would return the value
            // from before the write.
            await WriteSaveSetpoint(value);
            return await ReadSaveSetpoint.Run();
        }

        /// <summary>
        /// Writes the given value of the save gas at poweron query
        /// </summary>
        /// <param name="value">
        /// True if the device should save any updated gas to nonvolatile storage when it disconnects from power, otherwise false
        /// </param>
        /// <returns> An await-able task </returns>
        public async Task WriteSaveGas(bool value) => 
            await Device.Registers.Integrate(Register.UserDataTwo, 0x0800, value ? 0 : 0x0800);

        /// <summary>
        /// Writes the given value of the save gas at poweron query and then imediately reads the resulting value
        /// </summary>
        /// <param name="value">
        /// True if the device should save any updated gas to nonvolatile storage when it disconnects from power, otherwise false
        /// </param>
        /// <returns> The save gas value after it has been updated and read </returns>
        /// <seealso cref="WriteSaveGas(bool)"/>
        public async Task<bool> WriteReadSaveGas(bool value)
        {
            // As with setpoint, the write must finish before the read-back.
            await WriteSaveGas(value);
            return await ReadSaveGas.Run();
        }
    }
}
