using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's standard volume.
    /// </summary>
    public class MixStandardVolumeValue : MixStatusValue<double>
    {
        public MixStandardVolumeValue(MixModuleReference mixModule) : base(mixModule) { }

        public override double Select(MixStatus status)
        {
            // A missing standard volume gives NaN rather than an error.
            return status.StandardVolume.Or(() => double.NaN);
        }
    }
}
