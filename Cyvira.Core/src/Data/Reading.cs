/*
 * Pairs a MeasurementInfo with an optional numeric value, and the int-ID constructors build the
 * MeasurementInfo by table lookup.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public class Reading : Structural
    {
        public MeasurementInfo Info { get; }
        public Option<double> Value { get; }

        public override object Structure => (Info, Value);

        public Reading(MeasurementInfo info, Option<double> value)
        {
            Info = info;
            Value = value;
        }

        public Reading(int statID, int unitID, double value) : this(
            new MeasurementInfo(statID, unitID), value)
        {
        }

        public Reading(int statID, double value) : this(
            new MeasurementInfo(statID), value)
        {
        }
        
        /// <summary>
        /// The value is checked before the unit, so Require("Flow") with a missing value reports
        /// "Flow was missing." even when the unit is absent too.
        /// </summary>
        public (double , UnitOfMeasure ) Require(string what) =>
            (Value.RequireValue(what + " was missing."), Info.Unit.RequireValue(what + " unit was missing."));
    }
}
