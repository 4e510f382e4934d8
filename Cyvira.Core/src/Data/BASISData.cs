/*
 * Immutable value holders: BASISDataFrame carries one set of four float readings given to its
 * constructor, and BASISManufactureInfo carries a serial, a version and an optional model, and
 * exposes them as a tuple through Structure.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public class BASISDataFrame
    {
        public float TemperatureCelsius { get; }
        public float MassFlowRate { get; }
        public float ValveDrive { get; }
        public float Setpoint { get; }

        public BASISDataFrame(float tempC, float massFlow, float valveDrive, float setpoint)
        {
            TemperatureCelsius = tempC;
            MassFlowRate = massFlow;
            ValveDrive = valveDrive;
            Setpoint = setpoint;
        }
    }

    public class BASISManufactureInfo : Structural
    {
        public string Serial { get; }
        public string Version { get; }
        public Option<string> Model { get; } = Option<string>.None;

        /// <summary>
        /// Structure packs all three values into one tuple, and Model is included even when it is
        /// None.
        /// </summary>
        public override object Structure => (Serial, Version, Model);

        public BASISManufactureInfo(string serial, string version, Option<string> model)
        {
            Serial = serial;
            Version = version;
            Model = model;
        }
    }
}
