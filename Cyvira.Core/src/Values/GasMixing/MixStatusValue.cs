using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's status's state.
    /// </summary>
    /// <typeparam name="T">Type of programming value.</typeparam>
    public abstract class MixStatusValue<T> : MixModuleValue<T>
    {
        protected MixStatusValue(MixModuleReference mixModule) : base(mixModule) { }

        /// <summary>
        /// Selects a value from a <see cref="MixStatus"/>.
        /// </summary>
        public abstract T Select(MixStatus status);

        protected override async Task<T> GetValueCore()
        {
            // Every status-based value reads the whole status and then picks one field from it, so
            // subclasses only supply Select.
            var status = await MixModule.Require().Mix.Status.ResultOrRun(3);
            return Select(status);
        }
    }
}
