#nullable enable

using System.Linq;
using System.Threading.Tasks;

using Cyvira.Core.Devices;
using Cyvira.Core.Util;

using Sprache;


namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Used to hold or release the lock on the screen of a front panel's controller.
    /// </summary>
    public class Screen
    {
        private readonly Device Device;

        /// <summary>
        /// Construct a screen control panel.
        /// </summary>
        /// <param name="device">A device to control.</param>
        public Screen(Device device)
        {
            Device = device;
        }

        /// <summary>
        /// Evaluate whether a response from the device indicates that the screen is locked.
        /// </summary>
        /// <param name="dataFrame">
        /// Some response from the device, typically to a poll command.
        /// </param>
        /// <returns>
        /// Whether the response from the device indicates that the lock on the display's screen is
        /// set. If indicates the screen can't be interacted with by its controller.
        /// </returns>
        public static bool IsLocked(string dataFrame) =>
            Parse.Many(ParseUtil.VisibleToken(ParseUtil.VisibleString)).Parse(dataFrame).Contains("LCK");

        /// <summary>
        /// Set the transmit/receive lock of the device's display.
        /// </summary>
        public Task Lock() =>
            Device.Transact("$$L");

        /// <summary>
        /// Clear the transmit/receive lock of the device's display.
        /// </summary>
        public Task Unlock() =>
            Device.Transact("$$U");
    }
}
