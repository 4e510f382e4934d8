/*
 * Gives register access for a CODA device. Read is a query keyed by register location, and each
 * location yields a Register. WriteRead writes a Register and then runs the read for that
 * location, so the returned value comes from the device rather than echoing what was written.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Data;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands.CODA
{
    public class Registers
    {
        private readonly CODADevice Device;

        public KeyedQuery<int, Register> Read { get; }

        public Registers(CODADevice device)
        {
            Device = device;
            Read = new KeyedQuery<int, Register>(
                async location => new Register(location, await Device.ReadInteger(location)));
        }

        /// <summary>
        /// Requests a refresh of values of all registers already read.
        /// </summary>
        public async Task Refresh() => await Read.Refresh();

        public async Task Write(Register value) => await Device.Write(value.Location, value.Value);

        public async Task<Register> WriteRead(Register value)
        {
            await Write(value);
            return await Read.Run(value.Location);
        }
    }
}
