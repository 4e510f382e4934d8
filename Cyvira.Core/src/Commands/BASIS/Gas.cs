using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    /// <summary>
    /// Reads the gas table and reads or selects the active gas. Firmware 2.7.0 and later reads
    /// these from registers; older firmware uses the fixed lists below and the data frame.
    /// </summary>
    public class Gas : IGas, ICommandGroup
    {
        public static readonly IEnumerable<Cyvira.Core.Data.Gas> SelectableGasList = new Cyvira.Core.Data.Gas[]{
            new Cyvira.Core.Data.Gas(0, "Air"),
            new Cyvira.Core.Data.Gas(1, "Ar"),
            new Cyvira.Core.Data.Gas(2, "CO2"),
            new Cyvira.Core.Data.Gas(3, "N2"),
            new Cyvira.Core.Data.Gas(4, "O2"),
            new Cyvira.Core.Data.Gas(5, "N2O")
        };

        public static readonly IEnumerable<Cyvira.Core.Data.Gas> LockedGasList = new Cyvira.Core.Data.Gas[]
        {
            new Cyvira.Core.Data.Gas(6, "H2"),
            new Cyvira.Core.Data.Gas(7, "He")
        };

        /// <summary>
        /// Locked gases come first. Gas IDs 0 to 7 are unique across both lists, so order does not
        /// affect lookup by ID.
        /// </summary>
        public static readonly IEnumerable<Cyvira.Core.Data.Gas> AllGasList = LockedGasList.Concat(SelectableGasList);

        public Query<Cyvira.Core.Data.Gas> ReadCurrent { get; }

        public Query<ImmutableList<Cyvira.Core.Data.Gas>> ReadTable { get; }

        private readonly BASISDevice Device;

        public Gas(BASISDevice device)
        {
            Device = device;

            ReadTable = new Query<ImmutableList<Cyvira.Core.Data.Gas>>(async () =>
            {
                if ((await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 7, 0))
                {
                    var gases = new System.Collections.Generic.List<Cyvira.Core.Data.Gas>();

                    // Reads 60 registers, 12 entries of 5 registers each. For example, entry 3
                    // starts at index 15, with its name at indices 17 to 19.
                    var table = await Device.Read(33864, 60);

                    // Gas table is broken into 12 segments of 5 registers each:
                    // the first register holds the gas ID
                    // and registers 2 to 4 hold the gas name
                    for (int i = 0; i < 60; i += 5)
                    {
                        // Gas ID
                        ushort id = table[i];

                        string name = "";

                        // Name is split evenly into multiple registers
                        for (int j = 2; j < 5; j++)
                        {
                            // Each register holds two name characters. Up to 6 characters across
                            // three registers make one name.
                            byte[] range = new byte[2];
                            Buffer.BlockCopy(
                                new ushort[] { table[i + j] },
                                0,
                                range,
                                0,
                                2
                            );

                            // The register value is reordered so its high byte comes first, which
                            // gives the character order the device stores.
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(range);

                            // NUL padding is removed from each part before the parts are joined,
                            // so short names leave no gaps.
                            name += System.Text.Encoding.ASCII.GetString(range).Trim('\0');
                        }

                        // If it has a name, it's a valid gas
                        if (!string.IsNullOrWhiteSpace(name))
                            gases.Add(new Cyvira.Core.Data.Gas(id, name.Trim()));
                    }

                    // Return any gases that were found
                    return gases.ToImmutableList();
                }

                // Alternately read whether the current gas is custom
                var current = await ReadCurrent.Run();
                int currentId = current.ID;

                return SelectableGasList.Any(x => x.ID == currentId)
                    // Only return the full list if the current list has valid selectable names
                    ? SelectableGasList.ToImmutableList()
                    // Otherwise, just return with the custom gas name
                    : new Cyvira.Core.Data.Gas[]{
                        AllGasList.First(x => x.ID == currentId)
                    }.ToImmutableList();
            });

            // On 2.7.0 and later the ID is read from register 2048 and resolved against the
            // device's own table. An ID not in the table comes back as an unknown gas instead of
            // an error.
            ReadCurrent = new Query<Cyvira.Core.Data.Gas>(async () =>
            {
                if ((await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 7, 0))
                {
                    // Read the gas ID
                    int gasId = await Device.ReadInteger(2048);

                    // Retrieve the measurable gases
                    var gases = await ReadTable.ResultOrRun();

                    // If it's a valid measurable gas, return it back
                    // otherwise return an unknown type ID
                    return gases.Any(z => z.ID == gasId)
                        ? gases.First(z => z.ID == gasId)
                        : Cyvira.Core.Data.Gas.Unknown(gasId);
                }

                // Otherwise get the gas name from the software data frame
                var df = await Device.DataFrame.Read.Run();
                var gasMeasurement = df.Data.FirstOrDefault(
                    x => x.Info.Statistic.ID == 703
                );

                if (!gasMeasurement.Value.HasValueRaw(out var gasString))
                    throw new Exception("Could not read current device gas");

                var gas = gasString.ToString();
                var measurableGases = AllGasList.ToList();

                // If the gas name is not a known gas, fail
                // otherwise find the known gas by name and return it
                if (measurableGases.All(f => !string.Equals(f.Name, gas, StringComparison.InvariantCultureIgnoreCase)))
                    throw new Exception($"Unknown gas '{gas}'");

                return measurableGases.First(x => string.Equals(x.Name, gas, StringComparison.InvariantCultureIgnoreCase));
            });
        }

        public async Task Refresh()
        {
            await ReadCurrent.Refresh();
        }

        public async Task WriteCurrent(Cyvira.Core.Data.Gas value)
        {
            await Device.Write(2048, value.ID);
        }

        /// <summary>
        /// Reads back after writing, so the caller gets the gas the device actually selected,
        /// resolved as ReadCurrent does it.
        /// </summary>
        public async Task<Cyvira.Core.Data.Gas> WriteReadCurrent(Cyvira.Core.Data.Gas value)
        {
            await Device.Write(2048, value.ID);
            return await ReadCurrent.Run();
        }
    }
}
