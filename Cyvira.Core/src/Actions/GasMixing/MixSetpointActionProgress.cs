/*
 * Progress report for applying a mix setpoint, carrying the value and an optional unit for
 * display.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Actions.GasMixing
{


    public class MixSetpointActionProgress : MixModuleActionProgress
    {
        public double Setpoint { get; }

        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// Formats the setpoint with ToStringFull(0). A space and the unit name are appended only
        /// when a unit is present; with no unit, nothing follows the number.
        /// </summary>
        public override string Message
            => "Applying Setpoint of " + Setpoint.ToStringFull(0) +
                Unit.Match(() => "", x => " " + x.Name);

        public override object Structure => (base.Structure, Setpoint, Unit);

        public MixSetpointActionProgress(MixModule mixModule, double setpoint, Option<UnitOfMeasure> unit)
            : base(mixModule)
        {
            Setpoint = setpoint;
            Unit = unit;
        }
    }
}
