using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's feed source's standard volume.
    /// </summary>
    public class MixFeedStandardVolumeValue : MixFeedStatusValue<double>
    {
        public MixFeedStandardVolumeValue(MixModuleReference mixModule, int feedSource) : base(mixModule, feedSource) { }

        public override double Select(MixStatus status)
        {
            // A missing feed or a missing standard volume gives NaN.
            return FeedStatus(status).Bind(x => x.StandardVolume).Or(() => double.NaN);
        }
    }
}
