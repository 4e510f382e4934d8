/*
 * Declares the manufacture-info command group: the info record, a device version, a Modbus ID and
 * a liquid flag.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{

    public interface IManufactureInfo : ICommandGroup
    {
        Query<Data.ManufactureInfo> Read { get; }

        Query<DeviceVersion> ReadModernVersion { get; }

        Query<int> ReadModbusID { get; }

        Query<bool> LiquidEnabled { get; }
    }

}
