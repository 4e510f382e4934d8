using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's alarm's standard volume.
    /// </summary>
    public class MixAlarmStandardVolumeValue : MixModuleValue<double>
    {
        public MixAlarmStandardVolumeValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // This throws with the given message when the module reports no standard volume,
            // instead of returning NaN.
            return (await MixModule.Require().MixAlarm.StandardVolume.ResultOrRun(Option<double>.None, 3)).Value.RequireValue("Mix Alarm Standard Volume was missing.");
        }
    }
}
