/*
 * Manages COMPOSER gas blends on a connected device: reading the blend table, reading each blend's
 * constituent gases, and adding or removing blends. ReadTable probes blend slots 236 to 255 and,
 * for each slot that answers, fetches that blend's constituents through ReadConstituents.
 * ReadConstituents resolves gas names from the device's cached gas table. AddBlend and RemoveBlend
 * send one command each; on success they re-run both this class's table and the device's gas table
 * so later cached reads include the change. Firmware below 5.0.0 is rejected by the table and edit
 * operations.
 */
namespace Cyvira.Core.Commands
{
	using System.Collections.Immutable;
	using System.Linq;

	public class Composer
	{
		private readonly Cyvira.Core.Devices.Device Device;

		public Composer(Cyvira.Core.Devices.Device device)
		{
			Device = device;
			// Constituent lists are keyed by blend ID. Firmware below 9.0.0, or a reply containing
			// '?', yields an empty list rather than an error.
			ReadConstituents = new Cyvira.Core.Timing.KeyedQuery<int, System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposedGas>>(async (int gasId) =>
			{
				System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.Gas> gases = await Device.Gas.ReadTable.ResultOrRun(3);
				Cyvira.Core.Data.DeviceVersion version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
				string id = gasId.ToString();
				if (!version.AtLeast(9, 0, 0))
				{
					return System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposedGas>.Empty;
				}
				string reply = await Device.Transact("GC " + id, default);
				if (reply.Contains('?'))
				{
					return System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposedGas>.Empty;
				}
				// Skips past the first occurrence of the ID plus one separator character, then
				// keeps only space-separated tokens shaped like "gas=percent".
				var pairs = reply.Substring(reply.IndexOf(id) + id.Length + 1).Trim().Split(' ').Where(z => z.Contains('='));
				var constituents = new System.Collections.Generic.List<Cyvira.Core.Data.ComposedGas>();
				foreach (string pair in pairs)
				{
					string[] parts = pair.Split('=');
					// For example, the token "7=25.5%" gives gas 7 and percent 25.5 once the '%'
					// is removed. If gas 7 is missing from the gas table, the name becomes "Gas
					// 7".
					int gas = int.Parse(parts[0]);
					Cyvira.Core.Data.Gas match = gases.FirstOrDefault(x => x.ID == gas);
					string name = match != null ? match.Name : string.Format("Gas {0}", gas);
					// Parsing uses the invariant culture, so a '.' decimal separator is read the
					// same way under every system locale.
					double percent = double.Parse(parts[1].Replace("%", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
					constituents.Add(new Cyvira.Core.Data.ComposedGas(gas, name, percent));
				}
				return constituents.ToImmutableList();
			}, null);
			ReadTable = new Cyvira.Core.Timing.Query<System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposerGas>>(async () =>
			{
				if (!(await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.AtLeast(5, 0, 0))
				{
					throw new System.NotSupportedException("Device firmware does not support COMPOSER mixtures");
				}
				var blends = new System.Collections.Generic.List<Cyvira.Core.Data.ComposerGas>();
				// Blend slots are probed from 236 up to 255, twenty in all. Slots whose reply
				// contains '?' are treated as empty and skipped.
				for (int i = 236; i < 256; i++)
				{
					string reply = await Device.Transact(string.Format("??G{0}", i), default);
					if (reply.Contains('?'))
					{
						continue;
					}
					string name = Sprache.ParserExtensions.Parse(Cyvira.Core.Util.ParseUtil.GasTableEntry(Device.DeviceID), reply).Name;
					blends.Add(new Cyvira.Core.Data.ComposerGas(i, name, await ReadConstituents.Run(i, 3)));
				}
				return blends.ToImmutableList();
			});
		}

		public Cyvira.Core.Timing.KeyedQuery<int, System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposedGas>> ReadConstituents { get; }
		public Cyvira.Core.Timing.Query<System.Collections.Immutable.ImmutableList<Cyvira.Core.Data.ComposerGas>> ReadTable { get; }

		public async System.Threading.Tasks.Task<bool> AddBlend(Cyvira.Core.Data.ComposerGas blend)
		{
			if (!(await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.AtLeast(5, 0, 0))
			{
				throw new System.NotSupportedException("Device firmware does not support COMPOSER mixtures");
			}
			if (blend.Constituents.Count < 2)
			{
				throw new System.NotSupportedException("COMPOSER blends must contain at least two gases");
			}
			string name = blend.Name;
			if (string.IsNullOrEmpty(name))
			{
				// With no name given, one is built from the constituent names joined by '+' and
				// cut to six characters. For example, "Helium" and "Argon" give "Helium+Argon",
				// which becomes "Helium".
				name = new string(string.Join('+', blend.Constituents.Select(z => z.Name)).Take(6).ToArray());
			}
			string command = "GM " + name + " 0 " + string.Join(' ', blend.Constituents.Select(z =>
				(System.Math.Truncate(z.Percent * 100d) / 100d).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + z.ID.ToString()));
			string reply = await Device.Transact(command, default);
			bool valid = !reply.Contains('?');
			if (valid)
			{
				await ReadTable.Run(3);
				await Device.Gas.ReadTable.Run(3);
			}
			return valid;
		}

		public async System.Threading.Tasks.Task<bool> RemoveBlend(int id)
		{
			if (!(await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.AtLeast(5, 0, 0))
			{
				throw new System.NotSupportedException("Device firmware does not support COMPOSER mixtures");
			}
			string reply = await Device.Transact(string.Format("GD {0}", id), default);
			// Removal counts as successful when the reply echoes the blend ID.
			bool valid = reply.Contains(id.ToString());
			if (valid)
			{
				await ReadTable.Run(3);
				await Device.Gas.ReadTable.Run(3);
			}
			return valid;
		}
	}
}
