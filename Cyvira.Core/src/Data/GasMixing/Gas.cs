using System;
using System.Linq;
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data.GasMixing
{
    /// <summary>
    /// Represents a mixer control setpoint, which will move-to that gas and its % if mixing is active
    /// </summary>
    public class ControlGasTarget : GasTarget
    {
        /// <summary>
        /// The target PPB
        /// </summary>
        public int PPB { get; }

        /// <summary>
        /// The base structure, which is the gas, is paired with the PPB, so targets for the same
        /// gas with different PPB values are not equal.
        /// </summary>
        public override object Structure => (base.Structure, PPB);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="gas"></param>
        /// <param name="ppb"></param>
        public ControlGasTarget(Gas gas, int ppb) : base(gas) => PPB = ppb;
    }

    /// <summary>
    /// Represents a mixer tracking setting, which will group itself to that other gas when mixing is active
    /// </summary>
    public class GroupGasTarget : GasTarget
    {
        /// <summary>
        /// The other gas
        /// </summary>
        public Gas GroupGas { get; }

        /// <summary>
        /// The target gas and the grouped gas both count, so swapping the two gives a different
        /// target.
        /// </summary>
        public override object Structure => (base.Structure, GroupGas);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="gas"></param>
        /// <param name="groupGas"></param>
        public GroupGasTarget(Gas gas, Gas groupGas) : base(gas) => GroupGas = groupGas;
    }

    /// <summary>
    /// Represents a mixer target that will simply track the gas
    /// </summary>
    public class TrackGasTarget : GasTarget
    {
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="gas"></param>
        public TrackGasTarget(Gas gas) : base(gas) { }
    }
    /// <summary>
    /// Represents a mixer target actual (config) setting
    /// </summary>
    public abstract class GasTarget : Structural
    {
        /// <summary>
        /// The gas this targets
        /// </summary>
        public Gas Gas { get; }

        /// <summary>
        /// A TrackGasTarget adds nothing to this, so it compares equal on the gas alone.
        /// </summary>
        public override object Structure => Gas;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="gas"></param>
        public GasTarget(Gas gas) => Gas = gas;
    }

    /// <summary>
    /// Represents which gas the analyzer is configured to configuration
    /// </summary>
    public class AnalyzerConfig
    {
        /// <summary>
        /// The analyzer tracking mode (e.g. is it checking this or the entire mix)
        /// </summary>
        public AnalyzerMode Mode { get; set; }

        /// <summary>
        /// The ID of the gas being analyzed (if Mode == SingleGas)
        /// </summary>
        public int GasID { get; set; }

        /// <summary>
        /// Length of the analysis period in seconds
        /// </summary>
        public int Range { get; set; }

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="gasID"></param>
        /// <param name="range"></param>
        public AnalyzerConfig(int mode, int gasID, int range)
        {
            // The cast does no range check, so an int with no matching AnalyzerMode member is
            // stored as it is.
            Mode = (AnalyzerMode)mode;
            GasID = gasID;
            Range = range;
        }
    }

    /// <summary>
    /// The mixer's desired state
    /// </summary>
    public enum DesiredMixState
    {
        /// <summary>
        /// Clear alarms and start mixing
        /// </summary>
        ClearAlarmsStartMixing = 1,
        /// <summary>
        /// Stop mixing
        /// </summary>
        StopMixing = 2,
        /// <summary>
        /// Clear alarms
        /// </summary>
        ClearAlarms = 3,
        /// <summary>
        /// Quiet alarms
        /// </summary>
        QuietAlarms = 4,
        /// <summary>
        /// Go into service mode
        /// </summary>
        EnterServiceMode = 5
    }

    /// <summary>
    /// Provides functionality around <see cref="DesiredMixState"/>
    /// </summary>
    public static class DesiredMixStateUtil
    {
        /// <summary>
        /// This table, not the enum's own numbers, sets the wire values, so a new DesiredMixState
        /// member needs an entry here or Value and From throw for it.
        /// </summary>
        private static readonly ImmutableList<(DesiredMixState DesiredMixState, int Value)> Values = ImmutableList.ToImmutableList<(DesiredMixState, int)>(new[]{
            (DesiredMixState.ClearAlarmsStartMixing, 1),
            (DesiredMixState.StopMixing, 2),
            (DesiredMixState.ClearAlarms, 3),
            (DesiredMixState.QuietAlarms, 4),
            (DesiredMixState.EnterServiceMode, 5)});

        /// <summary>
        /// Convert a <see cref="DesiredMixState"/> to its corresponding int
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int Value(this DesiredMixState source) => Values.ValueByKey(source).RequireValue($"Unexpected {nameof(DesiredMixState)} value ({source}).");

        /// <summary>
        /// Convert an int to its corresponding <see cref="DesiredMixState"/>
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static DesiredMixState From(int source) => Values.KeyByValue(source).RequireValue($"Failed to convert int ({source}) to {nameof(DesiredMixState)}.");
    }

    /// <summary>
    /// The mixer's current state
    /// </summary>
    public enum CurrentMixState
    {
        /// <summary>
        /// Emergency motion off active
        /// </summary>
        EmergencyMotionOffActive = 0,
        /// <summary>
        /// Mixing stopped (invalid config)
        /// </summary>
        MixingStoppedInvalidConfig = 1,
        /// <summary>
        /// Mixing in-progress
        /// </summary>
        MixingInProgress = 2,
        /// <summary>
        /// Mixing stopped (can be started)
        /// </summary>
        MixingStoppedCanBeStarted = 3,
        /// <summary>
        /// Alarms active (are quieted)
        /// </summary>
        AlarmsActiveAreQuieted = 4,
        /// <summary>
        /// Alarms active (are loud)
        /// </summary>
        AlarmsActiveAreLoud = 5
    }

    /// <summary>
    /// Provides functionality around <see cref="CurrentMixState"/>
    /// </summary>
    public static class CurrentMixStateUtil
    {
        /// <summary>
        /// CurrentMixState starts at 0 for emergency motion off. A new member with no entry here
        /// makes Value and From throw.
        /// </summary>
        private static readonly ImmutableList<(CurrentMixState CurrentMixState, int Value)> Values = ImmutableList.ToImmutableList<(CurrentMixState, int)>(new[]{
            (CurrentMixState.EmergencyMotionOffActive, 0),
            (CurrentMixState.MixingStoppedInvalidConfig, 1),
            (CurrentMixState.MixingInProgress, 2),
            (CurrentMixState.MixingStoppedCanBeStarted, 3),
            (CurrentMixState.AlarmsActiveAreQuieted, 4),
            (CurrentMixState.AlarmsActiveAreLoud, 5)});

        /// <summary>
        /// Convert a <see cref="CurrentMixState"/> to its corresponding int
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int Value(this CurrentMixState source) => Values.ValueByKey(source).RequireValue($"Unexpected {nameof(CurrentMixState)} value ({source}).");

        /// <summary>
        /// Convert an int to its corresponding <see cref="CurrentMixState"/>
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static CurrentMixState From(int source) => Values.KeyByValue(source).RequireValue($"Failed to convert int ({source}) to {nameof(CurrentMixState)}.");
    }

    /// <summary>
    /// Represents how a device connects to another device
    /// </summary>
    public abstract class PipingConnection : Structural
    {
    }

    /// <summary>
    /// Represents a cable connection from a feed source to a device
    /// </summary>
    public class FeedSourceToDeviceConnection : PipingConnection
    {
        /// <summary>
        /// The feed source ID
        /// </summary>
        public int FeedSource { get; }

        /// <summary>
        /// The device address
        /// </summary>
        public string Device { get; }

        /// <summary>
        /// Equality is on the feed source ID and the device address together.
        /// </summary>
        public override object Structure => (FeedSource, Device);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="feedSource"></param>
        /// <param name="device"></param>
        public FeedSourceToDeviceConnection(int feedSource, string device)
        {
            FeedSource = feedSource;
            Device = device;
        }
    }

    /// <summary>
    /// Represents a cable connection from a device to another device
    /// </summary>
    public class DeviceToDeviceConnection : PipingConnection
    {
        /// <summary>
        /// The piping source device address
        /// </summary>
        public string DeviceSource { get; }

        /// <summary>
        /// The piping sink device address
        /// </summary>
        public string DeviceSink { get; }

        /// <summary>
        /// Order matters: a source-to-sink pair is not equal to the reversed pair.
        /// </summary>
        public override object Structure => (DeviceSource, DeviceSink);

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="deviceSource"></param>
        /// <param name="deviceSink"></param>
        public DeviceToDeviceConnection(string deviceSource, string deviceSink)
        {
            DeviceSource = deviceSource;
            DeviceSink = deviceSink;
        }
    }

    /// <summary>
    /// Represents a cable connection from a device to the mix module
    /// </summary>
    public class DeviceToMixModuleConnection : PipingConnection
    {
        /// <summary>
        /// The device address
        /// </summary>
        public string Device { get; }

        /// <summary>
        /// Equality is on the device address alone.
        /// </summary>
        public override object Structure => Device;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="device"></param>
        public DeviceToMixModuleConnection(string device)
        {
            Device = device;
        }
    }

}
