using System.Threading.Tasks;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands.BASIS
{
    public class Config
    {
        private readonly BASISDevice Device;

        public Query<int> ReadDeviceID { get; }

        public Config(BASISDevice device)
        {
            Device = device;
            ReadDeviceID = new Query<int>(async () => { return await Device.ReadInteger(45); });
        }


        /// <summary>
        /// After this write, later requests must use the new bus address.
        /// </summary>
        public async Task ChangeModbusID(int newID)
        {
            await Device.Write(45, newID);
            Device.ModbusID = newID;
        }

        /// <summary>
        /// Restore factory settings on the device. NOTE: This will change the device's baud rate
        /// to the factory standard,so ensure the user will be able to continue connecting to the
        /// device before calling this function.
        /// </summary>
        /// <returns>Void</returns>
        public async Task RestoreFactorySettings()
        {
            var info = await Device.ManufactureInfo.Read.ResultOrRun();
            // Firmware below 2.8.0 is skipped without notice and does not report an error.
            if (info.Version.AtLeast(2, 8, 0))
                await Device.Transact("FACTORY");
        }

        public async Task Refresh()
        {
            await ReadDeviceID.Refresh();
        }
    }
}
