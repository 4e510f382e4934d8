using System;
using System.Linq;

namespace Cyvira.Core.Data.ControlOptimization
{
    /// <summary>
    /// Represents a overall optimization result analysis merged with the optimization output itself
    /// </summary>
    public class OptimizationResult
    {
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="resultId"></param>
        /// <param name="deviceGuid"></param>
        /// <param name="result"></param>
        /// <param name="speedMode"></param>
        /// <param name="duration"></param>
        /// <param name="performanceResults"></param>
        /// <param name="processVarUnit"></param>
        /// <param name="analysisTimestamp"></param>
        /// <param name="asFoundPGain"></param>
        /// <param name="asFoundIGain"></param>
        /// <param name="asFoundDGain"></param>
        /// <param name="targetTimeConstant"></param>
        public OptimizationResult(Guid resultId, Guid deviceGuid, RunResult result, SpeedMode speedMode, TimeSpan duration, PerformanceResults performanceResults, string processVarUnit, DateTime? analysisTimestamp = default(DateTime?), int asFoundPGain = default(int), int asFoundIGain = default(int), int asFoundDGain = default(int), int targetTimeConstant = default(int))
        {
            // The ResultId argument becomes ID.
            ID = resultId;
            DeviceGuid = deviceGuid;
            Result = result;
            SpeedMode = speedMode;
            Performance = performanceResults;
            Duration = duration;
            ProcessVariableUnit = processVarUnit;
            AsFoundPGain = asFoundPGain;
            AsFoundIGain = asFoundIGain;
            AsFoundDGain = asFoundDGain;
            TargetTimeConstant = targetTimeConstant;
            // When no timestamp is given, the local time at construction is used, so a rebuilt
            // result gets a new timestamp unless the stored one is passed in.
            Timestamp = analysisTimestamp ?? DateTime.Now;
        }

        /// <summary>
        /// Identity guid
        /// </summary>
        public Guid ID { get; }

        /// <summary>
        /// The source device guid
        /// </summary>
        public Guid DeviceGuid { get; }

        /// <summary>
        /// The result of running the optimization
        /// </summary>
        public RunResult Result { get; }

        /// <summary>
        /// The optimization speed mode
        /// </summary>
        public SpeedMode SpeedMode { get; }

        /// <summary>
        /// The actual performance metrics from controlling
        /// </summary>
        public PerformanceResults Performance { get; }

        /// <summary>
        /// The ending timestamp for a run
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// The duration of the entire optimization (e.g. the time to set the graph + run it)
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// The process variable unit of the sensor (e.g. "psia")
        /// </summary>
        public string ProcessVariableUnit { get; }

        /// <summary>
        /// Shown in TitleFriendly only when SpeedMode is Slowest, with an ms suffix.
        /// </summary>
        public int TargetTimeConstant { get; }

        /// <summary>
        /// The PGain before optimization was run
        /// </summary>
        public int AsFoundPGain { get; }

        /// <summary>
        /// The IGain before optimization was run
        /// </summary>
        public int AsFoundIGain { get; }

        /// <summary>
        /// The DGain before optimization was run
        /// </summary>
        public int AsFoundDGain { get; }

        /// <summary>
        /// Whether to consider this result succeeded
        /// </summary>
        public bool Successful => Result == RunResult.Successful;

        /// <summary>
        /// The friendlier run timestamp
        /// </summary>
        public string TimestampFull => Timestamp.ToString("ddd, MMM dd yyyy h:mm:ss tt");

        /// <summary>
        /// The shorter run time value (mm:ss)
        /// </summary>
        public string DurationShort => Duration.ToString("mm\\:ss");

        /// <summary>
        /// The friendly title text for the runresult
        /// </summary>
        public string TitleFriendly => Result == RunResult.Successful ? $"Optimized for {string.Concat(SpeedMode.ToString().Select(x => char.IsUpper(x) ? $" {x}" : $"{x}".ToString())).TrimStart(' ')}{(SpeedMode == SpeedMode.TargetTimeConstant ? $": {TargetTimeConstant}ms" : "")}" : "Optimization failed";

        /// <summary>
        /// The friendly status kind string
        /// </summary>
        public string ResultFriendly => string.Concat(Result.ToString().Select(x => char.IsUpper(x) ? $" {x}" : $"{x}".ToString())).TrimStart(' ');
    }

    /// <summary>
    /// Process control characteristics
    /// </summary>
    public class ControlCharacteristics
    {
        /// <summary>
        /// Note that the parameter order (delay first) differs from the order used by the
        /// PerformanceResults and ResponseAnalysis constructors (overshoot first).
        /// </summary>
        public ControlCharacteristics(double delay, double constant, double rise, double bandwidth, double overshoot, double noise)
        {
            Delay = delay;
            Constant = constant;
            Rise = rise;
            Bandwidth = bandwidth;
            Overshoot = overshoot;
            Noise = noise;
        }

        /// <summary>
        /// The values are stored as given, with no range checks.
        /// </summary>
        public double Delay { get; }

        public double Constant { get; }

        public double Rise { get; }

        public double Bandwidth { get; }

        public double Overshoot { get; }

        public double Noise { get; }
    }

    /// <summary>
    /// Represents the individual control statistics for the <see cref="OptimizationResult"/>
    /// </summary>
    public class PerformanceResults
    {
        /// <summary>
        /// The characteristics object is stored by reference.
        /// </summary>
        public PerformanceResults(int valve, int upOrDown, int statisticId, Algorithm algorithm, int pGain, int iGain, int dGain, ControlCharacteristics characteristics, double finalValue, double finalValveDrive)
        {
            Valve = valve;
            UpOrDown = upOrDown;
            StatisticID = statisticId;
            Algorithm = algorithm;
            PGain = pGain;
            IGain = iGain;
            DGain = dGain;
            Characteristics = characteristics;
            FinalProcessVariableValue = finalValue;
            FinalValveDrive = finalValveDrive;
        }

        /// <summary>
        /// This overload takes overshoot first and reorders the values into ControlCharacteristics,
        /// which expects delay first; keep the named order when editing either overload.
        /// </summary>
        public PerformanceResults(int valve, int upOrDown, int statisticId, Algorithm algorithm, int pGain, int iGain, int dGain, 
            double overshoot, double delay, double constant, double rise, double bandwidth, double noise, double finalValue, double finalValveDrive)
            : this(valve, upOrDown, statisticId, algorithm, pGain, iGain, dGain, new ControlCharacteristics(delay, constant, rise, bandwidth, overshoot, noise), finalValue, finalValveDrive)
        {
        }

        /// <summary>
        /// 0: A, 1: B, 2: C
        /// </summary>
        public int Valve { get; }

        /// <summary>
        /// 0: Up, otherwise: Down
        /// </summary>
        public int UpOrDown { get; }

        /// <summary>
        /// The valve direction as a friendly string
        /// </summary>
        public string ValveDirection => UpOrDown != 0 ? "Down" : "Up";

        /// <summary>
        /// The <see cref="FeatureProperties.Statistics"/> ID corresponding to the process variable
        /// </summary>
        public int StatisticID { get; }

        /// <summary>
        /// The friendly process variable name
        /// </summary>
        public string StatisticName => FeatureProperties.Statistics.Find(StatisticID).Name.Replace("Setpoint", "");

        /// <summary>
        /// The PID algorithm employed
        /// </summary>
        public Algorithm Algorithm { get; }

        /// <summary>
        /// Any Algorithm value not listed in the switch yields "Unknown" rather than throwing.
        /// </summary>
        public string AlgorithmName
        {
            get
            {
                switch (Algorithm)
                {
                    case Algorithm.Automatic: return "Automatic";
                    case Algorithm.ForcePDF: return "PDF";
                    case Algorithm.ForcePD2I: return "PD2I";
                    default:
                        return "Unknown";
                }
            }
        }

        /// <summary>
        /// The proportional gain value
        /// </summary>
        public int PGain { get; }

        /// <summary>
        /// The integral gain value
        /// </summary>
        public int IGain { get; }

        /// <summary>
        /// The derivative gain value
        /// </summary>
        public int DGain { get; }

        /// <summary>
        /// Last process variable value
        /// </summary>
        public double FinalProcessVariableValue { get; }

        /// <summary>
        /// Last valve drive
        /// </summary>
        public double FinalValveDrive { get; }

        /// <summary>
        /// Process control characteristics
        /// </summary>
        public ControlCharacteristics Characteristics { get; }
    }
}
