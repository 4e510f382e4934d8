using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public class IValue : DeviceValue<double>
    {
        public IValue(UserValue<DeviceReference> device) : base(device)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            PID pid;
            // As in the P and D values, BASIS devices take a separate read overload, while every
            // other type is cast to Device and read with a 250 ms span and 3 attempts.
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
                case BasisPI basis: return basis.I;
                case PDDI pddi: return pddi.I;
                case PDF pdf: return 0;
                default: throw new Exception("Unexpected PID type (" + pid.GetType().Name + ").");
            }
        }
    }
}
