/*
 * Progress report for a control type change. The message shows the Statistic by its Name rather
 * than by the object itself.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using System;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixControlTypeActionProgress : MixModuleActionProgress
    {
        public Statistic ControlType { get; }

        public override string Message => $"Setting Control Type to {ControlType.Name}";

        public override object Structure => (base.Structure, ControlType);

        public SetMixControlTypeActionProgress(MixModule mixModule, Statistic controlType)
            : base(mixModule)
        {
            ControlType = controlType;
        }
    }
}
