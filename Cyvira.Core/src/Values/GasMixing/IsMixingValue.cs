using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's mixing state.
    /// </summary>
    public class IsMixingValue : MixStatusValue<bool>
    {
        public IsMixingValue(MixModuleReference mixModule) : base(mixModule) { }

        public override bool Select(MixStatus status)
        {
            // This is true while the module reports that it is mixing.
            return status.IsMixing;
        }
    }
}
