namespace Cyvira.Core.Devices
{
    using Cyvira.Core.Util;
    
    using System;

    /// <summary>
    /// Represents an intermediate stage event during polling of a MixModule's more advanced metadata (name, etc.).
    /// </summary>
    public abstract class MixModulePollingStatus : Structural
    {
        /// <summary>
        /// Gets the device.
        /// </summary>
        public MixModule MixModule { get; }

        /// <inheritdoc/>
        public override object Structure => this.MixModule;

        /// <summary>
        /// Creates a new instance of the <see cref="MixModulePollingStatus"/> object.
        /// </summary>
        /// <param name="mixModule">The mix module.</param>
        public MixModulePollingStatus(MixModule mixModule)
        {
            // The module alone is the base Structure, so any two success outcomes for the same
            // module count as the same, while a success and an error never do unless Structural
            // compares more than Structure.
            this.MixModule = mixModule;
        }
    }

    /// <summary>
    /// A successful polling event.
    /// </summary>
    public class MixModulePollingSuccess : MixModulePollingStatus
    {
        /// <inheritdoc/>
        public MixModulePollingSuccess(MixModule mixModule)
            : base(mixModule)
        {
        }
    }

    /// <summary>
    /// A polling event that resulted in an error.
    /// </summary>
    public class MixModulePollingError : MixModulePollingStatus
    {
        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Error { get; }

        /// <inheritdoc/>
        public override object Structure => (base.Structure, this.Error);

        /// <inheritdoc/>
        public MixModulePollingError(MixModule mixModule, Exception error)
            : base(mixModule)
        {
            // Error joins MixModule in Structure as a tuple, so two error outcomes for the same
            // module match only when their exceptions also match by the tuple's own equality.
            this.Error = error;
        }
    }
}
