/*
 * Turns bit fields from a legacy encoding into UnitOfMeasure values. Each public method passes a
 * label, a table of (bits, unit ID) pairs and a category to GetUnit. GetUnit finds the bits value
 * in the table and looks the unit ID up in FeatureProperties.Units under that category. Bits
 * missing from a table raise an exception naming the field. No state is shared, and the methods
 * can be called in any order. Leading-zero literals such as 08 in the tables are ordinary decimals
 * in C#, not octal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Cyvira.Core.Util;
using static Cyvira.Core.Util.EnumerableUtil;
using static Cyvira.Core.Util.Option;

namespace Cyvira.Core.Data
{
	public static class LegacyUnits
	{
		/// <summary>
		/// The whole bits value is the lookup key, so callers must clear the bits of other fields
		/// first. With TemperatureMap, 0x30 resolves, but 0x31 has no entry and throws. A found ID
		/// is resolved only within the given category, so the same ID can name different units in
		/// different categories.
		/// </summary>
		private static UnitOfMeasure GetUnit(string what, int bits, IEnumerable<(int bits, int unit)> map, Category category) =>
			EnumerableUtil.ValueByKey(map, bits).Match(
				() => throw new Exception($"Unexpected {what} bits ({bits})."),
				id => FeatureProperties.Units.Find(category, id));

		/// <summary>
		/// A method rather than a field because the flag changes the unit for key 2, and it builds
		/// a new list on every call. Keys run from 0 to 15, so every 4-bit value resolves; keys 0,
		/// 1 and 11 share unit 10.
		/// </summary>
		private static ImmutableList<(int bits, int unit)> PressureMap(bool hPaInsteadOfTorr) =>
			new List<(int bits, int unit)>
			{
				(0, 10),
				(1, 10),
				(2, hPaInsteadOfTorr ? 3 : 13),
				(3, 7),
				(4, 6),
				(5, 2),
				(6, 4),
				(7, 5),
				(8, 15),
				(9, 14),
				(10, 21),
				(11, 10),
				(12, 12),
				(13, 19),
				(14, 9),
				(15, 17),
			}.ToImmutableList();

		/// <summary>
		/// Keys use only bits 4 and 5 (0, 16, 32, 48), so all four combinations resolve.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> TemperatureMap =
			new List<(int bits, int unit)>
			{
				(0, 2),
				(1 << 4, 4),
				(1 << 5, 3),
				(1 << 4 | 1 << 5, 5),
			}.ToImmutableList();

		/// <summary>
		/// Keys combine bits 6, 8, 9 and 10 in every pattern, but with bit 11 only some appear. For
		/// example, 1 &lt;&lt; 11 | 1 &lt;&lt; 9 | 1 &lt;&lt; 6 is absent and throws.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> VolumetricFlowMap =
			new List<(int bits, int unit)>
			{
				(0, 12),
				(1 << 6, 13),
				(1 << 8, 02),
				(1 << 8 | 1 << 6, 06),
				(1 << 9, 07),
				(1 << 9 | 1 << 6, 16),
				(1 << 9 | 1 << 8, 17),
				(1 << 9 | 1 << 8 | 1 << 6, 63),
				(1 << 10, 19),
				(1 << 10 | 1 << 6, 69),
				(1 << 10 | 1 << 8, 15),
				(1 << 10 | 1 << 8 | 1 << 6, 70),
				(1 << 10 | 1 << 9, 18),
				(1 << 10 | 1 << 9 | 1 << 6, 03),
				(1 << 10 | 1 << 9 | 1 << 8, 09),
				(1 << 10 | 1 << 9 | 1 << 8 | 1 << 6, 11),
				(1 << 11, 10),
				(1 << 11 | 1 << 6, 05),
				(1 << 11 | 1 << 8, 66),
				(1 << 11 | 1 << 8 | 1 << 6, 74),
				(1 << 11 | 1 << 9, 67),
				(1 << 11 | 1 << 9 | 1 << 8, 68),
				(1 << 11 | 1 << 10, 65),
				(1 << 11 | 1 << 10 | 1 << 8, 08),
				(1 << 11 | 1 << 10 | 1 << 9, 71),
				(1 << 11 | 1 << 10 | 1 << 9 | 1 << 8, 4),
			}.ToImmutableList();
		/// <summary>
		/// Keys combine bits 7, 12, 13, 14 and 15. Not all 32 patterns are listed; 1 &lt;&lt; 15 |
		/// 1 &lt;&lt; 14 | 1 &lt;&lt; 13 | 1 &lt;&lt; 7 has no entry and throws.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> MassFlowMap =
			new List<(int bits, int unit)>
			{
				(0, 12),
				(1 << 7, 8),
				(1 << 12, 2),
				(1 << 12 | 1 << 7, 04),
				(1 << 13, 07),
				(1 << 13 | 1 << 7, 66),
				(1 << 13 | 1 << 12, 17),
				(1 << 13 | 1 << 12 | 1 << 7, 15),
				(1 << 14, 19),
				(1 << 14 | 1 << 7, 13),
				(1 << 14 | 1 << 12, 45),
				(1 << 14 | 1 << 12 | 1 << 7, 38),
				(1 << 14 | 1 << 13, 18),
				(1 << 14 | 1 << 13 | 1 << 7, 36),
				(1 << 14 | 1 << 13 | 1 << 12, 67),
				(1 << 14 | 1 << 13 | 1 << 12 | 1 << 7, 16),
				(1 << 15, 68),
				(1 << 15 | 1 << 7, 34),
				(1 << 15 | 1 << 12, 69),
				(1 << 15 | 1 << 12 | 1 << 7, 11),
				(1 << 15 | 1 << 13, 70),
				(1 << 15 | 1 << 13 | 1 << 7, 35),
				(1 << 15 | 1 << 13 | 1 << 12, 73),
				(1 << 15 | 1 << 13 | 1 << 12 | 1 << 7, 6),
				(1 << 15 | 1 << 14, 74),
				(1 << 15 | 1 << 14 | 1 << 7, 3),
				(1 << 15 | 1 << 14 | 1 << 12, 65),
				(1 << 15 | 1 << 14 | 1 << 12 | 1 << 7, 64),
				(1 << 15 | 1 << 14 | 1 << 13, 37),
				(1 << 15 | 1 << 14 | 1 << 13 | 1 << 12, 42),
			}.ToImmutableList();

		/// <summary>
		/// The totalizer tables key on bits 4 to 7. This one runs up to 1 &lt;&lt; 7 | 1 &lt;&lt; 6
		/// (192), with values from 208 upward unmapped.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> TotalizerMassMap =
			new List<(int bits, int unit)>
			{
				(0, 6),
				(1 << 4, 2),
				(1 << 5, 4),
				(1 << 5 | 1 << 4, 8),
				(1 << 6, 9),
				(1 << 6 | 1 << 4, 37),
				(1 << 6 | 1 << 5, 65),
				(1 << 6 | 1 << 5 | 1 << 4, 66),
				(1 << 7, 68),
				(1 << 7 | 1 << 4, 64),
				(1 << 7 | 1 << 5, 7),
				(1 << 7 | 1 << 5 | 1 << 4, 3),
				(1 << 7 | 1 << 6, 10),
			}.ToImmutableList();

		/// <summary>
		/// Ten entries; the highest key is 1 &lt;&lt; 7 | 1 &lt;&lt; 4 (144).
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> TotalizerVolumeMap =
			new List<(int bits, int unit)>
			{
				(0, 6),
				(1 << 4, 2),
				(1 << 5, 4),
				(1 << 5 | 1 << 4, 8),
				(1 << 6, 9),
				(1 << 6 | 1 << 4, 7),
				(1 << 6 | 1 << 5, 5),
				(1 << 6 | 1 << 5 | 1 << 4, 3),
				(1 << 7, 61),
				(1 << 7 | 1 << 4, 68),
			}.ToImmutableList();

		/// <summary>
		/// The keys match TotalizerMassMap, but IDs resolve in the mass-flow category.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> TotalizerAverageMassFlowMap =
			new List<(int bits, int unit)>
			{
				(0, 12),
				(1 << 4, 2),
				(1 << 5, 7),
				(1 << 5 | 1 << 4, 17),
				(1 << 6, 18),
				(1 << 6 | 1 << 4, 44),
				(1 << 6 | 1 << 5, 67),
				(1 << 6 | 1 << 5 | 1 << 4, 69),
				(1 << 7, 73),
				(1 << 7 | 1 << 4, 65),
				(1 << 7 | 1 << 5, 14),
				(1 << 7 | 1 << 5 | 1 << 4, 4),
				(1 << 7 | 1 << 6, 20),
			}.ToImmutableList();

		/// <summary>
		/// There is no entry for 1 &lt;&lt; 7 alone, so 128 throws while 144 resolves.
		/// </summary>
		private static readonly ImmutableList<(int bits, int unit)> TotalizerAverageVolumetricFlowMap =
			new List<(int bits, int unit)>
			{
				(0, 12),
				(1 << 4, 2),
				(1 << 5, 7),
				(1 << 5 | 1 << 4, 17),
				(1 << 6, 18),
				(1 << 6 | 1 << 4, 14),
				(1 << 6 | 1 << 5, 9),
				(1 << 6 | 1 << 5 | 1 << 4, 4),
				(1 << 7 | 1 << 4, 73)
			}.ToImmutableList();

		/// <summary>
		/// The flag matters only when bits equal 2; every other key maps the same either way.
		/// </summary>
		public static UnitOfMeasure Pressure(bool hPaInsteadOfTorr, int bits) =>
			GetUnit("pressure", bits, PressureMap(hPaInsteadOfTorr), Category.Pressure);

		public static UnitOfMeasure Temperature(int bits) =>
			GetUnit("temperature", bits, TemperatureMap, Category.Temperature);

		public static UnitOfMeasure VolumetricFlow(int bits) =>
			GetUnit("volumetric flow", bits, VolumetricFlowMap, Category.VolumetricFlow);

		public static UnitOfMeasure MassFlow(int bits) =>
			GetUnit("mass flow", bits, MassFlowMap, Category.MassFlow);

		public static UnitOfMeasure TotalizerMass(int bits) =>
			GetUnit("totalizer mass", bits, TotalizerMassMap, Category.Mass);

		public static UnitOfMeasure TotalizerVolume(int bits) =>
			GetUnit("totalizer volume", bits, TotalizerVolumeMap, Category.Volume);

		/// <summary>
		/// Shares Category.MassFlow with MassFlow but reads its own table, so equal bits can give
		/// different units.
		/// </summary>
		public static UnitOfMeasure TotalizerAverageMassFlow(int bits) =>
			GetUnit("totalizer average mass flow", bits, TotalizerAverageMassFlowMap, Category.MassFlow);

		public static UnitOfMeasure TotalizerAverageVolumetricFlow(int bits) =>
			GetUnit("totalizer average volumetric flow", bits, TotalizerAverageVolumetricFlowMap, Category.VolumetricFlow);
	}
}
