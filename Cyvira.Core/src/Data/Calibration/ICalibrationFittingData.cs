/*
 * Declares calibration fitting data: an index, a sensor count, three byte fields and a derived,
 * read-only double.
 */
namespace Cyvira.Core.Data.Calibration
{
    public interface ICalibrationFittingData
    {
        int Index { get; set; }
        int SensorCount { get; set; }
        byte Low { get; set; }
        byte Middle { get; set; }
        byte High { get; set; }
        double ToReading { get; }
    }
}
