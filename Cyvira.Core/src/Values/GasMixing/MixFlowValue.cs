using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's flow.
    /// </summary>
    public class MixFlowValue : MixStatusValue<double>
    {
        public MixFlowValue(MixModuleReference mixModule) : base(mixModule) { }

        public override double Select(MixStatus status)
        {
            // A missing flow reading gives NaN rather than an error.
            return status.Flow.Or(() => double.NaN);
        }
    }
}
