using System;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Provides methods to read and write flow controls which are common to many types of Cyvira digital devices.
    /// </summary>
    /// <example>
    /// The following code gives an example of running the command group's methods
    /// <code>
    /// Console.WriteLine("Reading current averaging time");
    /// var averaging = await device.Flow.ReadAveragingMS.Run();
    /// Console.WriteLine($"Averaging time: {averaging}ms");
    ///
    /// Console.WriteLine("Looping through averaging times");
    /// for (int ms = 500; ms &lt;= 1500; ms += 500)
    /// {
    ///     Console.WriteLine($"Reading averaging {ms}ms");
    ///     var averaging2 = await device.Flow.WriteReadAveragingMS(ms);
    ///     Console.WriteLine($"(Read: {averaging2}ms) vs. (Written: {ms}ms) {averaging2 == ms}");
    /// }
    ///
    /// Console.WriteLine("Resetting averaging time");
    /// averaging = await device.Flow.WriteReadAveragingMS(averaging);
    /// Console.WriteLine($"Averaging time: {averaging}ms");
    /// </code>
    /// </example>
    public class Flow
    {
        private readonly Device Device;

        /// <summary>
        /// The averaging time read query provided by this command group
        /// </summary>
        public Query<int> ReadAveragingMS { get; }

        /// <summary>
        /// Before firmware 10.5.0 the averaging time lives in the low byte of FlowAveraging, so only
        /// 0 to 255 can be held there. Newer firmware answers "DCA 4", and the last space-separated
        /// token of the reply is parsed; for example, a reply ending in " 500" gives 500. A
        /// non-integer token throws.
        /// </summary>
        public Flow(Device device)
        {
            Device = device;

            // Create read averaging query
            ReadAveragingMS = new(async () => 
                // Firmware older than 10.5.0 keeps the averaging in a register, newer firmware uses the DCA command
                !(await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(10, 5, 0) ?
                    (await Device.Registers.Read.Run(Register.FlowAveraging)).Bits(0xFF) :
                    int.TryParse((await Device.Transact("DCA 4")).Split(' ')[^1], out var ms) ? ms :
                    throw new Exception("Invalid flow averaging time constant value"));
        }

        /// <summary>
        /// Refreshes the queries that are refreshable in this specific command group
        /// </summary>
        /// <returns> An await-able task </returns>
        public async Task Refresh() => 
            await ReadAveragingMS.Refresh(BestAttempt.Default);

        /// <summary>
        /// Writes the given value of the flow averaging time query
        /// </summary>
        /// <param name="value"> The flow averaging time to set on the device in milliseconds </param>
        /// <returns> An await-able task </returns>
        public async Task WriteAveragingMS(int value)
        {
            // Firmware older than 10.5.0 keeps the averaging in a register, newer firmware uses the DCA command
            if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(10, 5, 0))
                await Device.Registers.Integrate(Register.FlowAveraging, 0xFF, value);
            else
                await Device.Transact($"DCA 4 {value}");
        }

        /// <summary>
        /// Writes the given value of the flow averaging time query and then imediately reads the resulting value
        /// </summary>
        /// <param name="value"> The flow averaging time to set on the device in milliseconds </param>
        /// <returns> The flow averaging time value after it has been updated and read </returns>
        /// <seealso cref="WriteAveragingMS(int)"/>
        public async Task<int> WriteReadAveragingMS(int value)
        {
            // Write first and then read, so the result reflects what the device accepted. Under
            // the register path, values above 255 come back masked to the low byte.
            await WriteAveragingMS(value);
            return await ReadAveragingMS.Run();
        }

        /// <summary>
        /// Tare the flow reading to the outside atmosphere on this device
        /// </summary>
        /// <returns> An await-able task </returns>
        // For some reason setting zero is MUCH MUCH slower than readings
        public Task Tare() => Device.Transact("$$V", new TransactSettings(TimeSpan.FromMilliseconds(500)));
    }
}
