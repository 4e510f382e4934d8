/*
 * Reports whether the system has an internet connection through the native
 * InternetGetConnectedState call, discarding its flags.
 */
namespace Cyvira.Core.Services
{
    public class InternetConnectionStatus
    {
        public static bool IsConnected()
        {
            int Desc;
            return NativeMethods.InternetGetConnectedState(out Desc, 0);
        }
    }
}
