using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Util;
using Sprache;

namespace Cyvira.Core.Commands
{
    public partial class Gas
    {
        /// <summary>
        /// Lists the device gas table with "??G*", one "&lt;ID&gt; G&lt;n&gt; &lt;name&gt;" line per
        /// gas. Devices without a modern version get status codes stripped first, as for "??M*".
        /// </summary>
        private async Task<ImmutableList<Data.Gas>> ReadGasTable()
        {
            var lines = await Device.TransactTableAll("??G*");

            if (!(await Option.Try(async () => await ReadModernVersion())).HasValue(out _))
            {
                lines = lines.Select(StripStatusCodes).ToImmutableList();
            }

            var parser = ParseUtil.GasTableEntry(Device.DeviceID);
            var table = lines
                .Select(line => parser.TryParse(line))
                .Where(result => result.WasSuccessful)
                .Select(result => result.Value)
                .ToImmutableList();

            if (table.IsEmpty)
            {
                throw new Exception("Failed to read gas table.");
            }

            return table;
        }
    }
}
