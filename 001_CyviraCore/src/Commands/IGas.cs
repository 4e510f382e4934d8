using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{

    /// <summary>
    /// Command group for the gas table and the gas currently selected.
    /// </summary>
    public interface IGas : ICommandGroup
    {
        Query<ImmutableList<Gas>> ReadTable { get; }
        Query<Gas> ReadCurrent { get; }
        Task WriteCurrent(Gas value);
        /// <summary>
        /// Returns the gas the device reports after the write.
        /// </summary>
        Task<Gas> WriteReadCurrent(Gas value);
    }

}
