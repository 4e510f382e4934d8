using System;
using System.Threading.Tasks;
using Cyvira.Core.Data;

namespace Cyvira.Core.Commands
{
    public partial class Calibration
    {
        /// <summary>
        /// Writes the calibration temperature in 12.4 fixed point (1/16 °C), as BASIS devices do.
        /// </summary>
        public async Task WriteTemperature(double calTempCelsius)
        {
            if (calTempCelsius < 0) throw new ArgumentOutOfRangeException(nameof(calTempCelsius), "Calibration temperature must be a positive number");

            await Device.Registers.Write(new Register(Register.CalibrationTemperature, (int)Math.Round(calTempCelsius * 16.0)));
        }
    }
}
