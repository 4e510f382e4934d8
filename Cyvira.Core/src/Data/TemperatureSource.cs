/*
 * Lists temperature sources; StreamAndProbe, at three, equals Stream plus Probe numerically.
 */
namespace Cyvira.Core.Data
{
    public enum TemperatureSource
    {
        Unknown = 0,
        Stream = 1,
        Probe = 2,
        StreamAndProbe = 3
    }
}
