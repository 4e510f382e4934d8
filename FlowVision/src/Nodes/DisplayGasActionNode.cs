/*
 * Builds a device action node that turns the user's device choice into a DisplayGasAction. The
 * constructor upcasts an optional saved DisplayGasAction to a DeviceAction for the base node, and
 * UserAction hands back the action DisplayGasAction builds.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using Newtonsoft.Json;
using System;

namespace FlowVision.Views.Nodes
{
    public class DisplayGasActionNode : DeviceActionNode
    {
        public DisplayGasActionNode(int depth, AppManagerFV manager, Option<DisplayGasAction> initial) : base(depth, manager, initial.Map<DisplayGasAction, DeviceAction>(x => x))
        {
        }

        protected override bool FilterDevices(IDevice device)
        {
            // CODA devices are left out of the device list; BASIS and every other type pass with
            // no capability check.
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
            return DisplayGasAction();
        }

        public DisplayGasAction DisplayGasAction()
        {
            // The base node's device selector supplies the device; the action carries nothing
            // else.
            var device = Device.UserValue();

            return new DisplayGasAction(device);
        }
    }
}
