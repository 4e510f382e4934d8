using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mix component's device's minimum flow.
    /// </summary>
    public class MixDeviceMinFlowValue : MixModuleValue<double>
    {
        /// <summary>
        /// Device ID.
        /// </summary>
        public string DeviceID { get; }

        /// <summary>
        /// The device ID is part of the identity, so each component device gets its own value.
        /// </summary>
        public override object Structure => (base.Structure, DeviceID);

        public MixDeviceMinFlowValue(MixModuleReference mixModule, string deviceID) : base(mixModule)
        {
            DeviceID = deviceID;
        }

        protected override async Task<double> GetValueCore()
        {
            // The minimum flow is returned as a percent of full scale for the device with this ID.
            return await MixModule.Require().MixComponent.DeviceMinFlowPercentFS.ResultOrRun(DeviceID, Option<double>.None, 3);
        }
    }
}
