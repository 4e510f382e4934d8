using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's pressure.
    /// </summary>
    public class MixPressureValue : MixStatusValue<double>
    {
        public MixPressureValue(MixModuleReference mixModule) : base(mixModule) { }

        public override double Select(MixStatus status)
        {
            // A missing pressure reading gives NaN rather than an error.
            return status.Pressure.Or(() => double.NaN);
        }
    }
}
