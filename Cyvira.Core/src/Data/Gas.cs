/*
 * Models gases by ID and name, with composite gases listing percentage constituents, and resolves
 * an ID against a gas table, falling back to a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Cyvira.Core.Util;
using static Cyvira.Core.Util.EnumerableUtil;
using static Cyvira.Core.Util.Option;

namespace Cyvira.Core.Data
{
	public class Gas : Structural
	{
		public static Gas Unknown(int id)
		{
			// Placeholder for IDs missing from a table; for example, ID 7 yields the name
			// "Gas(7)".
			return new Gas(id, $"Gas({id})");
		}

		public int ID { get; }
		public string Name { get; }

		/// <summary>
		/// Only ID forms the structure, so gases sharing an ID but differing in name compare alike
		/// here.
		/// </summary>
		public override object Structure => ID;

		public Gas(int id, string name)
		{
			ID = id;
			Name = name;
		}
	}

	public class ComposerGas : Gas
	{
		public ImmutableList<ComposedGas> Constituents { get; }

		/// <summary>
		/// One line per constituent, highest percent first; 80% N and 20% O give "80% N" then "20%
		/// O".
		/// </summary>
		public string ConstituentsString => string.Join(Environment.NewLine, Constituents.OrderByDescending(z => z.Percent).Select(z => z.Percent.ToString() + "% " + z.Name));

		public ComposerGas(int id, string name, ImmutableList<ComposedGas> constituents) : base(id, name)
		{
			Constituents = constituents;
		}
	}

	public class ComposedGas : Gas
	{
		public double Percent { get; }

		public ComposedGas(int id, string name, double percent) : base(id, name)
		{
			Percent = percent;
		}
	}
	
	public static class GasUtil
	{
		/// <summary>
		/// Returns the first table entry whose ID matches, or Gas.Unknown(id) when none does.
		/// </summary>
		public static Gas Find(this IEnumerable<Gas> table, int id) =>
			EnumerableUtil.TryFind(table, x => x.ID == id).Or(() => Gas.Unknown(id));
	}
}
