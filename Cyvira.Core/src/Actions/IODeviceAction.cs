/*
 * Holds the device reference and channel shared by the analog and digital output actions, and the
 * progress item both of them emit.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Base of the actions that write one output channel (1-based) of an IO device.
    /// </summary>
    public abstract class IODeviceAction : UserAction
    {
        public IODeviceReference IODevice { get; }

        public int Channel { get; }

        public override object Structure => (IODevice, Channel);

        protected IODeviceAction(IODeviceReference ioDevice, int channel)
        {
            IODevice = ioDevice;
            Channel = channel;
        }

        /// <summary>
        /// Output actions have no child actions; the analog and digital subclasses each supply
        /// their own value children.
        /// </summary>
        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;
    }

    public class IODeviceActionProgress : ActionProgress
    {
        public IODevice IODevice { get; }

        public int Channel { get; }

        /// <summary>
        /// Value is already formatted text, so one message shape covers both kinds. For example, a
        /// digital channel 3 set true ends with "output channel 3 to True".
        /// </summary>
        public string Value { get; }

        public override string Message => $"Setting IO Device {IODevice.Name} output channel {Channel} to {Value}";

        public override object Structure => (IODevice, Channel, Value);

        public IODeviceActionProgress(IODevice ioDevice, int channel, string value)
        {
            IODevice = ioDevice;
            Channel = channel;
            Value = value;
        }
    }
}
