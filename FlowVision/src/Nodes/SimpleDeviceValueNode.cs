/*
 * Builds a value node whose result comes from applying a caller-supplied function to the device
 * picker's chosen reference.
 */
using System;
using Cyvira.Core.Timing;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    public class SimpleDeviceValueNode<T> : DeviceValueNode<T>
    {
        private readonly Func<UserValue<DeviceReference>, UserValue<T>> _UserValue;

        public SimpleDeviceValueNode(int depth, AppManagerFV manager, Option<DeviceValue<T>> initial, Func<UserValue<DeviceReference>, UserValue<T>> userValue) : base(depth, manager, initial)
        {
            _UserValue = userValue;
        }

        public override UserValue<T> UserValue()
        {
            // Any exception from the picker, such as when no device is selected, propagates before
            // the function runs.
            return _UserValue.Invoke(Device.UserValue());
        }
    }
}
