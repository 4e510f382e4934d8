/*
 * Gives direct access to numbered device registers. Read is keyed by register location and wraps
 * the integer read from the device in a Register. Write sends the value to that location.
 * WriteRead writes first and then runs Read for the same location, so its result is the device's
 * value after the write. Tare and PID use this group for their register writes.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Data;

using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    public class Registers
    {
        private readonly BASISDevice Device;

        public KeyedQuery<int, Register> Read { get; }

        public Registers(BASISDevice device)
        {
            Device = device;
            Read = new KeyedQuery<int, Register>(async (location) =>
            {
                var value = await Device.ReadInteger(location);
                return new Register(location, value);
            });

        }

        public async Task Refresh()
        {
            await Read.Refresh();
        }

        public async Task Write(Register value)
        {
            await Device.Write(value.Location, value.Value);
        }

        public async Task<Data.Register> WriteRead(Data.Register value)
        {
            await Write(value);
            return await Read.Run(value.Location, 3);
        }

        /// <summary>
        /// Writes a fixed unsigned 32-bit value to register 33280.
        /// </summary>
        public async Task EnableFactoryMode()
        {
            await Device.WriteInteger32Unsigned(33280, 1397309778);
        }
    }
}
