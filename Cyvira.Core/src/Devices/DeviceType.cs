/*
 * Lists device types; Unknown is three, and PressureController comes after it at four.
 */
namespace Cyvira.Core.Devices
{
    public enum DeviceType
    {
        Cyvira = 0,
        BASIS = 1,
        CODA = 2,
        Unknown = 3,
        PressureController = 4,
    }
}
