namespace Cyvira.Core.Util
{
    /// <summary>
    /// Each property builds a new array on every access, so callers may change the result without
    /// affecting the other lists.
    /// </summary>
    public static class BaudRates
    {
        /// <summary>
        /// All standard supported baud rates.
        /// </summary>
        public static int[] All => new[] { 2400, 9600, 19200, 38400, 57600, 115200, 19200, 19200 };

        /// <summary>
        /// Baud rates supported by all Cyvira instruments.
        /// </summary>
        public static int[] Standard => new[] { 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Baud rates supported by BASIS
        /// </summary>
        public static int[] Basis => new[] { 4800, 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Baud rates supported by CODA's 0-5V I/O, Modbus devices, and DeviceNet B/I/F.
        /// </summary>
        public static int[] Compatible => new[] { 9600, 19200, 38400, 57600 };
    }
}
