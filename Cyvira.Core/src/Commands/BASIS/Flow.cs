/*
 * Reads and writes the flow averaging setting and sends the tare command for a BASISDevice. The
 * read query and WriteFlowAveraging both pick register 55 on firmware 2.8.0 or later and register
 * 40 otherwise. For a given firmware version, the two therefore address the same register.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    public class Flow
    {
        public Query<int> ReadFlowAveraging { get; }

        private readonly BASISDevice Device;

        public Flow(BASISDevice device)
        {
            Device = device;

            ReadFlowAveraging = new Query<int>(async () =>
            {
                bool unitIdsSupported = (await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 8, 0);

                // For example, firmware 2.7.x uses register 40, while 2.8.0 uses register 55.
                int register = unitIdsSupported ? 55 : 40;

                return await Device.ReadInteger(register);
            });
        }

        public async Task Refresh()
        {
            await ReadFlowAveraging.Refresh();
        }

        public async Task WriteFlowAveraging(int value)
        {
            bool unitIdsSupported = (await Device.ManufactureInfo.Read.ResultOrRun())
                .Version.AtLeast(2, 8, 0);

            int register = unitIdsSupported ? 55 : 40;

            await Device.Write(register, value);
        }

        /// <summary>
        /// Tares the measurement reading
        /// </summary>
        public async Task Tare()
        {
            await Device.Transact("V");
        }
    }
}
