/*
 * Reads a device's PID settings and returns the D term as a double.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public class DValue : DeviceValue<double>
    {
        public DValue(UserValue<DeviceReference> device) : base(device)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            PID pid;
            // BASIS devices use their own PID read overload; every other type is cast to Device
            // and read with a 250 ms span and 3 attempts.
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
                // BasisPI has no D term, so it yields 0; any PID type not listed here throws.
                case BasisPI basis: return 0;
                case PDDI pddi: return pddi.D;
                case PDF pdf: return pdf.D;
                default: throw new Exception("Unexpected PID type (" + pid.GetType().Name + ").");
            }
        }
    }
}
