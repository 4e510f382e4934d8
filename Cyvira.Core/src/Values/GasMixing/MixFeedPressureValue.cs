using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's feed source's pressure.
    /// </summary>
    public class MixFeedPressureValue : MixFeedStatusValue<double>
    {
        public MixFeedPressureValue(MixModuleReference mixModule, int feedSource) : base(mixModule, feedSource) { }

        public override double Select(MixStatus status)
        {
            // A missing feed or a missing pressure gives NaN.
            return FeedStatus(status).Bind(x => x.Pressure).Or(() => double.NaN);
        }
    }
}
