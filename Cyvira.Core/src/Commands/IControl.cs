/*
 * Declares the control command group: queries and writes for control type, setpoint and its
 * source, valve drive and its offset, totalizer batch and setpoint ramp rate, plus an Optimization
 * member.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands
{

    public interface IControl : ICommandGroup
    {
        Query<ControlType> ReadType { get; }
        Query<ImmutableList<ControlType>> ReadAvailableTypes { get; }
        Task<Reading> WriteReadSetpoint(double value);
        /// <summary>
        /// The two overloads take the setpoint either as a bare number or as a Reading, and both
        /// return a Reading.
        /// </summary>
        Task<Reading> WriteReadSetpoint(Reading reading);
        Query<Reading> ReadSetpoint { get; }
        Query<SetpointSource> ReadSetpointSource { get; }
        Task WriteType(ControlType value);
        Task WriteSetpointSource(SetpointSource setpointSource);
        Task<double> WriteReadValveDriveOffsetPercent(double value);
        Query<double> ReadValveDriveOffsetPercent { get; }
        Task<ControlType> WriteReadType(ControlType value);
        Query<Reading> ReadValveDriveSetpoint { get; }
        Query<bool> IsValveOverrideHold { get; }
        /// <summary>
        /// The second overload also takes a percentage and defaults overrideLoop to true, so a call
        /// that omits the flag overrides.
        /// </summary>
        Task SetValveDriveSetpoint(bool overrideLoop);
        Task SetValveDriveSetpoint(double valueAsPercent, bool overrideLoop = true);
        Query<Reading> ReadTotalizerBatch { get; }
        Query<bool> HasTotalizerBatch { get; }
        /// <summary>
        /// Yields a Reading paired with a separate unit of measure, while WriteSetpointMaxRampRate
        /// takes a single Reading.
        /// </summary>
        Query<(Reading, UnitOfMeasure)> ReadSetpointMaxRampRate { get; }
        Task WriteSetpointMaxRampRate(Reading reading);
        Task<Reading> WriteReadTotalizerBatch(double value);
        Query<ImmutableList<Named<SetpointSource>>> ReadAvailableSetpointSources { get; }
        Query<bool> IsOptimizationSupported { get; }
        ControlOptimization Optimization { get; }
    }

}
