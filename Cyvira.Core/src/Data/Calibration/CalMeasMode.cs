/*
 * Lists calibration measurement modes: average, left or right, with Avg as zero.
 */
namespace Cyvira.Core.Data.Calibration
{
    public enum CalMeasMode
    {
        Avg = 0,
        Left = 1,
        Right = 2,
    }
}
