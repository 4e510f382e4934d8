/*
 * Lists pressure sensor types: absolute, gauge or differential, with Absolute as zero.
 */
namespace Cyvira.Core.Data
{
    public enum PressureSensorType
    {
        Absolute = 0,
        Gauge = 1,
        Differential = 2
    }
}
