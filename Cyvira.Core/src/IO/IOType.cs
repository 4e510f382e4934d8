namespace Cyvira.Core.IO
{
    /// <summary>
    /// Numbered kinds; Both is 2.
    /// </summary>
    public enum IOType
    {
        DigitalOnly = 0,
        AnalogOnly = 1,
        Both = 2
    }
}
