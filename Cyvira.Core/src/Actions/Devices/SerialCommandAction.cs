/*
 * Sends a raw command string to a device and reports the device's reply. Run resolves the device
 * reference, awaits Transact with the stored command, and pushes one progress item holding the
 * response. Unlike the other device actions, it needs no branch per device type.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;

namespace Cyvira.Core.Actions.Devices
{
    /// <summary>
    /// The action for writing commands to a device
    /// </summary>
    public class SerialCommandAction : DeviceAction
    {
        #region Constructors
        public SerialCommandAction(UserValue<DeviceReference> device, string command) : base(device)
        {
            Command = command;
        }
        #endregion

        #region Properties
        public string Command { get; }
        #endregion

        /// <summary>
        /// Structure pairs the base device reference with the command text as a value tuple, so two
        /// actions compare equal only when both elements compare equal.
        /// </summary>
        public override object Structure => (base.Structure, Command);

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var device = (await Device.GetValue()).Require();
            var response = await device.Transact(Command);
            progress.OnNext(new RawCommandActionProgress(device, response));
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SerialCommandAction"/>.
    /// </summary>
    public class RawCommandActionProgress : DeviceActionProgress
    {
        #region Properties
        /// <summary>
        /// The message identifies the device by DeviceID rather than NameOrDefault.
        /// </summary>
        public override string Message => "Response from Device " + Device.DeviceID + ": " + Response;

        public string Response { get; }
        #endregion

        #region Constructors
        public RawCommandActionProgress(IDevice device, string response): base(device)
        {
            Response = response;
        }
        #endregion
    }
}
