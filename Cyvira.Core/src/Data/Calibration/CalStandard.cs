/*
 * Lists the two calibration standards; the first member is zero, so it is the default value.
 */
namespace Cyvira.Core.Data.Calibration
{
    public enum CalStandard
    {
        Cyvira = 0,
        Molbox = 1,
    }
}
