using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Linq;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's gas fraction.
    /// </summary>
    public class MixGasFractionValue : MixStatusValue<double>
    {
        /// <summary>
        /// Gas.
        /// </summary>
        public Gas Gas { get; }

        public override object Structure => (base.Structure, Gas);

        public MixGasFractionValue(MixModuleReference mixModule, Gas gas) : base(mixModule)
        {
            Gas = gas;
        }

        public override double Select(MixStatus status)
        {
            // An unknown gas or an empty fraction gives NaN. Otherwise the value in ppb becomes a
            // percent.
            return status.GasFractions.ValueByKey(Gas).Join().Match(() => double.NaN, x => x.PPBToPercent());
        }
    }
}
