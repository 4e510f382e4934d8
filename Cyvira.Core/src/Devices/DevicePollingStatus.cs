using Cyvira.Core.Util;

using System;

namespace Cyvira.Core.Devices {

    /// <summary>
    /// Represents the status of a device exception captured during polling.
    /// </summary>
    public abstract class DevicePollingStatus : Structural {
        public IDevice Device { get; }
        /// <summary>
        /// Statuses compare by device only, so two successes for the same device are equal.
        /// </summary>
        public override object Structure => Device;

        public DevicePollingStatus(IDevice device) {
            Device = device;
        }
    }

    /// <summary>
    /// Represents the status of a device when an exception is not thrown.
    /// </summary>
    public class DevicePollingSuccess : DevicePollingStatus {
        public DevicePollingSuccess(IDevice device) : base(device) {}
    }

    /// <summary>
    /// Represents the status of a device when an exception is thrown.
    /// </summary>
    public class DevicePollingError : DevicePollingStatus {

        /// <summary>
        /// The error that was captured during the polling process.
        /// </summary>
        public Exception Error { get; }
        /// <summary>
        /// Errors compare by device and exception together.
        /// </summary>
        public override object Structure => (base.Structure, Error);

        /// <summary>
        /// Represents the status of a device when an exception is thrown.
        /// <param name="device">The device that encountered the exception</param>
        /// <param name="error">The exception that was thrown (captured during polling).</param>
        /// </summary>
        public DevicePollingError(IDevice device, Exception error) : base(device) {
            Error = error;
        }
    }
}
