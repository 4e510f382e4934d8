/*
 * Declares the STP command group: reading and writing STP and NTP values, both carried as
 * Data.STP, plus an availability flag for each.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands
{

    public interface ISTP : ICommandGroup
    {
        Query<Data.STP> ReadSTP { get; }
        Query<Data.STP> ReadNTP { get; }
        Query<bool> STPAvailable { get; }
        Query<bool> NTPAvailable { get; }
        Task<Data.STP> WriteReadSTP(Data.STP value);
        Task<Data.STP> WriteReadNTP(Data.STP value);
    }

}
