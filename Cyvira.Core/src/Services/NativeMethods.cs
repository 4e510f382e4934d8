/*
 * Imports the Windows InternetGetConnectedState function, which reports whether the machine has a
 * network connection and writes connection flags to Description.
 */
using System.Runtime.InteropServices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Services
{
    static class NativeMethods
    {
        [DllImport("wininet.dll")]
        internal static extern bool
            InternetGetConnectedState(out int Description, int ReservedValue);
    }
}
