using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's minimum feed pressure.
    /// </summary>
    public class MixMinFeedPressureValue : MixModuleValue<double>
    {
        /// <summary>
        /// Feed source.
        /// </summary>
        public int FeedSource { get; }

        /// <summary>
        /// The feed source is part of the identity, so each feed gets a separate value.
        /// </summary>
        public override object Structure => (base.Structure, FeedSource);

        public MixMinFeedPressureValue(MixModuleReference mixModule, int feedSource) : base(mixModule)
        {
            FeedSource = feedSource;
        }

        protected override async Task<double> GetValueCore()
        {
            // This throws when the selected feed source has no minimum feed pressure.
            return (await MixModule.Require().MixComponent.MinFeedPressure.ResultOrRun(FeedSource, Option<double>.None, 3)).Value.RequireValue("Mix Min Feed Pressure was missing.");
        }
    }
}
