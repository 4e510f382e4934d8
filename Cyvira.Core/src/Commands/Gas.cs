/*
 * Reads and writes the device's active gas and exposes its gas table, with COMPOSER blend handling
 * built on the same device. ReadCurrent loads the cached gas table and manufacture info, reads
 * register 125 on 6V+ firmware or register 46 otherwise, and matches the register value to a table
 * entry.
 */
namespace Cyvira.Core.Commands
{
	public partial class Gas : Cyvira.Core.Commands.IGas, Cyvira.Core.Commands.ICommandGroup
	{
		private readonly Cyvira.Core.Devices.Device Device;

		public Cyvira.Core.Timing.Query<System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.Gas>> ReadTable { get; }
		public Cyvira.Core.Timing.Query<Cyvira.Core.Data.Gas> ReadCurrent { get; }
		public Cyvira.Core.Commands.Composer COMPOSER { get; }

		public Gas(Cyvira.Core.Devices.Device device)
		{
			Device = device;
			COMPOSER = new Cyvira.Core.Commands.Composer(Device);
			ReadTable = new Cyvira.Core.Timing.Query<System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.Gas>>(ReadGasTable);
			ReadCurrent = new Cyvira.Core.Timing.Query<Cyvira.Core.Data.Gas>(async () =>
			{
				System.Collections.Generic.IEnumerable<Cyvira.Core.Data.Gas> table = await ReadTable.ResultOrRun(3);
				Cyvira.Core.Timing.KeyedQuery<int, Cyvira.Core.Data.Register> readRegister = Device.Registers.Read;
				Cyvira.Core.Data.ManufactureInfo info = await Device.ManufactureInfo.Read.ResultOrRun(3);
				// Reads the same register that WriteCurrent writes.
				Cyvira.Core.Data.Register register = await readRegister.Run(info.Version.Is6VPlus ? 125 : 46, 3);
				return Cyvira.Core.Data.GasUtil.Find(table, register.Value);
			});
		}

		public async System.Threading.Tasks.Task Refresh()
		{
			// The table is refreshed first, because ReadCurrent looks up the register value in it.
			await ReadTable.Refresh(3);
			await ReadCurrent.Refresh(3);
		}

		public async System.Threading.Tasks.Task WriteCurrent(Cyvira.Core.Data.Gas value)
		{
			Cyvira.Core.Data.DeviceVersion version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
			// On firmware older than 6V, the gas ID is clamped to 0–255 before writing, so an ID
			// of 300 is written as 255.
			var register = new Cyvira.Core.Data.Register(version.Is6VPlus ? 125 : 46, version.Is6VPlus ? value.ID : Cyvira.Core.Util.NumUtil.Clamp(value.ID, 0, 255));
			var settings = new Cyvira.Core.Devices.TransactSettings(System.TimeSpan.FromMilliseconds(500d), default, default, default, default);
			await Device.Registers.Write(register, settings);
		}

		public async System.Threading.Tasks.Task<Cyvira.Core.Data.Gas> WriteReadCurrent(Cyvira.Core.Data.Gas value)
		{
			await WriteCurrent(value);
			// Runs a fresh read instead of using the cached result, so the caller gets the value
			// the device holds after the write.
			return await ReadCurrent.Run(3);
		}

		private async System.Threading.Tasks.Task<Cyvira.Core.Data.DeviceVersion> ReadModernVersion()
		{
			return await Device.ManufactureInfo.ReadModernVersion.ResultOrRun(3);
		}

		private static string StripStatusCodes(string line)
		{
			foreach (string code in Cyvira.Core.Data.FeatureProperties.DeviceStatusCodes)
			{
				line = line.Replace(code, "", System.StringComparison.InvariantCultureIgnoreCase);
			}
			// Each status code is removed regardless of case. Removing a code from between two
			// fields leaves a double space, which is then collapsed into one.
			return Cyvira.Core.Util.StringUtil.ReplaceRegex(line, " +", " ");
		}
	}
}
