/*
 * Reads and writes the proportional and integral gains of a BASIS device's controller as a BasisPI
 * value. The register pair used depends on the firmware version: 519/520 on 2.6.0 and later, 14/13
 * before. The controller type is always reported as BASIS, and WriteType only completes a task, so
 * WriteReadType returns BASIS whatever value is passed. WriteRead writes both gains, then reads
 * them back through Read.
 */
using System;
using System.Threading.Tasks;

using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Data;

namespace Cyvira.Core.Commands.BASIS
{
    public class PID
    {
        private readonly BASISDevice Device;

        public Query<PIDType> ReadType { get; }

        public Query<Data.PID> Read { get; }

        public PID(BASISDevice device)
        {
            Device = device;
            ReadType = new Query<PIDType>(async () =>
            {

                return PIDType.BASIS;
            });
            Read = new Query<Data.PID>(async () =>
            {
                // Same registers as Write: 519 and 520 on firmware 2.6.0 and later, 14 and 13
                // before; read unsigned, as Write allows up to 65535.
                var newRegs = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.AtLeast(2, 6, 0);
                int p = (int)await Device.ReadIntegerUnsigned(newRegs ? RegisterID.P_GAIN : 14);
                int i = (int)await Device.ReadIntegerUnsigned(newRegs ? RegisterID.I_GAIN : 13);
                return new BasisPI(p, i);
            });
        }

        public async Task Refresh()
        {
            await ReadType.Refresh();
            await Read.Refresh();
        }

        public Task WriteType(PIDType value)
        {
            return Task.CompletedTask;
        }

        public async Task<PIDType> WriteReadType(PIDType value)
        {
            await WriteType(value);
            return await ReadType.Run(3);
        }

        public async Task Write(Data.PID value)
        {
            var version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
            var max = version.AtLeast(2, 6, 0) ? 65535 : 9999;
            if (!(value is BasisPI pi))
            {
                throw new Exception($"Unexpected PID type ({value.GetType().Name}).");
            }

            if (pi.P < 0 || pi.P > max)
            {
                throw new Exception($"Proportional gain must be between 0-{max} (inclusive)");
            }
            
            if (pi.I < 0 || pi.I > max)
            {
                throw new Exception($"Integral gain must be between 0-{max} (inclusive)");
            }

            var pReg = version.AtLeast(2, 6, 0) ? RegisterID.P_GAIN : 14;
            var iReg = version.AtLeast(2, 6, 0) ? RegisterID.I_GAIN : 13;

            await Device.Registers.Write(new Register(pReg, pi.P));
            await Device.Registers.Write(new Register(iReg, pi.I));
        }

        public async Task<Data.PID> WriteRead(Data.PID value)
        {
            await Write(value);
            return await Read.Run(3);
        }
    }
}
