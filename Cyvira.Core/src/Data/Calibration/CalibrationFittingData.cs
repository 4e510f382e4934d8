/*
 * Two implementations of ICalibrationFittingData store an index, a sensor count and three bytes.
 * Each turns the bytes into a reading by joining them as one 24-bit unsigned number, with Low as
 * the least significant byte, and then scaling it.
 */
namespace Cyvira.Core.Data.Calibration
{
    public class CalibrationFittingData : ICalibrationFittingData
    {
        public CalibrationFittingData(int index, int sensorCount, byte low, byte middle, byte high)
        {
            Index = index;
            SensorCount = sensorCount;
            Low = low;
            Middle = middle;
            High = high;
        }

        public int Index { get; set; }

        public int SensorCount { get; set; }

        public byte Low { get; set; }

        public byte Middle { get; set; }

        public byte High { get; set; }

        /// <summary>
        /// Example: Low 32, Middle 78, High 0 gives 32 + 19968 = 20000, which reads 20.0. All bytes
        /// at 255 give the largest value, 16777215 / 1000 = 16777.215.
        /// </summary>
        public double ToReading => (Low + (Middle * 256) + (High * 65536)) / 1000.0;
    }

    public class Basis2CalibrationFittingData : ICalibrationFittingData
    {
        private readonly double deviceRange;

        public Basis2CalibrationFittingData(int index, int sensorCount, byte low, byte middle, byte high, double deviceRange)
        {
            Index = index;
            SensorCount = sensorCount;
            Low = low;
            Middle = middle;
            High = high;
            this.deviceRange = deviceRange;
        }

        /// <summary>
        /// This uses the same 24-bit value, scaled so that a raw 640000 equals deviceRange. For
        /// example, High 9, Middle 196, Low 0 gives 589824 + 50176 = 640000, which reads 100.0 when
        /// deviceRange is 100.
        /// </summary>
        public double ToReading => (Low + (Middle * 256) + (High * 65536)) * deviceRange / 640000.0;

        public int Index { get; set; }

        public int SensorCount { get; set; }

        public byte Low { get; set; }

        public byte Middle { get; set; }

        public byte High { get; set; }
    }
}
