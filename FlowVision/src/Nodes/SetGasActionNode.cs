/*
 * Builds a device action node that pairs the chosen device with a gas picked from a combo box into
 * a SetGasAction. CODA devices are filtered out of the device list and every other type is kept.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using FlowVision.Model;
using Newtonsoft.Json;
using System;
using System.Windows.Controls;

namespace FlowVision.Views.Nodes
{
    public class SetGasActionNode : DeviceActionNode
    {
        private readonly ComboBox Gas;

        protected override bool FilterDevices(IDevice device)
        {
            return device.Type switch
            {
                DeviceType.CODA => false,
                DeviceType.BASIS =>
                    true,
                _ =>
                    true,
            };
        }

        public override UserAction UserAction()
        {
            return SetGasAction();
        }

        public SetGasAction SetGasAction()
        {
            var device = Device.UserValue();
            // Any selection that is not a Gas, including no selection, throws, so UserAction fails
            // until a gas is picked.
            var gas = Gas.SelectedItem switch
            {
                Gas value => value,
                _ => throw new Exception("Must select Gas.")
            };

            return new SetGasAction(device, gas);
        }
    }
}
