using Cyvira.Core.References;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module.
    /// </summary>
    /// <typeparam name="T">Type of value.</typeparam>
    public abstract class MixModuleValue<T> : LeafUserValue<T>
    {
        /// <summary>
        /// Mix module.
        /// </summary>
        public MixModuleReference MixModule { get; }

        /// <summary>
        /// Values on different mix modules are distinct. Subclasses add their own parameters to
        /// this identity.
        /// </summary>
        public override object Structure => MixModule;

        public MixModuleValue(MixModuleReference mixModule)
        {
            MixModule = mixModule;
        }
    }
}
