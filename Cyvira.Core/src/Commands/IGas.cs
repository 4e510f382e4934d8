/*
 * Declares the gas command group: the gas table, the current gas, and writing the current gas
 * either alone or with a returned gas.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{

    public interface IGas : ICommandGroup
    {
        Query<ImmutableList<Data.Gas>> ReadTable { get; }
        Query<Data.Gas> ReadCurrent { get; }
        Task WriteCurrent(Data.Gas value);
        Task<Data.Gas> WriteReadCurrent(Data.Gas value);
    }

}
