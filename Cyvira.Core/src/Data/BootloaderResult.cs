/*
 * Lists bootloader result codes: zero is Success, and nonzero values name failures.
 */
namespace Cyvira.Core.Data
{
    public enum BootloaderResult
    {
        Success = 0,
        MissingParameter = 1,
        InvalidValue = 2,
        InvalidCommand = 3,
        HardwareError = 4
    }
}
