using System;

namespace Cyvira.Core.Data.ControlOptimization
{
    /// <summary>
    /// Represents the analysis of an optimization
    /// </summary>
    public class ResponseAnalysis
    {
        /// <summary>
        /// The bandwidth is passed through in hertz. When no timestamp is given, the local time at
        /// construction is used. CollectionTimeSeconds defaults to 2, and the setpoints default to
        /// 0.
        /// </summary>
        public ResponseAnalysis(ResponseAnalysisTermination termination, ResponseAnalysisNotes notes, string setpointUnitName, double overshoot, double delay, double constant, double rise, double bandwidthHertz, double noise, DateTime? analysisTimestamp = default(DateTime?), double setpointStart = default(double), double setpointTarget = default(double), int collectionTimeSeconds = 2)
        {
            SetpointUnitName = setpointUnitName;
            Termination = termination;
            Notes = notes;
            // The arguments are reordered into the delay-first order that ControlCharacteristics
            // expects.
            Characteristics = new ControlCharacteristics(delay, constant, rise, bandwidthHertz, overshoot, noise);
            Timestamp = analysisTimestamp ?? DateTime.Now;
            SetpointStart = setpointStart;
            SetpointTarget = setpointTarget;
            CollectionTimeSeconds = collectionTimeSeconds;
        }

        /// <summary>
        /// The unit the setpoint is in, for display
        /// </summary>
        public string SetpointUnitName { get; }

        /// <summary>
        /// The termination state for the optimization
        /// </summary>
        public ResponseAnalysisTermination Termination { get; }

        /// <summary>
        /// Additional notes about the taliking of the anlysis
        /// </summary>
        public ResponseAnalysisNotes Notes { get; }

        /// <summary>
        /// Process control characteristics
        /// </summary>
        public ControlCharacteristics Characteristics { get; }

        /// <summary>
        /// The time the analysis was run
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// The initial starting point
        /// </summary>
        public double SetpointStart { get; }

        /// <summary>
        /// The step goal
        /// </summary>
        public double SetpointTarget { get; }

        /// <summary>
        /// Amount of additional data collection time
        /// </summary>
        public int CollectionTimeSeconds { get; }
    }
}
