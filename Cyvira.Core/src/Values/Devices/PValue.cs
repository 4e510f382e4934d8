/*
 * Defines the shared base for values read from a generic device, plus PValue, which returns the P
 * term of the device's PID settings. DeviceValue keeps the device source as its Structure; each
 * subclass overrides GetValueCore to resolve that source and read from the device.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public abstract class DeviceValue<T> : LeafUserValue<T>
    {
        public UserValue<DeviceReference> Device { get; }

        public override object Structure => Device;

        public DeviceValue(UserValue<DeviceReference> device)
        {
            Device = device;
        }
    }
    public class PValue : DeviceValue<double>
    {
        public PValue(UserValue<DeviceReference> device) : base(device)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            PID pid;
            if (device.Type == DeviceType.BASIS)
            {
                pid = await ((BASISDevice)device).PID.Read.ResultOrRun(3);
            }
            else
            {
                pid = await ((Device)device).PID.Read.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3);
            }
            switch (pid)
            {
                case BasisPI basis: return basis.P;
                case PDDI pddi: return pddi.P;
                case PDF pdf: return pdf.P;
                default: throw new Exception("Unexpected PID type (" + pid.GetType().Name + ").");
            }
        }
    }
}
