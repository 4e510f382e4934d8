/*
 * Lists totalizer types, with None as zero and therefore the default value.
 */
namespace Cyvira.Core.Data
{
    public enum TotalizerType
    {
        None = 0,
        Volume = 1,
        Mass = 2,
        StandardVolume = 3
    }
}
