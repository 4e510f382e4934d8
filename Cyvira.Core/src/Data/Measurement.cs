/*
 * Holds a measurement's info, type, optional raw value and the original text.
 */
namespace Cyvira.Core.Data
{
	using System;
	using System.Collections.Immutable;
	using Cyvira.Core.Util;
	using static System.ValueTuple;
	using static FeatureProperties;

	public class Measurement : Structural
	{
		public MeasurementInfo Info { get; }
		public Type Type { get; }
		public OptionRaw Value { get; }
		public string Original { get; }


		/// <summary>
		/// Original is left out, so values parsed from different text but otherwise equal share a
		/// structure.
		/// </summary>
		public override object Structure => Create(Info, Type, Value);

		public Measurement(MeasurementInfo info, Type type, OptionRaw value, string original)
		{
			Info = info;
			Type = type;
			Value = value;
			Original = original;
		}
	}
}
