/*
 * Calibration commands a device exposes. It offers awaited writes for zeroing, tare, gain,
 * linearity and calibration temperature, and WriteRead variants that return a double or int. It
 * also offers Query properties for health, gain, linearity and multi-point support, plus an
 * observable for calibration data reads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{
    public interface ICalibration
    { 
        Task TryZeroSetpoint();
        Task Tare();
        Task<CalibrationReading.Data> ReadData(TimeSpan range, CancellationToken token = default);
        Task WriteGain(CalibrationReading reading);
        Task<double> WriteReadGain(CalibrationReading reading);
        Task WriteLinearity(CalibrationReading reading);
        Task<int> WriteReadLinearity(CalibrationReading reading);
        Task WriteTemperature(double calTempCelsius);
        Query<SensorHealth> SensorHealth { get; }
        Query<double> ReadGain { get; }
        Query<int> ReadLinearity { get; }
        Query<bool> HasMultiPoint { get; }
        IObservable<CalibrationReading.Data> OnCalibrationDataRead { get; }
    }

}
