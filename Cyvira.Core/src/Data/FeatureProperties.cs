using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
	public static class FeatureProperties
	{
		/// <summary>
		/// This is a fixed, immutable set of three-character status codes. Any check against it is
		/// an exact, case-sensitive string match.
		/// </summary>
		public static readonly ImmutableList<string> DeviceStatusCodes = new List<String>() {
			"8EP", "ADC", "AOT", "ATL", "COM", "EMO", "EXH", "HLD", "LCK", "LFP", "MOT", "MOV", "OPL",
			"OVR", "POV", "P2O", "SVC", "TMF", "TOV", "UFV", "VOV", "ZRO" }
			.ToImmutableList();

		public static class Statistics
		{
			/// <summary>
			/// Never fails on an unlisted code. An ID not found in Table comes back as
			/// Statistic.Unknown carrying that ID, so callers can still show or round-trip it.
			/// </summary>
			public static Statistic Find(int id)
				=> Table.TryFind(x => x.ID == id).Or(() => Statistic.Unknown(id));

			/// <summary>
			/// Numeric means the type that CategoryUtil infers for the category is int or double,
			/// whether plain or wrapped in Option. String and date-like categories fall outside
			/// this.
			/// </summary>
			public static bool IsNumeric(Statistic statistic)
				=> new [] { typeof(int), typeof(double), typeof(Util.Option<int>), typeof(Util.Option<double>) }
					.Contains(CategoryUtil.InferType(statistic.Category));

			/// <summary>
			/// Only DeviceError (701) and DeviceStatus (702) count as optional. Every other ID,
			/// including unknown ones, gives false.
			/// </summary>
			public static bool IsOptional(int id)
				=> id == ID.DeviceStatus || id == ID.DeviceError;

			/// <summary>
			/// This is a fixed list of IDs. A setpoint statistic added to Table is not treated as a
			/// setpoint until its ID is also added here.
			/// </summary>
			public static bool IsSetpoint(Statistic statistic)
				=> statistic.ID == ID.Setpoint
					|| statistic.ID == ID.AbsPressureSetpoint
					|| statistic.ID == ID.AbsPressureSetpoint2
					|| statistic.ID == ID.VolFlowSetpoint
					|| statistic.ID == ID.MassFlowSetpoint
					|| statistic.ID == ID.GaugePressureSetpoint
					|| statistic.ID == ID.GaugePressureSetpoint2
					|| statistic.ID == ID.DiffPressureSetpoint
					|| statistic.ID == ID.ExtVolFlowSetpoint
					|| statistic.ID == ID.DiffPressureSetpoint2
					|| statistic.ID == ID.ValveDriveSetpoint;

			/// <summary>
			/// True when both are the same statistic, or when one is a reading and the other is
			/// that reading's own setpoint, in either order. The generic Setpoint (32) is not
			/// paired with any reading, so it only ever matches itself.
			/// </summary>
			public static bool SameOrSetpoint(Statistic one, Statistic two)
			{
				if (one == two) { return true; }
				// Every listed pair shares a category in Table, so a category mismatch can return
				// false before the pair list is built.
				if (one.Category != two.Category) { return false; }
				// Each pair is normalized through SortedPair so that Contains matches (reading,
				// setpoint) and (setpoint, reading) alike.
				var combos = new [] {
					(ID.AbsPressure, ID.AbsPressureSetpoint),
					(ID.AbsPressure2, ID.AbsPressureSetpoint2),
					(ID.VolFlow, ID.VolFlowSetpoint),
					(ID.MassFlow, ID.MassFlowSetpoint),
					(ID.GaugePressure, ID.GaugePressureSetpoint),
					(ID.GaugePressure2, ID.GaugePressureSetpoint2),
					(ID.DiffPressure, ID.DiffPressureSetpoint),
					(ID.DiffPressure2, ID.DiffPressureSetpoint2),
					(ID.ValveDrive, ID.ValveDriveSetpoint),
					(ID.ExtVolFlow, ID.ExtVolFlowSetpoint) }
					.Select(x => SortedPair(x.Item1, x.Item2));
				return combos.Contains(SortedPair(one.ID, two.ID));
			}

			/// <summary>
			/// Puts the smaller ID first, so a pair compares the same whatever order its members
			/// come in. For example, SortedPair(34, 2) and SortedPair(2, 34) both give (2, 34).
			/// </summary>
			internal static (int, int) SortedPair(int one, int two)
				=> one > two ? (two, one) : (one, two);

			/// <summary>
			/// Each entry pairs a category, a wire ID, a full name and, where given, a short name.
			/// Lookups go by ID, so IDs must stay unique across the whole list. Order does not
			/// matter for lookup.
			/// </summary>
			public static readonly ImmutableList<Statistic> Table = new List<Statistic>() {
			// Normal
				new Statistic(Category.Pressure, ID.AbsPressure, "Absolute Pressure", "Abs Press"),
				new Statistic(Category.Temperature, ID.StreamTemp, "Temperature", "Temp"),
				new Statistic(Category.VolumetricFlow, ID.VolFlow, "Volumetric Flow", "Vol Flow"),
				new Statistic(Category.MassFlow, ID.MassFlow, "Mass Flow"),
				new Statistic(Category.Pressure, ID.GaugePressure, "Gauge Pressure", "Gauge Press"),
				new Statistic(Category.Pressure, ID.DiffPressure, "Differential Pressure", "Diff Press"),
				new Statistic(Category.Volume, ID.TotalVolume, "Total Volume", "Tot Vol"),
				new Statistic(Category.Mass, ID.TotalMass, "Total Mass", "Tot Mass"),
				new Statistic(Category.TimeInterval, ID.TotalizingTime, "Total Time", "Tot Time"),
				new Statistic(Category.Volume, ID.BatchVolumeRemain, "Batch Volume Remaining", "Vol Remain"),
				new Statistic(Category.Mass, ID.BatchMassRemain, "Batch Mass Remaining", "Mass Remain"),
				new Statistic(Category.ValveDrive, ID.ValveDrive, "Valve Drive", "Valve Drive"),
				new Statistic(Category.TimeInterval, ID.MeasTimeRemain, "Measurement Time Remaining",
					"Meas Time Remain"),
				new Statistic(Category.Pressure, ID.BaroPressure, "Barometric Pressure", "Baro Press"),
				new Statistic(Category.Temperature, ID.ExtTemp, "External Temperature", "Ext Temp"),
				new Statistic(Category.VolumetricFlow, ID.ExtVolFlow, "External Volumetric Flow",
					"Ext Vol Flow"),
				new Statistic(Category.Volume, ID.ExtTotalVolume, "External Total Volume",
					"Ext Tot Vol"),
				new Statistic(Category.Volume, ID.ExtBatchVolRemain, "External Batch Volume Remaining",
					"Ext Vol Remain"),
				new Statistic(Category.Temperature, ID.ExtTempVolFlowRef,
					"External Volumetric Flow Reference Temperature", "Ext Ref Temp"),
				new Statistic(Category.TemperatureSource, ID.ExtTempVolFlowRefSrc,
					"External Volumetric Flow Reference Temperature Source", "Ext Ref Temp Source"),
				new Statistic(Category.Fraction, ID.FlowFraction, "Flow Fraction", "Flow Frac"),
				new Statistic(Category.Fraction, ID.TotalFraction, "Total Fraction", "Tot Frac"),
				new Statistic(Category.Fraction, ID.SensorFraction, "Sensor Fraction", "Sens Frac"),
				new Statistic(Category.Fraction, ID.VaporSaturation, "Relative Humidity", "Rel Humidity"),
				new Statistic(Category.String, ID.Status, "Status"),

			// Setpoint
				new Statistic(Category.Double, ID.Setpoint, "Setpoint"),
				new Statistic(Category.Pressure, ID.AbsPressureSetpoint, "Absolute Pressure Setpoint",
					"Abs Press Setpoint"),
				new Statistic(Category.VolumetricFlow, ID.VolFlowSetpoint, "Volumetric Flow Setpoint",
					"Vol Flow Setpoint"),
				new Statistic(Category.MassFlow, ID.MassFlowSetpoint, "Mass Flow Setpoint"),
				new Statistic(Category.Pressure, ID.GaugePressureSetpoint, "Gauge Pressure Setpoint",
					"Gauge Press Setpoint"),
				new Statistic(Category.Pressure, ID.DiffPressureSetpoint, "Differential Pressure Setpoint",
					"Diff Press Setpoint"),
				new Statistic(Category.ValveDrive, ID.ValveDriveSetpoint, "Valve Drive Setpoint",
					"Valve Drive Setpoint"),
				new Statistic(Category.VolumetricFlow, ID.ExtVolFlowSetpoint,
					"External Volumetric Flow Setpoint", "Ext Vol Flow Setpoint"),

			// Averaging
				new Statistic(Category.Pressure, ID.AbsPressureAvg, "Average Absolute Pressure",
					"Avg Abs Press"),
				new Statistic(Category.VolumetricFlow, ID.VolFlowAvg, "Average Volumetric Flow",
					"Avg Vol Flow"),
				new Statistic(Category.MassFlow, ID.MassFlowAvg, "Average Mass Flow", "Avg Mass Flow"),
				new Statistic(Category.Pressure, ID.GaugePressureAvg, "Average Gauge Pressure",
					"Avg Gauge Press"),
				new Statistic(Category.Pressure, ID.BaroPressureAvg, "Average Barometric Pressure",
					"Avg Baro Press"),
				new Statistic(Category.VolumetricFlow, ID.ExtVolFlowAvg, "Average External Volumetric Flow",
					"Avg Ext Vol Flow"),
				new Statistic(Category.Temperature, ID.ExtTempVolFlowRefAvg,
					"Average External Volumetric Flow Reference Temperature", "Avg Ext Ref Temp"),
				new Statistic(Category.TemperatureSource, ID.ExtTempVolFlowRefSrcAvg,
					"Average External Volumetric Flow Reference Temperature Source",
					"Avg Ext Ref Temp Source"),
				new Statistic(Category.Fraction, ID.VaporSaturationAvg, "Average Relative Humidity",
					"Avg Rel Humidity"),

			// Peaking
				new Statistic(Category.Pressure, ID.AbsPressurePeak, "Peak Absolute Pressure",
					"Peak Abs Press"),
				new Statistic(Category.VolumetricFlow, ID.VolFlowPeak, "Peak Volumetric Flow",
					"Peak Vol Flow"),
				new Statistic(Category.MassFlow, ID.MassFlowPeak, "Peak Mass Flow"),
				new Statistic(Category.Pressure, ID.GaugePressurePeak, "Peak Gauge Pressure",
					"Peak Gauge Press"),
				new Statistic(Category.Pressure, ID.BaroPressurePeak, "Peak Barometric Pressure",
					"Peak Baro Press"),
				new Statistic(Category.VolumetricFlow, ID.ExtVolFlowPeak, "Peak External Volumetric Flow",
					"Peak Ext Vol Flow"),
				new Statistic(Category.Temperature, ID.ExtTempVolFlowRefPeak,
					"Peak External Volumetric Flow Reference Temperature", "Peak Ext Ref Temp"),
				new Statistic(Category.Fraction, ID.VaporSaturationPeak, "Peak Relative Humidity",
					"Peak Rel Humidity"),

			// Duty Cycle Min/Max
				new Statistic(Category.Pressure, ID.GaugePressureMin, "Minimum Gauge Pressure", "Min Ga Press"),
				new Statistic(Category.Pressure, ID.GaugePressureMax, "Maximum Gauge Pressure", "Max Ga Press"),

			// CODA
				new Statistic(Category.Pressure, ID.AbsPressure2, "Absolute Pressure 2",
					"Abs Press 2"),
				new Statistic(Category.Pressure, ID.AbsPressureSetpoint2, "Absolute Pressure Setpoint 2",
					"Abs Press Setpoint 2"),
				new Statistic(Category.Pressure, ID.GaugePressure2, "Gauge Pressure 2", "Gauge Press 2"),
				new Statistic(Category.Pressure, ID.GaugePressureSetpoint2, "Gauge Pressure Setpoint 2",
					"Gauge Press Setpoint 2"),
				new Statistic(Category.Pressure, ID.DiffPressure2, "Differential Pressure 2",
					"Diff Press 2"),
				new Statistic(Category.Pressure, ID.DiffPressureSetpoint2, "Differential Pressure Setpoint 2",
					"Diff Press Setpoint 2"),

			// Clock
				new Statistic(Category.UserTime, ID.UserTime, "User Time", "Time"),
				new Statistic(Category.UserDate, ID.UserDate, "User Date", "Date"),

			// Humidity
				new Statistic(Category.Fraction, ID.WaterFrac, "Percent Water Vapor", "Pct Water Vapor"),
				new Statistic(Category.Temperature, ID.DewPoint, "Dew Point", "Dew Pt"),

			// General Device
				new Statistic(Category.String, ID.DeviceID, "Unit ID"),
				new Statistic(Category.String, ID.DeviceError, "Device Error"),
				new Statistic(Category.String, ID.DeviceStatus, "Device Status"),
				new Statistic(Category.String, ID.GasOrFluid, "Gas/Fluid"),

			// Measurement
				new Statistic(Category.Int, ID.MeasurementID, "Measurement ID", "Meas ID"),
				new Statistic(Category.MeasurementStatus, ID.MeasurementStatus, "Measurement Status",
					"Meas Status"),

			// CODA
				new Statistic(Category.OPMTrueMassFlow, ID.CODAMassFlow, "Mass Flow", "Mass Flow"),
				new Statistic(Category.OPMVolumetricFlow, ID.CODAVolFlow, "Volumetric Flow", "Vol Flow"),
				new Statistic(Category.OPMTotalMassFlow, ID.CODATotalMass, "Total Mass Flow",
					"Tot Mass Flow"),
				new Statistic(Category.OPMTotalVolumetricFlow, ID.CODATotalVol, "Total Volumetric Flow",
					"Tot Vol Flow"),
				new Statistic(Category.OPMDensity, ID.CODADensity, "Density", "Density"),
				new Statistic(Category.OPMTrueMassFlow, ID.CODAMassFlowSetpoint, "Mass Flow Setpoint"),
				new Statistic(Category.OPMVolumetricFlow, ID.CODAVolFlowSetpoint, "Volumetric Flow Setpoint",
					"Vol Flow Setpoint"),
				new Statistic(Category.OPMStdVolumetricFlow, ID.CODAStdVolFlow, "Standard Volumetric Flow",
					"Std Vol Flow"),
				new Statistic(Category.OPMStdVolumetricFlow, ID.CODAStdVolFlowSetpoint,
					"Standard Volumetric Flow Setpoint", "Std Vol Flow Setpoint") }.ToImmutableList();

			/// <summary>
			/// These numbers are the codes that the instruments exchange, so changing a value
			/// changes which reading it decodes to. They are grouped in numeric blocks with gaps
			/// between them.
			/// </summary>
			public static class ID
			{
				// Normal
				public const int AbsPressure = 2;
				public const int StreamTemp = 3;
				public const int VolFlow = 4;
				public const int MassFlow = 5;
				public const int GaugePressure = 6;
				public const int DiffPressure = 7;
				public const int TotalVolume = 8;
				public const int TotalMass = 9;
				public const int TotalizingTime = 10;
				public const int BatchVolumeRemain = 11;
				public const int BatchMassRemain = 12;
				public const int ValveDrive = 13;
				public const int MeasTimeRemain = 14;
				public const int BaroPressure = 15;
				public const int ExtTemp = 16;
				public const int ExtVolFlow = 17;
				public const int ExtTotalVolume = 18;
				public const int ExtBatchVolRemain = 19;
				public const int ExtTempVolFlowRef = 20;
				public const int ExtTempVolFlowRefSrc = 21;
				public const int FlowFraction = 22;
				public const int TotalFraction = 23;
				public const int SensorFraction = 24;
				public const int VaporSaturation = 25;
				public const int Status = 26;

				// Setpoint
				public const int Setpoint = 32;
				public const int AbsPressureSetpoint = 34;
				public const int VolFlowSetpoint = 36;
				public const int MassFlowSetpoint = 37;
				public const int GaugePressureSetpoint = 38;
				public const int DiffPressureSetpoint = 39;
				public const int ValveDriveSetpoint = 45;
				public const int ExtVolFlowSetpoint = 49;

				// Averaging
				public const int AbsPressureAvg = 66;
				public const int VolFlowAvg = 68;
				public const int MassFlowAvg = 69;
				public const int GaugePressureAvg = 70;
				public const int BaroPressureAvg = 79;
				public const int ExtVolFlowAvg = 81;
				public const int ExtTempVolFlowRefAvg = 84;
				public const int ExtTempVolFlowRefSrcAvg = 85;
				public const int VaporSaturationAvg = 89;

				// Peaking
				public const int AbsPressurePeak = 98;
				public const int VolFlowPeak = 100;
				public const int MassFlowPeak = 101;
				public const int GaugePressurePeak = 102;
				public const int BaroPressurePeak = 111;
				public const int ExtVolFlowPeak = 113;
				public const int ExtTempVolFlowRefPeak = 116;
				public const int VaporSaturationPeak = 121;

				// Min/Max
				public const int GaugePressureMin = 182;
				public const int GaugePressureMax = 183;

				// CODA
				public const int AbsPressure2 = 344;
				public const int AbsPressureSetpoint2 = 345;
				public const int GaugePressure2 = 352;
				public const int GaugePressureSetpoint2 = 353;
				public const int DiffPressure2 = 360;
				public const int DiffPressureSetpoint2 = 361;

				// Clock
				public const int UserTime = 392;
				public const int UserDate = 400;

				// Humidity
				public const int WaterFrac = 488;
				public const int DewPoint = 496;

				// General Device
				public const int DeviceID = 700;
				public const int DeviceError = 701;
				public const int DeviceStatus = 702;
				public const int GasOrFluid = 703;

				// Measurement
				public const int MeasurementID = 801;
				public const int MeasurementStatus = 802;

				// CODA
				public const int CODAMassFlow = 990;
				public const int CODAVolFlow = 991;
				public const int CODATotalMass = 992;
				public const int CODATotalVol = 993;
				public const int CODADensity = 994;
				public const int CODAMassFlowSetpoint = 995;
				public const int CODAVolFlowSetpoint = 996;
				public const int CODAStdVolFlow = 997;
				public const int CODAStdVolFlowSetpoint = 998;
			}
		}

		public static class Units
		{
			/// <summary>
			/// Maps a category to the units it may be shown in. Categories with no entry here, such
			/// as String, Int, Double, TemperatureSource and MeasurementStatus, get an empty list,
			/// so Units.Find always answers Unknown for them.
			/// </summary>
			public static ImmutableList<UnitOfMeasure> Available(Category category) => category switch
			{
				Category.Pressure => FeatureProperties.Units.Pressure.Table,
				Category.Temperature => FeatureProperties.Units.Temperature.Table,
				Category.TrueMassFlow => FeatureProperties.Units.TrueMassFlow.Table,
				Category.VolumetricFlow => FeatureProperties.Units.VolumetricFlow.TableWithTrueMassFlow,
				Category.MassFlow => FeatureProperties.Units.MassFlow.TableWithTrueMassFlow,
				Category.TrueMass => FeatureProperties.Units.TrueMass.Table,
				Category.Volume => FeatureProperties.Units.Volume.TableWithTrueMass,
				Category.Mass => FeatureProperties.Units.Mass.TableWithTrueMass,
				Category.ValveDrive => FeatureProperties.Units.ValveDrive.Table,
				Category.Fraction => FeatureProperties.Units.Fraction.Table,
				Category.TimeInterval => FeatureProperties.Units.TimeInterval.Table,
				Category.UserTime => FeatureProperties.Units.UserTime.Table,
				Category.UserDate => FeatureProperties.Units.UserDate.Table,
				Category.OPMTrueMassFlow => FeatureProperties.Units.OPMTrueMassFlow.Table,
				Category.OPMVolumetricFlow => FeatureProperties.Units.OPMVolumetricFlow.Table,
				Category.OPMTotalMassFlow => FeatureProperties.Units.OPMTotalMassFlow.Table,
				Category.OPMTotalVolumetricFlow => FeatureProperties.Units.OPMTotalVolumetricFlow.Table,
				Category.OPMStdVolumetricFlow => FeatureProperties.Units.OPMStdVolumetricFlow.Table,
				Category.OPMDensity => FeatureProperties.Units.OPMDensity.Table,
				_ => ImmutableList<UnitOfMeasure>.Empty
			};

			/// <summary>
			/// An ID that is not in the category's list, or a category with no list at all, yields
			/// UnitOfMeasure.Unknown for that category and ID rather than an error.
			/// </summary>
			public static UnitOfMeasure Find(Category category, int id)
				=> Available(category).TryFind(x => x.ID == id)
					.Or(() => UnitOfMeasure.Unknown(category, id));

			/// <summary>
			/// Percent and Count IDs differ between categories (Pressure Count is 62, while
			/// ValveDrive Count is 2), so each test checks the statistic's category together with
			/// the unit ID. A unit ID alone would match unrelated units in other categories.
			/// </summary>
			public static bool IsPercent(Statistic statistic, UnitOfMeasure unit)
				=> (statistic.Category == Category.Pressure && unit.ID == Pressure.ID.Percent)
					|| (statistic.Category == Category.VolumetricFlow && unit.ID == VolumetricFlow.ID.Percent)
					|| (statistic.Category == Category.MassFlow && unit.ID == MassFlow.ID.Percent)
					|| (statistic.Category == Category.ValveDrive && unit.ID == ValveDrive.ID.Percent)
					|| (statistic.Category == Category.Fraction && unit.ID == Fraction.ID.Percent);

			/// <summary>
			/// Needs the same category and ID pairing as IsPercent, because ValveDrive.Count (2) is
			/// the same number as other categories' first ordinary unit, such as Pascal.
			/// </summary>
			public static bool IsCount(Statistic statistic, UnitOfMeasure unit)
				=> (statistic.Category == Category.Pressure && unit.ID == Pressure.ID.Count)
					|| (statistic.Category == Category.VolumetricFlow
						&& unit.ID == VolumetricFlow.ID.Count)
					|| (statistic.Category == Category.MassFlow && unit.ID == MassFlow.ID.Count)
					|| (statistic.Category == Category.ValveDrive && unit.ID == ValveDrive.ID.Count);

			public static class Pressure
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.Pressure, ID.Pascal, "Pa"),
					new UnitOfMeasure(Category.Pressure, ID.HectoPascal, "hPa"),
					new UnitOfMeasure(Category.Pressure, ID.KiloPascal, "kPa"),
					new UnitOfMeasure(Category.Pressure, ID.MegaPascal, "MPa"),
					new UnitOfMeasure(Category.Pressure, ID.MilliBar, "mbar"),
					new UnitOfMeasure(Category.Pressure, ID.Bar, "bar"),
					new UnitOfMeasure(Category.Pressure, ID.GramForcePerSqCm, "g/cm2"),
					new UnitOfMeasure(Category.Pressure, ID.KiloGramForcePerSqCm, "kg/cm"),
					new UnitOfMeasure(Category.Pressure, ID.PoundForcePerSqIn, "PSI"),
					new UnitOfMeasure(Category.Pressure, ID.PoundForcePerSqFt, "PSF"),
					new UnitOfMeasure(Category.Pressure, ID.MilliTorr, "mTorr"),
					new UnitOfMeasure(Category.Pressure, ID.Torr, "torr"),
					new UnitOfMeasure(Category.Pressure, ID.MmHgAtZeroC, "mmHg @ 0°C"),
					new UnitOfMeasure(Category.Pressure, ID.InHgAtZeroC, "inHg @ 0°C"),
					new UnitOfMeasure(Category.Pressure, ID.MmH2OAtFourC, "mmH2O @ 4°C"),
					new UnitOfMeasure(Category.Pressure, ID.MmH20AtSixtyF, "mmH2O @ 60F"),
					new UnitOfMeasure(Category.Pressure, ID.CmH2OAtFourC, "cmH2O @ 4°C"),
					new UnitOfMeasure(Category.Pressure, ID.CmH2OAtSixtyF, "cmH2O @ 60°F"),
					new UnitOfMeasure(Category.Pressure, ID.InH2OAtFourC, "inH2O @ 4°C"),
					new UnitOfMeasure(Category.Pressure, ID.InH2OAtSixtyF, "inH2O @ 60°F"),
					new UnitOfMeasure(Category.Pressure, ID.Atmosphere, "atm"),
					new UnitOfMeasure(Category.Pressure, ID.MeterAboveSeaLevel, "m asl"),
					new UnitOfMeasure(Category.Pressure, ID.FootAboveSeaLevel, "ft asl"),
					new UnitOfMeasure(Category.Pressure, ID.Volt, "V"),
					new UnitOfMeasure(Category.Pressure, ID.Count, "count"),
					new UnitOfMeasure(Category.Pressure, ID.Percent, "%")
				}.ToImmutableList();

				/// <summary>
				/// These codes are not contiguous. The jump from 24 to 61 leaves Volt, Count and
				/// Percent at 61 to 63, matching the Count and Percent codes of the flow
				/// categories.
				/// </summary>
				public static class ID
				{
					public const int Pascal = 2;
					public const int HectoPascal = 3;
					public const int KiloPascal = 4;
					public const int MegaPascal = 5;
					public const int MilliBar = 6;
					public const int Bar = 7;
					public const int GramForcePerSqCm = 8;
					public const int KiloGramForcePerSqCm = 9;
					public const int PoundForcePerSqIn = 10;
					public const int PoundForcePerSqFt = 11;
					public const int MilliTorr = 12;
					public const int Torr = 13;
					public const int MmHgAtZeroC = 14;
					public const int InHgAtZeroC = 15;
					public const int MmH2OAtFourC = 16;
					public const int MmH20AtSixtyF = 17;
					public const int CmH2OAtFourC = 18;
					public const int CmH2OAtSixtyF = 19;
					public const int InH2OAtFourC = 20;
					public const int InH2OAtSixtyF = 21;
					public const int Atmosphere = 22;
					public const int MeterAboveSeaLevel = 23;
					public const int FootAboveSeaLevel = 24;
					public const int Volt = 61;
					public const int Count = 62;
					public const int Percent = 63;
				}
			}

			public static class Temperature
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.Temperature, ID.Celsius, "°C"),
					new UnitOfMeasure(Category.Temperature, ID.Fahrenheit, "°F"),
					new UnitOfMeasure(Category.Temperature, ID.Kelvin, "K"),
					new UnitOfMeasure(Category.Temperature, ID.Rankine, "°Ra")
				}.ToImmutableList();

				public static class ID
				{
					public const int Celsius = 2;
					public const int Fahrenheit = 3;
					public const int Kelvin = 4;
					public const int Rankine = 5;
				}
			}

			/// <summary>
			/// This is a single unit, so any density code other than 2 resolves to Unknown through
			/// Units.Find.
			/// </summary>
			public static class OPMDensity
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMDensity, ID.KilogramsPerCubicMeter, "kg/m³", default,
						"Kilograms Per Cubic Meter")
				}.ToImmutableList();

				public static class ID
				{
					public const int KilogramsPerCubicMeter = 2;
				}
			}

			public static class OPMTotalVolumetricFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Liter, "L", default, "Liter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.AcreFoot, "af", default, "Acre Foot"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.AcreInch, "ac in", default,
						"Acre Inch"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.BarrelDry, "bbl", default,
						"Barrel Dry"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.BarrelLiquid, "bbl lq", default,
						"Barrel Liquid"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.BarrelOil, "bo", default,
						"Barrel Oil"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.BushelUK, "bu uk", default,
						"Bushel (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.BushelUS, "bu us", default,
						"Bushel (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Centiliter, "cL", default,
						"Centiliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Chaldron, "chd", default,
						"Chaldron"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Cord, "cd", default, "Cord"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubCm, "cm³", default,
						"Cubic Centimeter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubDm, "dm³", default,
						"Cubic Decimeter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubFt, "ft³", default,
						"Cubic Foot"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubIn, "in³", default,
						"Cubic Inch"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubKm, "km³", default,
						"Cubic Kilometer"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubMeter, "m³", default,
						"Cubic Meter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubMi, "mi³", default,
						"Cubic Mile"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubMm, "mm³", default,
						"Cubic Millimeter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CubYd, "yd³", default,
						"Cubic Yard"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.CupUS, "c", default, "Cup (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Deciliter, "dL", default,
						"Deciliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Dekaliter, "daL", default,
						"Dekaliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.DramUK, "dr", default,
						"Dram (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.DramUSLiquid, "dr lq", default,
						"Dram (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.GalUK, "gal uk", default,
						"Gallon (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.GalUSDry, "gal us", default,
						"Gallon Dry (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.GalUSLiquid, "gal lq", default,
						"Gallon Liquid (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.GillUK, "gi uk", default,
						"Gill (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.GillUS, "gi us", default,
						"Gill (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Hectoliter, "hL", default,
						"Hectoliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Hogshead, "hhd", default,
						"Hogshead"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.HogsheadUK, "hhd uk", default,
						"Hogshead (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Microliter, "μL", default,
						"Microliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.Milliliter, "mL", default,
						"Milliliter"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.MinimUK, "min uk", default,
						"Minim (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.MinimUS, "min us", default,
						"Minim (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.OunceUKLiquid, "oz uk", default,
						"Ounce (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.OunceUSLiquid, "oz us", default,
						"Ounce (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.PeckUK, "pk uk", default,
						"Peck (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.PeckUS, "pk us", default,
						"Peck (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.PintUK, "pt uk", default,
						"Pint (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.PintUSDry, "pt dry", default,
						"Pint Dry (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.PintUSLiquid, "pt lq", default,
						"Pint Liquid (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.QuartUK, "qt uk", default,
						"Quart (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.QuartUSDry, "qt dry", default,
						"Quart Dry (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.QuartUSLiquid, "qt lq", default,
						"Quart Liquid (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.ScrupleUK, "s uk", default,
						"Scruple (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.ScrupleUS, "s us", default,
						"Scruple (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.ShippingTonUK, "t uk", default,
						"Shipping Ton (UK)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.ShippingTonUS, "t us", default,
						"Shipping Ton (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.TbspMetric, "tbsp", default,
						"Tablespoon (Metric)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.TbspUS, "tbsp us", default,
						"Tablespoon (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.TspMetric, "tsp", default,
						"Teaspoon (Metric)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.TspUS, "tsp us", default,
						"Teaspoon (US)"),
					new UnitOfMeasure(Category.OPMTotalVolumetricFlow, ID.TonRegister, "t", default,
						"Ton Register")
				}.ToImmutableList();

				/// <summary>
				/// Codes here start at 0, unlike the non-OPM unit families, which start at 2.
				/// Lookup goes by ID, so the table order does not need to follow the code order.
				/// </summary>
				public static class ID
				{
					public const int Liter = 0;
					public const int AcreFoot = 1;
					public const int AcreInch = 2;
					public const int BarrelDry = 3;
					public const int BarrelLiquid = 4;
					public const int BarrelOil = 5;
					public const int BushelUK = 6;
					public const int BushelUS = 7;
					public const int Centiliter = 8;
					public const int Chaldron = 9;
					public const int Cord = 10;
					public const int CubCm = 11;
					public const int CubDm = 12;
					public const int CubFt = 13;
					public const int CubIn = 14;
					public const int CubKm = 15;
					public const int CubMeter = 16;
					public const int CubMi = 17;
					public const int CubMm = 18;
					public const int CubYd = 19;
					public const int CupUS = 20;
					public const int Deciliter = 21;
					public const int Dekaliter = 22;
					public const int DramUK = 23;
					public const int DramUSLiquid = 24;
					public const int GalUK = 25;
					public const int GalUSDry = 26;
					public const int GalUSLiquid = 27;
					public const int GillUK = 28;
					public const int GillUS = 29;
					public const int Hectoliter = 30;
					public const int Hogshead = 31;
					public const int HogsheadUK = 32;
					public const int Microliter = 33;
					public const int Milliliter = 34;
					public const int MinimUK = 35;
					public const int MinimUS = 36;
					public const int OunceUKLiquid = 37;
					public const int OunceUSLiquid = 38;
					public const int PeckUK = 39;
					public const int PeckUS = 40;
					public const int PintUK = 41;
					public const int PintUSDry = 42;
					public const int PintUSLiquid = 43;
					public const int QuartUK = 44;
					public const int QuartUSDry = 45;
					public const int QuartUSLiquid = 46;
					public const int ScrupleUK = 47;
					public const int ScrupleUS = 48;
					public const int ShippingTonUK = 49;
					public const int ShippingTonUS = 50;
					public const int TbspMetric = 51;
					public const int TbspUS = 52;
					public const int TspMetric = 53;
					public const int TspUS = 54;
					public const int TonRegister = 55;
				}
			}

			/// <summary>
			/// Every unit here is marked MassUnitType.True, in contrast to the Standard marking on
			/// OPMStdVolumetricFlow.
			/// </summary>
			public static class OPMTotalMassFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Gram, "g", MassUnitType.True, "Gram"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.CaratMetric, "ct(met)", MassUnitType.True,
						"Carat (Metric)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.CaratUSUK, "ct", MassUnitType.True,
						"Carat (US/UK)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Decagram, "dag", MassUnitType.True,
						"Decagram"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Dram, "dr", MassUnitType.True, "Dram"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.DramApoth, "dr ap", MassUnitType.True,
						"Dram (Apothecaries)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Grain, "gr", MassUnitType.True, "Grain"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.GrainApoth, "gr ap", MassUnitType.True,
						"Grain (Apothecaries)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.HundredweightLongUK, "cwt uk",
						MassUnitType.True, "Hundredweight Long (UK)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.HundredweightShortUS, "cwt us",
						MassUnitType.True, "Hundredweight Short (US)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Kilogram, "kg", MassUnitType.True,
						"Kilogram"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Milligram, "mg", MassUnitType.True,
						"Milligram"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Ounce, "oz", MassUnitType.True, "Ounce"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.OunceApoth, "oz ap", MassUnitType.True,
						"Ounce (Apothecaries)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.OunceTroy, "oz troy", MassUnitType.True,
						"Ounce (Troy)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Pennyweight, "dwt", MassUnitType.True,
						"Pennyweight"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Pound, "lb", MassUnitType.True, "Pound"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.PoundApoth, "lb ap", MassUnitType.True,
						"Pound (Apothecaries)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.PoundTroy, "lb troy", MassUnitType.True,
						"Pound (Troy)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.QuartersUK, "1/4s uk", MassUnitType.True,
						"Quarters (UK)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.QuartersUS, "1/4s us", MassUnitType.True,
						"Quarters (US)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Quintal, "q", MassUnitType.True,
						"Quintal"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Scruple, "s", MassUnitType.True,
						"Scruple"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Slug, "sl", MassUnitType.True, "Slug"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.Stone, "st", MassUnitType.True, "Stone"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.TonLongUK, "t UK", MassUnitType.True,
						"Ton Long (UK)"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.TonMetric, "t", MassUnitType.True,
						"Ton Metric"),
					new UnitOfMeasure(Category.OPMTotalMassFlow, ID.TonShortUS, "t US", MassUnitType.True,
						"Ton Short (US)")
				}.ToImmutableList();

				public static class ID
				{
					public const int Gram = 0;
					public const int CaratMetric = 1;
					public const int CaratUSUK = 2;
					public const int Decagram = 3;
					public const int Dram = 4;
					public const int DramApoth = 5;
					public const int Grain = 6;
					public const int GrainApoth = 7;
					public const int HundredweightLongUK = 8;
					public const int HundredweightShortUS = 9;
					public const int Kilogram = 10;
					public const int Milligram = 11;
					public const int Ounce = 12;
					public const int OunceApoth = 13;
					public const int OunceTroy = 14;
					public const int Pennyweight = 15;
					public const int Pound = 16;
					public const int PoundApoth = 17;
					public const int PoundTroy = 18;
					public const int QuartersUK = 19;
					public const int QuartersUS = 20;
					public const int Quintal = 21;
					public const int Scruple = 22;
					public const int Slug = 23;
					public const int Stone = 24;
					public const int TonLongUK = 25;
					public const int TonMetric = 26;
					public const int TonShortUS = 27;
				}
			}

			public static class OPMVolumetricFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.LiterPerHour, "L/h", default,
						"Liter/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelLiquidPerDay, "bbl/d", default,
						"Barrel liquid/day"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelLiquidPerHour, "bbl/h", default,
						"Barrel liquid/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelLiquidPerMin, "bbl/m", default,
						"Barrel liquid/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelOilPerDay, "bo/d", default,
						"Barrel oil/day"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelOilPerHour, "bo/h", default,
						"Barrel oil/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.BarrelOilPerMin, "bo/m", default,
						"Barrel oil/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubCmPerSec, "cm³/s", default,
						"Cubic centimeter/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubCmPerMin, "cm³/m", default,
						"Cubic centimeter/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubCmPerHour, "cm³/h", default,
						"Cubic centimeter/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubFtPerMin, "ft³/m", default,
						"Cubic foot/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubFtPerSec, "ft³/s", default,
						"Cubic foot/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubInPerMin, "in³/m", default,
						"Cubic inch/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubInPerSec, "in³/s", default,
						"Cubic inch/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMeterPerMin, "m³/m", default,
						"Cubic meter/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMeterPerHour, "m³/h", default,
						"Cubic meter/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMeterPerDay, "m³/d", default,
						"Cubic meter/day"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMeterPerMonth30Day, "m³/mon", default,
						"Cubic meter/month (30d)"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMeterPerSec, "m³/s", default,
						"Cubic meter/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubMmPerSec, "mm³/s", default,
						"Cubic millimeter/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubYdPerSec, "yd³/s", default,
						"Cubic yard/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubYdPerMin, "yd³/m", default,
						"Cubic yard/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.CubYdPerHour, "yd³/h", default,
						"Cubic yard/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.USGalPerDay, "US GPD", default,
						"US Gallon/day"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.USGalPerHour, "US GPH", default,
						"US Gallon/hour"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.USGalPerMin, "US GPM", default,
						"US Gallon/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.LiterPerSec, "L/s", default,
						"Liter/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.LiterPerDay, "L/d", default,
						"Liter/day"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.LiterPerMin, "LPM", default, "Liter/min"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.MlPerSec, "mL/s", default, "Milliliter/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.PintPerSec, "pt/s", default, "Pint/sec"),
					new UnitOfMeasure(Category.OPMVolumetricFlow, ID.QuartPerSec, "qt/s", default, "Quart/sec")
				}.ToImmutableList();

				/// <summary>
				/// Codes run 0 to 31, and the table lists them in a different order (for example
				/// CubCmPerSec, 9, appears before CubCmPerHour, 7). Only the ID is used to match a
				/// unit.
				/// </summary>
				public static class ID
				{
					public const int LiterPerHour = 0;
					public const int BarrelLiquidPerDay = 1;
					public const int BarrelLiquidPerHour = 2;
					public const int BarrelLiquidPerMin = 3;
					public const int BarrelOilPerDay = 4;
					public const int BarrelOilPerHour = 5;
					public const int BarrelOilPerMin = 6;
					public const int CubCmPerHour = 7;
					public const int CubCmPerMin = 8;
					public const int CubCmPerSec = 9;
					public const int CubFtPerMin = 10;
					public const int CubFtPerSec = 11;
					public const int CubInPerMin = 12;
					public const int CubInPerSec = 13;
					public const int CubMeterPerDay = 14;
					public const int CubMeterPerHour = 15;
					public const int CubMeterPerMin = 16;
					public const int CubMeterPerMonth30Day = 17;
					public const int CubMeterPerSec = 18;
					public const int CubMmPerSec = 19;
					public const int CubYdPerHour = 20;
					public const int CubYdPerMin = 21;
					public const int CubYdPerSec = 22;
					public const int USGalPerDay = 23;
					public const int USGalPerHour = 24;
					public const int USGalPerMin = 25;
					public const int LiterPerDay = 26;
					public const int LiterPerMin = 27;
					public const int LiterPerSec = 28;
					public const int MlPerSec = 29;
					public const int PintPerSec = 30;
					public const int QuartPerSec = 31;
				}
			}

			public static class OPMStdVolumetricFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SLiterPerHour, "SL/h",
						MassUnitType.Standard, "Standard Liter/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelLiquidPerDay, "Sbbl/d",
						MassUnitType.Standard, "Standard Barrel liquid/day"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelLiquidPerHour, "Sbbl/h",
						MassUnitType.Standard, "Standard Barrel liquid/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelLiquidPerMin, "Sbbl/m",
						MassUnitType.Standard, "Standard Barrel liquid/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelOilPerDay, "Sbo/d",
						MassUnitType.Standard, "Standard BStandard arrel oil/day"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelOilPerHour, "Sbo/h",
						MassUnitType.Standard, "Standard Barrel oil/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SBarrelOilPerMin, "Sbo/m",
						MassUnitType.Standard, "Standard Barrel oil/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubCmPerSec, "SCCS",
						MassUnitType.Standard, "Standard Cubic centimeter/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubCmPerMin, "SCCM",
						MassUnitType.Standard, "Standard Cubic centimeter/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubCmPerHour, "Scm³/h",
						MassUnitType.Standard, "Standard Cubic centimeter/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubFtPerMin, "SCFM",
						MassUnitType.Standard, "Standard Cubic feet/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubFtPerSec, "Sft³/s",
						MassUnitType.Standard, "Standard Cubic feet/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubInPerMin, "Sin³/m",
						MassUnitType.Standard, "Standard Cubic inch/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubInPerSec, "Sin³/s",
						MassUnitType.Standard, "Standard Cubic inch/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMeterPerMin, "Sm³/m",
						MassUnitType.Standard, "Standard Cubic meter/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMeterPerHour, "Sm³/h",
						MassUnitType.Standard, "Standard Cubic meter/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMeterPerDay, "Sm³/d",
						MassUnitType.Standard, "Standard Cubic meter/day"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMeterPerMonth30Day, "Sm³/mon",
						MassUnitType.Standard, "Standard Cubic meter/month (30d)"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMeterPerSec, "Sm³/s",
						MassUnitType.Standard, "Standard Cubic meter/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubMmPerSec, "Smm³/s",
						MassUnitType.Standard, "Standard Cubic millimeter/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubYdPerSec, "Syd³/s",
						MassUnitType.Standard, "Standard Cubic yard/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubYdPerMin, "Syd³/m",
						MassUnitType.Standard, "Standard Cubic yard/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SCubYdPerHour, "Syd³/h",
						MassUnitType.Standard, "Standard Cubic yard/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SUSGalPerDay, "US SGPD",
						MassUnitType.Standard, "Standard US Gallon/day"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SUSGalPerHour, "US SGPH",
						MassUnitType.Standard, "Standard US Gallon/hour"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SUSGalPerMin, "US SGPM",
						MassUnitType.Standard, "Standard US Gallon/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SLiterPerSec, "SL/s",
						MassUnitType.Standard, "Standard Liter/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SLiterPerDay, "SL/d",
						MassUnitType.Standard, "Standard Liter/day"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SLiterPerMin, "SLPM",
						MassUnitType.Standard, "Standard Liter/min"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SMlPerSec, "SmL/s",
						MassUnitType.Standard, "Standard Milliliter/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SPintPerSec, "Spt/s",
						MassUnitType.Standard, "Standard Pint/sec"),
					new UnitOfMeasure(Category.OPMStdVolumetricFlow, ID.SQuartPerSec, "Sqt/s",
						MassUnitType.Standard, "Standard Quart/sec")
				}.ToImmutableList();

				/// <summary>
				/// These mirror the OPMVolumetricFlow codes one for one (0 to 31) with the Standard
				/// prefix. Keep the two numbering schemes aligned when adding units.
				/// </summary>
				public static class ID
				{
					public const int SLiterPerHour = 0;
					public const int SBarrelLiquidPerDay = 1;
					public const int SBarrelLiquidPerHour = 2;
					public const int SBarrelLiquidPerMin = 3;
					public const int SBarrelOilPerDay = 4;
					public const int SBarrelOilPerHour = 5;
					public const int SBarrelOilPerMin = 6;
					public const int SCubCmPerHour = 7;
					public const int SCubCmPerMin = 8;
					public const int SCubCmPerSec = 9;
					public const int SCubFtPerMin = 10;
					public const int SCubFtPerSec = 11;
					public const int SCubInPerMin = 12;
					public const int SCubInPerSec = 13;
					public const int SCubMeterPerDay = 14;
					public const int SCubMeterPerHour = 15;
					public const int SCubMeterPerMin = 16;
					public const int SCubMeterPerMonth30Day = 17;
					public const int SCubMeterPerSec = 18;
					public const int SCubMmPerSec = 19;
					public const int SCubYdPerHour = 20;
					public const int SCubYdPerMin = 21;
					public const int SCubYdPerSec = 22;
					public const int SUSGalPerDay = 23;
					public const int SUSGalPerHour = 24;
					public const int SUSGalPerMin = 25;
					public const int SLiterPerDay = 26;
					public const int SLiterPerMin = 27;
					public const int SLiterPerSec = 28;
					public const int SMlPerSec = 29;
					public const int SPintPerSec = 30;
					public const int SQuartPerSec = 31;
				}
			}

			public static class OPMTrueMassFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerSec, "g/s", MassUnitType.True,
						"Gram/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerMin, "g/m", MassUnitType.True,
						"Gram/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerHour, "g/h", MassUnitType.True,
						"Gram/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerDay, "g/d", MassUnitType.True,
						"Gram/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerMonth30Day, "g/30d",
						MassUnitType.True, "Gram/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.GramPerMonth31Day, "g/mon",
						MassUnitType.True, "Gram/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerSec, "kg/s", MassUnitType.True,
						"Kilogram/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerMin, "kg/m", MassUnitType.True,
						"Kilogram/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerHour, "kg/h", MassUnitType.True,
						"Kilogram/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerDay, "kg/d", MassUnitType.True,
						"Kilogram/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerMonth30Day, "kg/30d",
						MassUnitType.True, "Kilogram/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.KilogramPerMonth31Day, "kg/mon",
						MassUnitType.True, "Kilogram/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerSec, "mg/s", MassUnitType.True,
						"Milligram/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerMin, "mg/m", MassUnitType.True,
						"Milligram/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerHour, "mg/h", MassUnitType.True,
						"Milligram/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerDay, "mg/d", MassUnitType.True,
						"Milligram/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerMonth30Day, "mg/30d",
						MassUnitType.True, "Milligram/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.MilligramPerMonth31Day, "mg/mon",
						MassUnitType.True, "Milligram/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerSec, "oz/s", MassUnitType.True,
						"Ounce/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerMin, "oz/m", MassUnitType.True,
						"Ounce/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerHour, "oz/h", MassUnitType.True,
						"Ounce/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerDay, "oz/d", MassUnitType.True,
						"Ounce/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerMonth30Day, "oz/30d",
						MassUnitType.True, "Ounce/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.OuncePerMonth31Day, "oz/mon",
						MassUnitType.True, "Ounce/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerSec, "lb/s", MassUnitType.True,
						"Pound/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerMin, "lb/m", MassUnitType.True,
						"Pound/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerHour, "lb/h", MassUnitType.True,
						"Pound/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerDay, "lb/d", MassUnitType.True,
						"Pound/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerMonth30Day, "lb/30d",
						MassUnitType.True, "Pound/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.PoundPerMonth31Day, "lb/mon",
						MassUnitType.True, "Pound/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerSec, "Mg/s", MassUnitType.True,
						"Tonne/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerMin, "Mg/m", MassUnitType.True,
						"Tonne/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerHour, "Mg/h", MassUnitType.True,
						"Tonne/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerDay, "Mg/d", MassUnitType.True,
						"Tonne/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerMonth30Day, "Mg/30d",
						MassUnitType.True, "Tonne/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonnePerMonth31Day, "Mg/mon",
						MassUnitType.True, "Tonne/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerSec, "t/s (UK)", MassUnitType.True,
						"Ton (UK)/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerMin, "t/m (UK)", MassUnitType.True,
						"Ton (UK)/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerHour, "t/h (UK)", MassUnitType.True,
						"Ton (UK)/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerDay, "t/d (UK)", MassUnitType.True,
						"Ton (UK)/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerMonth30Day, "t/30d (UK)",
						MassUnitType.True, "Ton (UK)/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUKPerMonth31Day, "t/mon (UK)",
						MassUnitType.True, "Ton (UK)/month (31d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerSec, "t/s (US)", MassUnitType.True,
						"Ton (US)/sec"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerMin, "t/m (US)", MassUnitType.True,
						"Ton (US)/min"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerHour, "t/h (US)", MassUnitType.True,
						"Ton (US)/hour"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerDay, "t/d (US)", MassUnitType.True,
						"Ton (US)/day"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerMonth30Day, "t/30d (US)",
						MassUnitType.True, "Ton (US)/month (30d)"),
					new UnitOfMeasure(Category.OPMTrueMassFlow, ID.TonUSPerMonth31Day, "t/mon (US)",
						MassUnitType.True, "Ton (US)/month (31d)")
				}.ToImmutableList();

				/// <summary>
				/// Within each mass these codes run alphabetically by period (Day, Hour, Min,
				/// Month30, Month31, Sec), while the table lists Sec first. The IDs are what
				/// matter.
				/// </summary>
				public static class ID
				{
					public const int GramPerHour = 0;
					public const int GramPerDay = 1;
					public const int GramPerMin = 2;
					public const int GramPerMonth30Day = 3;
					public const int GramPerMonth31Day = 4;
					public const int GramPerSec = 5;
					public const int KilogramPerDay = 6;
					public const int KilogramPerHour = 7;
					public const int KilogramPerMin = 8;
					public const int KilogramPerMonth30Day = 9;
					public const int KilogramPerMonth31Day = 10;
					public const int KilogramPerSec = 11;
					public const int MilligramPerDay = 12;
					public const int MilligramPerHour = 13;
					public const int MilligramPerMin = 14;
					public const int MilligramPerMonth30Day = 15;
					public const int MilligramPerMonth31Day = 16;
					public const int MilligramPerSec = 17;
					public const int OuncePerDay = 18;
					public const int OuncePerHour = 19;
					public const int OuncePerMin = 20;
					public const int OuncePerMonth30Day = 21;
					public const int OuncePerMonth31Day = 22;
					public const int OuncePerSec = 23;
					public const int PoundPerDay = 24;
					public const int PoundPerHour = 25;
					public const int PoundPerMin = 26;
					public const int PoundPerMonth30Day = 27;
					public const int PoundPerMonth31Day = 28;
					public const int PoundPerSec = 29;
					public const int TonnePerDay = 30;
					public const int TonnePerHour = 31;
					public const int TonnePerMin = 32;
					public const int TonnePerMonth30Day = 33;
					public const int TonnePerMonth31Day = 34;
					public const int TonnePerSec = 35;
					public const int TonUKPerDay = 36;
					public const int TonUKPerHour = 37;
					public const int TonUKPerMin = 38;
					public const int TonUKPerMonth30Day = 39;
					public const int TonUKPerMonth31Day = 40;
					public const int TonUKPerSec = 41;
					public const int TonUSPerDay = 42;
					public const int TonUSPerHour = 43;
					public const int TonUSPerMin = 44;
					public const int TonUSPerMonth30Day = 45;
					public const int TonUSPerMonth31Day = 46;
					public const int TonUSPerSec = 47;
				}
			}

			public static class TrueMassFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.TrueMassFlow, ID.MilliGramPerSec, "mg/s", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.MilliGramPerMin, "mg/m", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.GramPerSec, "g/s", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.GramPerMin, "g/m", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.GramPerHour, "g/h", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.KiloGramPerMin, "kg/m", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.KiloGramPerHour, "kg/h", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.OuncePerSec, "oz/s", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.OuncePerMin, "oz/m", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.PoundPerMin, "lb/m", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMassFlow, ID.PoundPerHour, "lb/h", MassUnitType.True)
				}.ToImmutableList();

				/// <summary>
				/// The range 64 to 74 is kept clear of VolumetricFlow and MassFlow codes so that
				/// this list can be appended to both without an ID clash.
				/// </summary>
				public static class ID
				{
					public const int MilliGramPerSec = 64;
					public const int MilliGramPerMin = 65;
					public const int GramPerSec = 66;
					public const int GramPerMin = 67;
					public const int GramPerHour = 68;
					public const int KiloGramPerMin = 69;
					public const int KiloGramPerHour = 70;
					public const int OuncePerSec = 71;
					public const int OuncePerMin = 72;
					public const int PoundPerMin = 73;
					public const int PoundPerHour = 74;
				}
			}

			public static class VolumetricFlow
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.VolumetricFlow, ID.MicroLiterPerMin, "uL/m"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.MilliLiterPerSec, "mL/s"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.MilliLiterPerMin, "mL/m"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.MilliLiterPerHour, "mL/h"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.LiterPerSec, "L/s"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.LiterPerMin, "LPM"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.LiterPerHour, "L/h"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.USGalPerMin, "US GPM"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.USGalPerHour, "US GPH"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubCmPerSec, "CCS"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubCmPerMin, "CCM"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubCmPerHour, "cm3/h"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubMeterPerMin, "m3/m"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubMeterPerHour, "m3/h"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubMeterPerDay, "m3/d"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubInPerMin, "in3/m"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubFtPerMin, "CFM"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubFtPerHour, "CFH"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.CubFtPerDay, "CFD"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.Count, "count"),
					new UnitOfMeasure(Category.VolumetricFlow, ID.Percent, "%")
				}.ToImmutableList();

				/// <summary>
				/// Unit IDs here stop at 63 and TrueMassFlow IDs run 64 to 74, so the merged list
				/// has no duplicate IDs and a lookup by ID alone stays unambiguous. Keep new IDs in
				/// either list inside its own range.
				/// </summary>
				public static readonly ImmutableList<UnitOfMeasure> TableWithTrueMassFlow
					= Table.AddRange(Units.TrueMassFlow.Table);

				public static class ID
				{
					public const int MicroLiterPerMin = 2;
					public const int MilliLiterPerSec = 3;
					public const int MilliLiterPerMin = 4;
					public const int MilliLiterPerHour = 5;
					public const int LiterPerSec = 6;
					public const int LiterPerMin = 7;
					public const int LiterPerHour = 8;
					public const int USGalPerMin = 9;
					public const int USGalPerHour = 10;
					public const int CubCmPerSec = 11;
					public const int CubCmPerMin = 12;
					public const int CubCmPerHour = 13;
					public const int CubMeterPerMin = 14;
					public const int CubMeterPerHour = 15;
					public const int CubMeterPerDay = 16;
					public const int CubInPerMin = 17;
					public const int CubFtPerMin = 18;
					public const int CubFtPerHour = 19;
					public const int CubFtPerDay = 21;
					public const int Count = 62;
					public const int Percent = 63;
				}
			}

			public static class MassFlow
			{
				/// <summary>
				/// This is true only for the Normal (N-prefixed) flow IDs, in the two runs 32 to 38
				/// and 41 to 46. For example, 37 (NLPM) gives true, while 40 (a gap), 8 (a Standard
				/// unit) and 62 (Count) give false. New Normal units must fall inside these bounds,
				/// or the bounds must move.
				/// </summary>
				public static bool IsNormal(int id)
					=> (ID.NMicroLiterPerMin <= id && id <= ID.NLiterPerHour)
						|| (ID.NCubCmPerSec <= id && id <= ID.NCubMeterPerDay);

				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.MassFlow, ID.SMicroLiterPerMin, "SuL/m", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SMilliLiterPerSec, "SmL/s", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SMilliLiterPerMin, "SmL/m", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SMilliLiterPerHour, "SmL/h", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SLiterPerSec, "SL/s", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SLiterPerMin, "SLPM", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SLiterPerHour, "SL/h", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubCmPerSec, "SCCS", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubCmPerMin, "SCCM", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubCmPerHour, "Scm3/h", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubMeterPerMin, "Sm3/m", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubMeterPerHour, "Sm3/h", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubMeterPerDay, "Sm3/d", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubInPerMin, "Sin3/m", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubFtPerMin, "SCFM", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubFtPerHour, "SCFH", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SKiloCubFtPerMin, "kSCFM", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.SCubFtPerDay, "SCFD", MassUnitType.Standard),
					new UnitOfMeasure(Category.MassFlow, ID.NMicroLiterPerMin, "NuL/m", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NMilliLiterPerSec, "NmL/s", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NMilliLiterPerMin, "NmL/m", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NMilliLiterPerHour, "NmL/h", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NLiterPerSec, "NL/s", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NLiterPerMin, "NLPM", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NLiterPerHour, "NL/h", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubCmPerSec, "NCCS", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubCmPerMin, "NCCM", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubCmPerHour, "Ncm3/h", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubMeterPerMin, "Nm3/m", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubMeterPerHour, "Nm3/h", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.NCubMeterPerDay, "Nm3/d", MassUnitType.Normal),
					new UnitOfMeasure(Category.MassFlow, ID.Count, "count", MassUnitType.Special),
					new UnitOfMeasure(Category.MassFlow, ID.Percent, "%", MassUnitType.Special)
				}.ToImmutableList();

				/// <summary>
				/// As with VolumetricFlow, the MassFlow IDs (2 to 63) and the TrueMassFlow IDs (64
				/// to 74) do not overlap, so a lookup in the merged list by ID alone finds one
				/// entry. This field must stay below Table, because static fields initialize in
				/// textual order. Moved above it, Table would still be null when AddRange runs.
				/// </summary>
				public static readonly ImmutableList<UnitOfMeasure> TableWithTrueMassFlow
					= Table.AddRange(Units.TrueMassFlow.Table);

				/// <summary>
				/// Standard codes are 2 to 21 and Normal codes are 32 to 46, offset by 30 with the
				/// same gaps. IsNormal relies on these exact bounds.
				/// </summary>
				public static class ID
				{
					public const int SMicroLiterPerMin = 2;
					public const int SMilliLiterPerSec = 3;
					public const int SMilliLiterPerMin = 4;
					public const int SMilliLiterPerHour = 5;
					public const int SLiterPerSec = 6;
					public const int SLiterPerMin = 7;
					public const int SLiterPerHour = 8;
					public const int SCubCmPerSec = 11;
					public const int SCubCmPerMin = 12;
					public const int SCubCmPerHour = 13;
					public const int SCubMeterPerMin = 14;
					public const int SCubMeterPerHour = 15;
					public const int SCubMeterPerDay = 16;
					public const int SCubInPerMin = 17;
					public const int SCubFtPerMin = 18;
					public const int SCubFtPerHour = 19;
					public const int SKiloCubFtPerMin = 20;
					public const int SCubFtPerDay = 21;

					public const int NMicroLiterPerMin = 32;
					public const int NMilliLiterPerSec = 33;
					public const int NMilliLiterPerMin = 34;
					public const int NMilliLiterPerHour = 35;
					public const int NLiterPerSec = 36;
					public const int NLiterPerMin = 37;
					public const int NLiterPerHour = 38;
					public const int NCubCmPerSec = 41;
					public const int NCubCmPerMin = 42;
					public const int NCubCmPerHour = 43;
					public const int NCubMeterPerMin = 44;
					public const int NCubMeterPerHour = 45;
					public const int NCubMeterPerDay = 46;
					public const int Count = 62;
					public const int Percent = 63;
				}
			}

			public static class TrueMass
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.TrueMass, ID.MilliGram, "mg", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMass, ID.Gram, "g", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMass, ID.KiloGram, "kg", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMass, ID.Ounce, "oz", MassUnitType.True),
					new UnitOfMeasure(Category.TrueMass, ID.Pound, "lb", MassUnitType.True)
				}.ToImmutableList();

				/// <summary>
				/// The range 64 to 68 keeps these IDs apart from the Volume and Mass codes they are
				/// merged with.
				/// </summary>
				public static class ID
				{
					public const int MilliGram = 64;
					public const int Gram = 65;
					public const int KiloGram = 66;
					public const int Ounce = 67;
					public const int Pound = 68;
				}
			}

			public static class Volume
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.Volume, ID.MicroLiter, "uL"),
					new UnitOfMeasure(Category.Volume, ID.MilliLiter, "mL"),
					new UnitOfMeasure(Category.Volume, ID.Liter, "L"),
					new UnitOfMeasure(Category.Volume, ID.USGal, "US GAL"),
					new UnitOfMeasure(Category.Volume, ID.CubCm, "cm3"),
					new UnitOfMeasure(Category.Volume, ID.CubMeter, "m3"),
					new UnitOfMeasure(Category.Volume, ID.CubIn, "in3"),
					new UnitOfMeasure(Category.Volume, ID.CubFt, "ft3"),
					new UnitOfMeasure(Category.Volume, ID.MicroPoise, "uP")
				}.ToImmutableList();

				/// <summary>
				/// Volume IDs stop at 61 and TrueMass IDs run 64 to 68, so the merged list keeps
				/// IDs unique. Declare it after Table, because static fields initialize in textual
				/// order.
				/// </summary>
				public static readonly ImmutableList<UnitOfMeasure> TableWithTrueMass
					= Table.AddRange(Units.TrueMass.Table);

				public static class ID
				{
					public const int MicroLiter = 2;
					public const int MilliLiter = 3;
					public const int Liter = 4;
					public const int USGal = 5;
					public const int CubCm = 6;
					public const int CubMeter = 7;
					public const int CubIn = 8;
					public const int CubFt = 9;
					public const int MicroPoise = 61;
				}
			}

			public static class Mass
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					// Standard
					new UnitOfMeasure(Category.Mass, ID.SMicroLiter, "SuL", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SMilliLiter, "SmL", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SLiter, "SL", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SCubCm, "Scm3", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SCubMeter, "Sm3", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SCubIn, "Sin3", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SCubFt, "Sft3", MassUnitType.Standard),
					new UnitOfMeasure(Category.Mass, ID.SKiloCubFt, "kSft3", MassUnitType.Standard),
					// Normal (Apparent)
					new UnitOfMeasure(Category.Mass, ID.NMicroLiter, "NuL", MassUnitType.Normal),
					new UnitOfMeasure(Category.Mass, ID.NMilliLiter, "NmL", MassUnitType.Normal),
					new UnitOfMeasure(Category.Mass, ID.NLiter, "NL", MassUnitType.Normal),
					new UnitOfMeasure(Category.Mass, ID.NCubCm, "Ncm3", MassUnitType.Normal),
					new UnitOfMeasure(Category.Mass, ID.NCubMeter, "Nm3", MassUnitType.Normal)
				}.ToImmutableList();

				/// <summary>
				/// Mass IDs stop at 37 and TrueMass IDs start at 64, so the merged list keeps IDs
				/// unique. Like the other merged lists, it depends on Table already being
				/// initialized above it.
				/// </summary>
				public static readonly ImmutableList<UnitOfMeasure> TableWithTrueMass
					= Table.AddRange(Units.TrueMass.Table);

				/// <summary>
				/// Normal codes sit 30 above their Standard counterparts (SLiter 4, NLiter 34). The
				/// gap at 5 and 35 matches the missing gallon entry.
				/// </summary>
				public static class ID
				{
					public const int SMicroLiter = 2;
					public const int SMilliLiter = 3;
					public const int SLiter = 4;
					public const int SCubCm = 6;
					public const int SCubMeter = 7;
					public const int SCubIn = 8;
					public const int SCubFt = 9;
					public const int SKiloCubFt = 10;

					public const int NMicroLiter = 32;
					public const int NMilliLiter = 33;
					public const int NLiter = 34;
					public const int NCubCm = 36;
					public const int NCubMeter = 37;
				}
			}

			public static class ValveDrive
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.ValveDrive, ID.Count, "count"),
					new UnitOfMeasure(Category.ValveDrive, ID.Percent, "%")
				}.ToImmutableList();

				/// <summary>
				/// Count here is 2, not 62 as in the other categories. IsCount compares it only
				/// when the category is ValveDrive.
				/// </summary>
				public static class ID
				{
					public const int Count = 2;
					public const int Percent = 63;
				}
			}

			public static class TimeInterval
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					// No MassUnitTypes
					new UnitOfMeasure(Category.TimeInterval, ID.HourMinSec, "h:m:s"),
					new UnitOfMeasure(Category.TimeInterval, ID.MilliSec, "ms", default, "millisecond"),
					new UnitOfMeasure(Category.TimeInterval, ID.Second, "s", default, "second"),
					new UnitOfMeasure(Category.TimeInterval, ID.Minute, "m", default, "minute"),
					new UnitOfMeasure(Category.TimeInterval, ID.Hour, "hour", default, "hour"),
					new UnitOfMeasure(Category.TimeInterval, ID.Day, "day", default, "day")
				}.ToImmutableList();

				public static class ID
				{
					public const int HourMinSec = 2;
					public const int MilliSec = 3;
					public const int Second = 4;
					public const int Minute = 5;
					public const int Hour = 6;
					public const int Day = 7;
				}
			}

			public static class UserTime
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.UserTime, ID.HourMinSec, "h:m:s"),
					new UnitOfMeasure(Category.UserTime, ID.HourMin, "h:m")
				}.ToImmutableList();

				public static class ID
				{
					public const int HourMinSec = 2;
					public const int HourMin = 3;
				}
			}

			public static class UserDate
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					new UnitOfMeasure(Category.UserDate, ID.YearMonthDay, "y-m-d")
				}.ToImmutableList();

				public static class ID
				{
					public const int YearMonthDay = 2;
				}
			}

			public static class Fraction
			{
				public static readonly ImmutableList<UnitOfMeasure> Table = new List<UnitOfMeasure>() {
					// No MassUnitTypes
					new UnitOfMeasure(Category.Fraction, ID.Raw, ""),
					new UnitOfMeasure(Category.Fraction, ID.Percent, "%"),
					new UnitOfMeasure(Category.Fraction, ID.PPM, "ppm"),
					new UnitOfMeasure(Category.Fraction, ID.PPB, "ppb")
				}.ToImmutableList();

				/// <summary>
				/// Raw (2) has an empty symbol, so a raw fraction is shown with no unit text.
				/// </summary>
				public static class ID
				{
					public const int Raw = 2;
					public const int Percent = 3;
					public const int PPM = 4;
					public const int PPB = 5;
				}
			}
		}
	}
}
