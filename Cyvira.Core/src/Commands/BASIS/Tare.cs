/*
 * Reads and writes the auto-tare flag held in register 515 and starts a tare through Device.Flow.
 * Reads go through Device.Registers.Read and writes through Device.Registers.Write.
 * WriteReadAutoTare writes the flag, then reads it back.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Data;

using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    public class Tare
    {
        private readonly BASISDevice Device;
        public Query<bool> ReadAutoTare { get; }

        public Tare(BASISDevice device)
        {
            Device = device;
            ReadAutoTare = new Query<bool>(async () =>
            {
                var reg = await Device.Registers.Read.Run(515, 3);
                // Any register value other than 1, such as 0 or 2, reads as false.
                return reg.Value == 1;
            });
        }

        public async Task Refresh()
        {
            await ReadAutoTare.Refresh();
        }

        public async Task All()
        {
            await Device.Flow.Tare();
        }

        public async Task WriteAutoTare(bool value)
        {
            // True is stored as 1 and false as 0, matching the test in ReadAutoTare.
            await Device.Registers.Write(new Register(515, value ? 1 : 0));
        }

        public async Task<bool> WriteReadAutoTare(bool value)
        {
            await WriteAutoTare(value);
            return await ReadAutoTare.Run(3);
        }
    }
}
