/*
 * Exposes the BASIS standard-temperature reference stored in register 52 as hundredths of a
 * degree. STPAvailable is true only on firmware 2.4.0 or later. NTP is not supported: ReadNTP
 * returns zeros, NTPAvailable is false, and WriteNTP throws, so WriteReadNTP throws before it
 * reads anything. WriteReadSTP writes register 52 and then reads it back through ReadSTP.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    public class STP : ISTP, ICommandGroup
    {

        private readonly BASISDevice Device;

        private const double TPRegCounts = 100_000;

        public Query<Data.STP> ReadSTP { get; }

        public Query<Data.STP> ReadNTP { get; }

        public Query<bool> STPAvailable { get; }

        public Query<bool> NTPAvailable { get; }

        public STP(BASISDevice device)
        {
            Device = device;
            
            ReadSTP = new Query<Data.STP>(async () =>
            {
                var value = await Device.ReadInteger(52);
                // Values above 32768 are treated as 16-bit two's complement. For example, 65036
                // gives (65536 - 65036) / 100 * -1 = -5.0, and 2500 gives 25.0. The second value
                // is always 14.696, whatever the device reports.
                return new Data.STP(value > 32768 && value <= 65535 ? (65536 - value) / 100.0 * -1 : value / 100.0, 14.696);
            });
            
            ReadNTP = new Query<Data.STP>(async () =>
            {
                return await Task.FromResult(new Data.STP(0, 0));
            });

            STPAvailable = new Query<bool>(async () =>
            {
                var version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
                return version.AtLeast(2, 4, 0);
            });

            NTPAvailable = new Query<bool>(async () =>
            {
                return await Task.FromResult(false);
            });
        }

        public async Task Refresh()
        {
            await ReadSTP.Refresh();
            await ReadNTP.Refresh();
            await STPAvailable.Refresh();
            await NTPAvailable.Refresh();
        }

        public async Task WriteSTP(Data.STP value)
        {
            try
            {
                // The cast truncates toward zero, so 21.257 is sent as 2125 and -5.257 as -525.
                await Device.Write(52, (int)(value.TempC*100.0));
            }
            catch(Exception)
            {
                throw;
            }
        }

        public async Task<Data.STP> WriteReadSTP(Data.STP value)
        {
            await WriteSTP(value);
            return await ReadSTP.Run(3);
        }

        public async Task WriteNTP(Data.STP value)
        {
            throw new Exception("BASIS devices do not support NTP reference values");
        }

        public async Task<Data.STP> WriteReadNTP(Data.STP value)
        {
            await WriteNTP(value);
            return await ReadNTP.Run(3);
        }

    }
}
