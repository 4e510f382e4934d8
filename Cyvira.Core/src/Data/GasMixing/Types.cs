using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;

namespace Cyvira.Core.Data.GasMixing
{
    /// <summary>
    /// Represents the allowed PPB range for a gas
    /// </summary>
    public class AlarmLimit : Structural
    {
        /// <summary>
        /// The gas this limit applies to
        /// </summary>
        public Gas Gas { get; }

        /// <summary>
        /// The minimum PPB
        /// </summary>
        public int MinPPB { get; }

        /// <summary>
        /// The maximum PPB
        /// </summary>
        public int MaxPPB { get; }

        /// <summary>
        /// Equality compares the gas and both bounds; nothing checks that MinPPB is not above
        /// MaxPPB.
        /// </summary>
        public override object Structure => (Gas, MinPPB, MaxPPB);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="gas"></param>
        /// <param name="minPPB"></param>
        /// <param name="maxPPB"></param>
        public AlarmLimit(Gas gas, int minPPB, int maxPPB)
        {
            Gas = gas;
            MaxPPB = maxPPB;
            MinPPB = minPPB;
        }
    }

    /// <summary>
    /// Represents a feed source/gas combination that makes up how a mixer gets built
    /// </summary>
    /// 
    public class FeedSourceComposition : Structural
    {
        /// <summary>
        /// The source of the actual flow
        /// </summary>
        public int FeedSource { get; }

        /// <summary>
        /// A list of gases and their respective percentage of the feed source flow
        /// </summary>
        public ImmutableList<(Gas gas, int Proportion)> GasFractions { get; }

        /// <summary>
        /// The fractions are compared element by element in list order, so the same gases listed in
        /// another order make a different composition.
        /// </summary>
        public override object Structure => (FeedSource, GasFractions.Structural());

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="feedSource"></param>
        /// <param name="gasFractions"></param>
        public FeedSourceComposition(int feedSource, ImmutableList<(Gas gas, int Proportion)> gasFractions)
        {
            FeedSource = feedSource;
            GasFractions = gasFractions;
        }
    }

    /// <summary>
    /// For working with <see cref="MixFlag"/>
    /// </summary>
    public static class MixFlagUtil
    {
        /// <summary>
        /// Each flag maps to one bit of the status word. Unlisted bits are dropped by From, so a
        /// word of 0x8011 yields TOV, MOV and LFP, and a word of zero yields an empty list.
        /// </summary>
        private static readonly ImmutableList<(MixFlag Flag, int Hex)> Values = ImmutableList.ToImmutableList<(MixFlag, int)>(new[]
            {
                (MixFlag.TOV, 0x0001),
                (MixFlag.MOV, 0x0010),
                (MixFlag.POV, 0x0040),
                (MixFlag.OVR, 0x0080),
                (MixFlag.HWE, 0x0200),
                (MixFlag.COM, 0x4000),
                (MixFlag.LFP, 0x8000),
                (MixFlag.MOT, 0x10000),
                (MixFlag.AOT, 0x20000),
                (MixFlag.EMO, 0x40000),
                (MixFlag.ATL, 0x80000),
                (MixFlag.ZRO, 0x100000),
                (MixFlag.UFV, 0x200000)
            });

        /// <summary>
        /// Parse an int hex string into flags
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static ImmutableList<MixFlag> From(int source) => ImmutableList.ToImmutableList<MixFlag>(Values.Where(x => source.BitsEnabled(x.Hex)).Select(x => x.Flag));

        /// <summary>
        /// Friendly names for <see cref="MixFlag"/>
        /// </summary>
        public static readonly ImmutableList<Named<MixFlag>> Names = ImmutableList.ToImmutableList<Named<MixFlag>>(new[]{
            MixFlag.TOV.Named("Temperature Under/Over Range"),
            MixFlag.MOV.Named("Mass Flow Over Range"),
            MixFlag.POV.Named("Pressure Over Range"),
            MixFlag.OVR.Named("Totalizer Over Flow"),
            MixFlag.HWE.Named("Hardware Error"),
            MixFlag.COM.Named("Communication Error"),
            MixFlag.LFP.Named("Low Feed Pressure"),
            MixFlag.MOT.Named("Mix Out Of Tolerance"),
            MixFlag.AOT.Named("Analyzer Out Of Tolerance"),
            MixFlag.EMO.Named("Emergency Motion Off"),
            MixFlag.ATL.Named("At Analyzer Trim Limit"),
            MixFlag.ZRO.Named("Scheduled Tare In Progress"),
            MixFlag.UFV.Named("Poor Flow Control")});

        /// <summary>
        /// Get a friendlier name (with a default fallback)
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string Name(this MixFlag source) => Names.TryFind(x => x.Value == source).Map(x => x.Name).Or(() => $"{source}");

        /// <summary>
        /// Determine if this represents an alarm
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsWarning(this MixFlag source) => new[] { MixFlag.OVR, MixFlag.LFP, MixFlag.ATL, MixFlag.UFV }.Contains(source);

        /// <summary>
        /// Determine if this represents a condition that can materially affect mixing
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsError(this MixFlag source) => new[] {
            MixFlag.TOV, MixFlag.MOV, MixFlag.POV, MixFlag.HWE, MixFlag.COM, MixFlag.MOT, MixFlag.AOT, MixFlag.EMO }.Contains(source);
    }

    /// <summary>
    /// Which tracer gas a particular feed source is divided up among within the blend
    /// </summary>
    public class MixFeedStatus : Structural
    {
        /// <summary>
        /// The feed source
        /// </summary>
        public int FeedSource { get; }

        /// <summary>
        /// The flags like the message has.  Note: This is a side-channel/decoration on the result but basically exactly the same rules
        /// </summary>
        public ImmutableList<MixFlag> Flags { get; }

        /// <summary>
        /// The unit pressure
        /// </summary>
        public Option<double> Pressure { get; }

        /// <summary>
        /// The flow of this device
        /// </summary>
        public Option<double> Flow { get; }

        /// <summary>
        /// The standard volume for this device
        /// </summary>
        public Option<double> StandardVolume { get; }

        /// <summary>
        /// Equality covers every field, with flags compared in list order.
        /// </summary>
        public override object Structure => (FeedSource, Flags.Structural(), Pressure, Flow, StandardVolume);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="feedSource"></param>
        /// <param name="flags"></param>
        /// <param name="pressure"></param>
        /// <param name="flow"></param>
        /// <param name="standardVolume"></param>
        public MixFeedStatus(int feedSource, ImmutableList<MixFlag> flags, Option<double> pressure, Option<double> flow, Option<double> standardVolume)
        {
            FeedSource = feedSource;
            Flags = flags;
            Pressure = pressure;
            Flow = flow;
            StandardVolume = standardVolume;
        }
    }

    /// <summary>
    /// Statuses that the scheduler returns
    /// </summary>
    public class MixStatus : Structural
    {
        /// <summary>
        /// Determine if the mixer is currently mixing
        /// </summary>
        public bool IsMixing { get; }

        /// <summary>
        /// Determine if the mixer has any sort of concerning state (e.g. Temperature Out of Range)
        /// </summary>
        public bool HasAlarm { get; }

        /// <summary>
        /// Determine if the mixer is currently in service mode
        /// </summary>
        public bool ServiceModeActive { get; }

        /// <summary>
        /// The flags like the message has.  Note: This is a side-channel/decoration on the result but basically exactly the same rules
        /// </summary>
        public ImmutableList<MixFlag> Flags { get; }

        /// <summary>
        /// The pressure unit
        /// </summary>
        public UnitOfMeasure PressureUnit { get; }

        /// <summary>
        /// The flow unit
        /// </summary>
        public UnitOfMeasure FlowUnit { get; }

        /// <summary>
        /// The temperature unit
        /// </summary>
        public Option<UnitOfMeasure> TemperatureUnit { get; }

        /// <summary>
        /// The standard volume unit
        /// </summary>
        public UnitOfMeasure StandardVolumeUnit { get; }

        /// <summary>
        /// How many gases this mixer are aware of
        /// </summary>
        public int NumGases { get; }

        /// <summary>
        /// How many feed sources this mixer is aware of
        /// </summary>
        public int NumFeedSources { get; }

        /// <summary>
        /// The toggle value of this instance
        /// </summary>
        public bool AlarmToggle { get; }

        /// <summary>
        /// Whether the analyzer is currently reporting an 'alarm' state (??)
        /// </summary>
        public bool AnalyzerAlarmToggle { get; }

        /// <summary>
        /// The unit pressure
        /// </summary>
        public Option<double> Pressure { get; }

        /// <summary>
        /// The flow of this device
        /// </summary>
        public Option<double> Flow { get; }

        /// <summary>
        /// The temperature of this device
        /// </summary>
        public Option<double> Temperature { get; }

        /// <summary>
        /// The standard volume for this device
        /// </summary>
        public Option<double> StandardVolume { get; }

        /// <summary>
        /// The PPB level from the analyzer
        /// </summary>
        public Option<int> AnalyzerPPB { get; }

        /// <summary>
        /// The actual mix breakdown for each gas
        /// </summary>
        public ImmutableList<(Gas gas, Option<int> Proportion)> GasFractions { get; }

        /// <summary>
        /// The statuses for each feed source
        /// </summary>
        public ImmutableList<MixFeedStatus> FeedStatuses { get; }

        /// <summary>
        /// The members are nested in inner tuples because a single tuple holds at most seven items
        /// before it nests.
        /// </summary>
        public override object Structure => (IsMixing, HasAlarm, ServiceModeActive, Flags.Structural(), PressureUnit, FlowUnit, StandardVolumeUnit, (NumGases, NumFeedSources,
                AlarmToggle, AnalyzerAlarmToggle, Pressure, Flow, StandardVolume, (AnalyzerPPB, GasFractions.Structural(), FeedStatuses.Structural(), Temperature, TemperatureUnit)));

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="isMixing"></param>
        /// <param name="hasAlarm"></param>
        /// <param name="serviceModeActive"></param>
        /// <param name="flags"></param>
        /// <param name="pressureUnit"></param>
        /// <param name="flowUnit"></param>
        /// <param name="standardVolumeUnit"></param>
        /// <param name="numGases"></param>
        /// <param name="numFeedSources"></param>
        /// <param name="alarmToggle"></param>
        /// <param name="analyzerAlarmToggle"></param>
        /// <param name="pressure"></param>
        /// <param name="flow"></param>
        /// <param name="standardVolume"></param>
        /// <param name="analyzerPPB"></param>
        /// <param name="gasFractions"></param>
        /// <param name="feedStatuses"></param>
        /// <param name="temperatureUnit"></param>
        /// <param name="temperature"></param>
        public MixStatus(bool isMixing, bool hasAlarm, bool serviceModeActive, ImmutableList<MixFlag> flags, UnitOfMeasure pressureUnit, UnitOfMeasure flowUnit, UnitOfMeasure standardVolumeUnit, int numGases, int numFeedSources, bool alarmToggle, bool analyzerAlarmToggle, Option<double> pressure, Option<double> flow, Option<double> standardVolume, Option<int> analyzerPPB, ImmutableList<(Gas gas, Option<int> Proportion)> gasFractions, ImmutableList<MixFeedStatus> feedStatuses, Option<UnitOfMeasure> temperatureUnit = default(Option<UnitOfMeasure>), Option<double> temperature = default(Option<double>))
        {
            IsMixing = isMixing;
            HasAlarm = hasAlarm;
            ServiceModeActive = serviceModeActive;
            Flags = flags;
            PressureUnit = pressureUnit;
            FlowUnit = flowUnit;
            StandardVolumeUnit = standardVolumeUnit;
            NumGases = numGases;
            NumFeedSources = numFeedSources;
            AlarmToggle = alarmToggle;
            AnalyzerAlarmToggle = analyzerAlarmToggle;
            Pressure = pressure;
            // Temperature is kept even when no temperature unit is given, so a value may arrive
            // with no unit attached.
            Temperature = temperature;
            Flow = flow;
            StandardVolume = standardVolume;
            AnalyzerPPB = analyzerPPB;
            GasFractions = gasFractions;
            FeedStatuses = feedStatuses;

            // TemperatureUnit is set only when a unit is given; otherwise it keeps the property's
            // default.
            if (temperatureUnit.HasValue(out var unit)) TemperatureUnit = unit;
        }
    }

    /// <summary>
    /// Performance criteria for starting (if lower or never goes above)
    /// </summary>
    public abstract class MixFlowStartPressure : Structural
    {
        /// <summary>
        /// Conditions with no parameters all share one structure value, so any two of them compare
        /// equal. Subclasses that carry a reading override this.
        /// </summary>
        public override object Structure => default(Unit);
    }

    /// <summary>
    /// Unconditionally
    /// </summary>
    public class MixFlowStartPressureNone : MixFlowStartPressure
    {
        /// <summary>
        /// Construct
        /// </summary>
        public MixFlowStartPressureNone() { }
    }

    /// <summary>
    /// When something's lower than this
    /// </summary>
    public class MixFlowStartLowerPressure : MixFlowStartPressure
    {
        /// <summary>
        /// The lower pressure
        /// </summary>
        public Reading LowerPressure { get; }

        /// <summary>
        /// Equality rests only on the reading.
        /// </summary>
        public override object Structure => LowerPressure;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="lowerPressure"></param>
        public MixFlowStartLowerPressure(Reading lowerPressure) => LowerPressure = lowerPressure;
    }

    /// <summary>
    /// Performance criteria for ending (when gets high enough or at all, etc)
    /// </summary>
    public abstract class MixFlowStopPressure : Structural
    {
        /// <summary>
        /// Conditions with no parameters all share one structure value, so any two of them compare
        /// equal. Subclasses that carry a reading override this.
        /// </summary>
        public override object Structure => default(Unit);
    }

    /// <summary>
    /// Unconditional
    /// </summary>
    public class MixFlowStopPressureNone : MixFlowStopPressure
    {
        /// <summary>
        /// Construct
        /// </summary>
        public MixFlowStopPressureNone() { }
    }

    /// <summary>
    /// When something's higher than this
    /// </summary>
    public class MixFlowStopUpperPressure : MixFlowStopPressure
    {
        /// <summary>
        /// The upper pressure
        /// </summary>
        public Reading UpperPressure { get; }

        /// <summary>
        /// Equality rests only on the reading.
        /// </summary>
        public override object Structure => UpperPressure;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="upperPressure"></param>
        public MixFlowStopUpperPressure(Reading upperPressure) => UpperPressure = upperPressure;
    }

    /// <summary>
    /// Performance criteria for ending (when gets high enough, low enough, at all, etc)
    /// </summary>
    public abstract class MixFlowStopVolume : Structural
    {
        /// <summary>
        /// Conditions with no parameters all share one structure value, so any two of them compare
        /// equal. Subclasses that carry a reading override this.
        /// </summary>
        public override object Structure => default(Unit);
    }

    /// <summary>
    /// Unconditional
    /// </summary>
    public class MixFlowStopVolumeNone : MixFlowStopVolume
    {
        /// <summary>
        /// Construct
        /// </summary>
        public MixFlowStopVolumeNone() { }
    }

    /// <summary>
    /// When something's higher than this
    /// </summary>
    public class MixFlowStopUpperVolume : MixFlowStopVolume
    {
        /// <summary>
        /// The upper volume
        /// </summary>
        public Reading UpperVolume { get; }

        /// <summary>
        /// Equality rests only on the reading.
        /// </summary>
        public override object Structure => UpperVolume;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="upperVolume"></param>
        public MixFlowStopUpperVolume(Reading upperVolume) => UpperVolume = upperVolume;
    }
}
