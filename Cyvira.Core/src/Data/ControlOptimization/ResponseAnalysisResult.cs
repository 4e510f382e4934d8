/*
 * Immutable record of one response analysis for a device. It is built either from separate values
 * or by copying a ResponseAnalysis. Besides the stored values, it derives display text: a
 * formatted timestamp, a title from the start and target setpoints, and the Notes value split into
 * readable lines. ResultsUncertain reports whether any note is present.
 */
using System;
using System.Linq;

using Cyvira.Core.Util;
namespace Cyvira.Core.Data.ControlOptimization
{
    /// <summary>
    /// Stores any result of the ResponseAnalysis tests for long-term storage.
    /// </summary>
    public class ResponseAnalysisResult
    {
        /// <summary>
        /// The ID of this result.
        /// </summary>
        public Guid ID { get; }
        public Guid DeviceGuid { get; }
        /// <summary>
        /// The number of seconds it was required to collect.
        /// </summary>
        public int CollectionTimeSeconds { get; }
        public double SetpointStart { get; }
        public double SetpointTarget { get; }
        public string SetpointUnitName { get; }
        public ResponseAnalysisTermination Termination { get; }
        public ResponseAnalysisNotes Notes { get; }
        public ControlCharacteristics Characteristics { get; }
        public DateTime Timestamp { get; }
        /// <summary>
        /// This is true for any Notes value other than ResponseAnalysisNotes.None.
        /// </summary>
        public bool ResultsUncertain => Notes != ResponseAnalysisNotes.None;
        /// <summary>
        /// Gives the abbreviated day and month names, a two-digit day, a four-digit year, and
        /// 12-hour time with an AM/PM designator, all formatted with the current culture.
        /// </summary>
        public string TimestampFull => Timestamp
              .ToString("ddd, MMM dd yyyy h:mm:ss tt");
        /// <summary>
        /// Both setpoints go through ToStringFull, followed by the unit name once at the end.
        /// </summary>
        public string TitleFriendly => $"From {SetpointStart.ToStringFull()} to {SetpointTarget.ToStringFull()} {SetpointUnitName}";
        /// <summary>
        /// Notes.ToString() is split on commas. In each part a space is put before every capital
        /// letter, and leading spaces are trimmed, so a part like " AbcDef" becomes "Abc Def". Each
        /// part goes on its own line.
        /// </summary>
        public string NotesFriendly => string.Join(Environment.NewLine, Notes.ToString()
              .Split(',')
              .Select(x => string.Concat(x.Select(y => char.IsUpper(y) ? $" {y.ToString()}" : y.ToString())).TrimStart(' ')));
        /// <summary>
        /// When omitted, setpointStart and setpointTarget default to 0 and collectionTimeSeconds
        /// defaults to 2.
        /// </summary>
        public ResponseAnalysisResult(Guid resultId,
                                     Guid deviceGuid,
                                     ResponseAnalysisTermination termination,
                                     ResponseAnalysisNotes notes,
                                     ControlCharacteristics characteristics,
                                     string setpointUnitName,
                                     double setpointStart = 0,
                                     double setpointTarget = 0,
                                     int collectionTimeSeconds = 2,
                                     DateTime? analysisTimestamp = null)
        {
            ID = resultId;
            DeviceGuid = deviceGuid;
            CollectionTimeSeconds = collectionTimeSeconds;
            SetpointStart = setpointStart;
            SetpointTarget = setpointTarget;
            SetpointUnitName = setpointUnitName;
            Termination = termination;
            Notes = notes;
            Characteristics = characteristics;
            // A null analysisTimestamp is replaced by the local time at construction.
            Timestamp = analysisTimestamp ?? DateTime.Now;
        }

        /// <summary>
        /// Initializes a new ResponseAnalysisResult out of the provided analysis.
        /// </summary>
        /// <param name="resultId">An id for the new result to be stored.</param>
        /// <param name="analysis">The response analysis to be stored.</param>
        public ResponseAnalysisResult(Guid resultId,
                                     Guid deviceGuid,
                                     ResponseAnalysis analysis)
        {
            // Every value is copied from analysis, including its Timestamp, so the result keeps
            // the analysis time rather than the time it was stored.
            ID = resultId;
            DeviceGuid = deviceGuid;
            CollectionTimeSeconds = analysis.CollectionTimeSeconds;
            SetpointStart = analysis.SetpointStart;
            SetpointTarget = analysis.SetpointTarget;
            SetpointUnitName = analysis.SetpointUnitName;
            Termination = analysis.Termination;
            Notes = analysis.Notes;
            Characteristics = analysis.Characteristics;
            Timestamp = analysis.Timestamp;
        }
    }
}
