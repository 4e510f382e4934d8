/*
 * Immutable pair of a register location and its integer value, with named location constants.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public class Register : Structural
    {
        /// <summary>
        /// These are location numbers, not values; pass them as the location, e.g. new
        /// Register(Register.ValveHold, v).
        /// </summary>
        public const int DataFrameConfiguration = 16;
        public const int FormatConfiguration = 87;
        public const int FlowAveraging = 89;
        public const int UserDataTwo = 90;
        public const int AdditionalDisplayConfiguration = 96;
        public const int AdditionalCommunications = 97;
        public const int AdditionalFormatConfiguration = 98;
        public const int EnabledFeatures = 99;
        public const int ValveHold = 100;
        public const int ValveDriveSetpoint = 101;
        public const int CalibrationTemperature = 141;

        public int Location { get; }

        public int Value { get; }
        
        public override object Structure => (Location, Value);

        public Register(int location, int value)
        {
            Location = location;
            Value = value;
        }
    }
}
