using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands
{

    /// <summary>
    /// Command group for standard and normal temperature and pressure references.
    /// </summary>
    public interface ISTP : ICommandGroup
    {
        Query<STP> ReadSTP { get; }
        Query<STP> ReadNTP { get; }
        /// <summary>
        /// Check availability before reading or writing, since a device may lack either reference.
        /// </summary>
        Query<bool> STPAvailable { get; }
        Query<bool> NTPAvailable { get; }
        Task<STP> WriteReadSTP(STP value);
        Task<STP> WriteReadNTP(STP value);
    }

}
