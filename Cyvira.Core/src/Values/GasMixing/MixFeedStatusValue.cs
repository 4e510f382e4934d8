using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's feed status.
    /// </summary>
    /// <typeparam name="T">Type of programming value.</typeparam>
    public abstract class MixFeedStatusValue<T> : MixStatusValue<T>
    {
        /// <summary>
        /// Feed source.
        /// </summary>
        public int FeedSource { get; }

        /// <summary>
        /// The feed source is part of the identity, so each feed gets a separate value.
        /// </summary>
        public override object Structure => (base.Structure, FeedSource);

        protected MixFeedStatusValue(MixModuleReference mixModule, int feedSource) : base(mixModule)
        {
            FeedSource = feedSource;
        }

        protected Option<MixFeedStatus> FeedStatus(MixStatus status)
        {
            // The first status with a matching feed source is used. When none matches, the result
            // is None.
            return status.FeedStatuses.TryFind(x => x.FeedSource == FeedSource);
        }
    }
}
