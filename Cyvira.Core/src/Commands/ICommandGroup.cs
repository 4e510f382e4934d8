/*
 * A command group exposes one awaitable Refresh operation.
 */
using System.Threading.Tasks;

namespace Cyvira.Core.Commands
{
    public interface ICommandGroup
    {
        public Task Refresh();
    }

}
