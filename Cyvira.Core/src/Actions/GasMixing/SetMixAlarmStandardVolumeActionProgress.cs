/*
 * Progress report for setting the alarm standard volume, holding the value and an optional unit.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixAlarmStandardVolumeActionProgress : MixModuleActionProgress
    {
        public double StandardVolume { get; }

        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// The unit name is appended after a space only when present; otherwise the message ends at
        /// the formatted volume.
        /// </summary>
        public override string Message
            => $"Setting Alarm Standard Volume to {StandardVolume.ToStringFull(0)}" +
                Unit.Match(() => "", x => " " + x.Name);

        public override object Structure => (base.Structure, StandardVolume, Unit);

        public SetMixAlarmStandardVolumeActionProgress(MixModule mixModule, double standardVolume, Option<UnitOfMeasure> unit)
            : base(mixModule)
        {
            StandardVolume = standardVolume;
            Unit = unit;
        }
    }
}
