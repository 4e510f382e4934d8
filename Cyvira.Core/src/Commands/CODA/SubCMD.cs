namespace Cyvira.Core.Commands.CODA
{
    /// <summary>
    /// CODA special-command codes (register 1000) that the command groups refer to by name.
    /// </summary>
    public enum SubCMD
    {
        TOTALIZER_RESET = 13,
        TOTALIZER_PAUSE = 14,
        START_TARE = 15,
    }
}
