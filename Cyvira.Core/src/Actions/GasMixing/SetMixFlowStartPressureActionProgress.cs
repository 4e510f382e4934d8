/*
 * Progress report for a mix flow start condition. The condition becomes text by matching on its
 * concrete type.
 */
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using System;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixFlowStartPressureActionProgress : MixModuleActionProgress
    {
        public MixFlowStartPressure MixFlowStartPressure { get; }

        public override string Message
            => "Setting Mix Flow Start Condition to: " + MixFlowStartPressureMessage(MixFlowStartPressure);

        public override object Structure => (base.Structure, MixFlowStartPressure);

        public SetMixFlowStartPressureActionProgress(MixModule mixModule, MixFlowStartPressure mixFlowStartPressure)
            : base(mixModule)
        {
            MixFlowStartPressure = mixFlowStartPressure;
        }

        /// <summary>
        /// Handles two kinds. MixFlowStartPressureNone reads as "None". MixFlowStartLowerPressure
        /// describes the threshold with its formatted value followed by the unit name. Any other
        /// subtype throws when Message is read, so a new subtype needs its own case here.
        /// </summary>
        private static string MixFlowStartPressureMessage(MixFlowStartPressure mixFlowStartPressure)
        {
            return mixFlowStartPressure switch
            {
                MixFlowStartPressureNone _ => "None",

                MixFlowStartLowerPressure x =>
                    "Start flow when pressure is less than " +
                        x.LowerPressure.Value.RequireValue("Mix Flow Start Lower Pressure was missing.").ToStringFull(0) +
                        x.LowerPressure.Info.Unit.Match(() => " ", u => " " + u.Name),

                _ => throw new System.Exception("Unexpected Mix Flow Start (" + mixFlowStartPressure.GetType().Name + ")"),
            };
        }
    }
}
