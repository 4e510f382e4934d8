/*
 * Lists bootloader states: unchanged, the erase and programming stages, and their failures.
 */
namespace Cyvira.Core.Data
{
    public enum BootloaderState
    {
        Unchanged = 0,
        ErasedAndReady = 1,
        ProgrammedPartial = 2,
        ProgrammedComplete = 3,
        FailedErase = 4,
        FailedProgram = 5,
    }
}
