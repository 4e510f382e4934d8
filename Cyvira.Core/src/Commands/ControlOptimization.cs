/*
 * Exposes a device's controller-optimization commands as query objects. Each one builds a text
 * command, sends it through Device.Transact and parses a space-separated reply whose first token
 * must match the device ID, ignoring case. Run starts, pauses or polls optimization, and it starts
 * or stops StatusLooper depending on whether the reply reports Active. While StatusLooper runs, it
 * reads the status measurements and polls Run with no action every 50 ms, so Run and the looper
 * drive each other. AnalyzeControlResponse reads the current setpoint before it asks the device to
 * step it, and it reports its busy state through an observable.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Data;
using System;
using Sprache;
using System.Linq;
using Cyvira.Core.Util;
using System.Collections.Immutable;
using Cyvira.Core.Data.ControlOptimization;

using Cyvira.Core.Timing;
using System.Threading;
using System.Reactive.Subjects;

namespace Cyvira.Core.Commands
{
    using static ParseUtil;

    public class ControlOptimization
    {
        /// <summary>
        /// The device that every query transacts with; its DeviceID is also the first token that
        /// each reply parser expects.
        /// </summary>
        readonly Device Device;

        // Start, pause or look at the current status of controller optimization.
        public OptionInputQuery<RunAction, (RunStatus status, RunResult result, Guid? guid)> Run { get; }

        // Read or set controller optimization configuration.
        public OptionInputQuery<RunConfig, RunConfig> Config { get; }

        /// <summary>
        /// Query MFC for maximum flow SP.
        /// </summary>
        public OptionInputQuery<double, Reading> MaximumFlow { get; }

        /// <summary>
        /// A repeating query/parse loop attempting to give visibility into the status of a device
        /// while it runs the optimization process.
        /// </summary>
        Looper StatusLooper;

        /// <summary>
        /// A query to ask what measurements should be collected in each step of the optimization process.
        /// </summary>
        public Query<ImmutableList<MeasurementInfo>> StatusMeasurements { get; }

        /// <summary>
        /// A query to ask what the results are of the last pass of control optimization process.
        /// </summary>
        public OptionInputQuery<(int valve, int statisticId), PerformanceResults> GetLastResults { get; }

        /// <summary>
        /// A query that moves the setpoint to the given value and analyzes the control response over the collection time.
        /// </summary>
        public InputQuery<(double set, Option<int> seconds), ResponseAnalysis> AnalyzeControlResponse { get; }

        /// <summary>
        /// Receives true when AnalyzeControlResponse begins and false once the device reply
        /// arrives, before that reply is parsed.
        /// </summary>
        Subject<bool> _controlResponseAnalysisExecuting = new Subject<bool>();
        /// <summary>
        /// Exposed only as IObservable, so subscribers can watch the state but cannot push values
        /// into it; being a plain Subject, it gives late subscribers no current value.
        /// </summary>
        public IObservable<bool> ControlResponseAnalysisExecuting => _controlResponseAnalysisExecuting;

        public ControlOptimization(Device _device)
        {
            Device = _device;
            // The lambda reads StatusLooper, which is assigned only at the end of the constructor;
            // the field is read only when the query is executed.
            Run = new OptionInputQuery<RunAction, (RunStatus, RunResult, Guid? guid)>(async (Option<RunAction> requestedAction) =>
            {
                Option<TransactSettings> settings = Option<TransactSettings>.None;
                // With no action, the bare command only asks for the current status and result.
                string cmd = $"LCTR";
                Guid? newId = default;
                if(requestedAction.HasValue(out var action))
                {
                    // The action is sent as its integer value, for example "LCTR 2" for an action
                    // whose value is 2.
                    cmd += $" {(int)action}";

                    if (action == RunAction.BeginSync || action == RunAction.RequestPause)
                    {
                        // BeginSync and RequestPause get a 10 second timeout; every other case,
                        // including a plain status poll, keeps the default settings.
                        settings = new TransactSettings(overrideTimeout: TimeSpan.FromSeconds(10));
                    }

                    // Only actions whose numeric value is above zero and below RequestPause get a
                    // fresh Guid; status polls and other actions return null in the guid slot.
                    if(action > 0 && action < RunAction.RequestPause)
                    {
                        newId = Guid.NewGuid();
                    }
                }

                // Expects "<id> <status> <result>", with both codes cast straight to their enums
                // without range checks.
                var valueParser =
                from _id in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                from status in ParseUtil.VisibleToken(Int)
                from result_ in ParseUtil.VisibleToken(Int)
                select (status: (RunStatus)status, result: (RunResult)result_);
                
                var response = await Device.Transact(cmd, settings);
                var result = valueParser.Parse(response);

                // Keeps the looper in step with the reported status: it starts on the first Active
                // reply and stops on the first reply that is not Active.
                if(result.status == RunStatus.Active && !StatusLooper.Running)
                {
                    StatusLooper.Start();
                }
                else if(result.status != RunStatus.Active && StatusLooper.Running)
                {
                    await StatusLooper.Stop();
                }
                return (result.status, result.result, newId);
            });

            StatusMeasurements = new Query<ImmutableList<MeasurementInfo>>(async () =>
            {
                var readSetpoint = await Device.Control.ReadSetpoint.ResultOrRun(3);

                // Always four entries: the setpoint's own statistic, the fixed statistics 2 and
                // 13, and 4 or 5 for volumetric or mass flow setpoints, with -1 for any other
                // category.
                var measurements = new[]
                {
                    new MeasurementInfo(readSetpoint.Info.Statistic),
                    new MeasurementInfo(2),
                    new MeasurementInfo(13),
                    new MeasurementInfo(readSetpoint.Info.Statistic.Category switch
                    {
                        Category.VolumetricFlow => 4,
                        Category.MassFlow => 5,
                        _ => -1
                    })
                }.ToImmutableList();
                return measurements;
            });

            Config = new OptionInputQuery<RunConfig, RunConfig>(async (Option<RunConfig> config) =>
            {
                string cmd = $"LCTCS";
                // Without a config the command only reads; with one it writes speed mode, goal
                // time in milliseconds and algorithm, in that order.
                if(config.HasValue(out var setConfig))
                {
                    cmd += $" {(int)setConfig.SpeedMode} {setConfig.GoalTimeMsec} {(int)setConfig.Algorithm}";
                }

                // The reply lists speed mode, goal time, then algorithm, but the RunConfig
                // constructor takes algorithm before goal time, so the order here must not be
                // copied blindly.
                var valueParser = 
                    from _id in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    from speedMode in ParseUtil.VisibleToken(Int)
                    from goalTimeMsec in ParseUtil.VisibleToken(Int)
                    from algorithm in ParseUtil.VisibleToken(Int)
                    select new RunConfig((SpeedMode)speedMode, (Algorithm)algorithm, goalTimeMsec);
                var response = await Device.Transact(cmd);
                return valueParser.Parse(response);
            });

            MaximumFlow = new OptionInputQuery<double, Reading>(async input =>
            {
                // Without input only "LCTCF" is sent, which reads the value; with input the value
                // is written in ToStringFull form.
                string cmd = $"LCTCF" + (input.HasValue(out double flow) ? $" {flow.ToStringFull()}" : "");
                // Parses a value and unit pair and reads the unit as a mass-flow unit.
                var scaleUnitParser = Measurement.ScaleUnitParser(Device.DeviceID, Category.MassFlow);

                var response = await Device.Transact(cmd);
                var (value, unit) = scaleUnitParser.Parse(response);
                
                // The reading is tagged with statistic 5 and whatever unit the device reported,
                // not with the current setpoint's unit.
                return new Reading(new MeasurementInfo(5, unit.ID), value);
            });

            AnalyzeControlResponse = new InputQuery<(double set, Option<int> seconds), ResponseAnalysis>(async input =>
            {
                _controlResponseAnalysisExecuting.OnNext(true);

                // Zero, negative or missing seconds fall back to 2; for example seconds = 7 gives
                // "LCRC <set> 7" with an 8 second timeout.
                int collectionTimeSeconds = 2;
                if (input.seconds.HasValue(out int seconds) && seconds > 0)
                {
                    collectionTimeSeconds = seconds;
                }

                string unitName = "";
                // Run is used rather than ResultOrRun, so a fresh setpoint read is taken; the
                // start value becomes 0 and the unit name stays empty when the reading lacks them.
                var readSetpoint = await Device.Control.ReadSetpoint.Run(3);
                if(readSetpoint.Info.Unit.HasValue(out UnitOfMeasure unit))
                {
                    unitName = unit.Name;
                }
                double start = readSetpoint.Value.HasValue(out double value) ? value : 0;

                string cmd = $"LCRC {input.set.ToStringFull()} {collectionTimeSeconds}";
                // The timeout is one second longer than the collection time, because the device
                // only replies after collecting.
                TransactSettings settings = new TransactSettings(TimeSpan.FromSeconds(collectionTimeSeconds + 1));

                // The select runs during Parse, so DateTime.Now records when the reply was parsed,
                // not when the command was sent; 0.0 is passed as a constant.
                var parser =
                    from _id in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    from termination in ParseUtil.VisibleToken(Int)
                    from notes in ParseUtil.VisibleToken(Int)
                    from overshoot in ParseUtil.VisibleToken(Double)
                    from delay in ParseUtil.VisibleToken(Double)
                    from timeConstant in ParseUtil.VisibleToken(Double)
                    from rise in ParseUtil.VisibleToken(Double)
                    from bandwidth in ParseUtil.VisibleToken(Double)
                    select new ResponseAnalysis((ResponseAnalysisTermination)termination, (ResponseAnalysisNotes)notes, unitName, overshoot, delay, timeConstant, rise, bandwidth, 0.0, DateTime.Now, start, input.set, collectionTimeSeconds);

                var response = await Device.Transact(cmd, settings);

                // Signalled before parsing, so a reply that fails to parse still clears the busy
                // state.
                _controlResponseAnalysisExecuting.OnNext(false);

                return parser.Parse(response);
            });

            GetLastResults = new OptionInputQuery<(int valve, int statisticId), PerformanceResults>(async input =>
            {
                // With no input, valve 1 and statistic 1 are queried.
                string cmd = input.HasValue(out var lgtp) ? $"QLGTP {lgtp.valve} {lgtp.statisticId}" : "QLGTP 1 1";
                // Sixteen tokens including the ID; overshoot arrives after bandwidth, but the
                // constructor takes it before delay.
                var valueParser =
                    from _id in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    from valve in ParseUtil.VisibleToken(Int)
                    from upOrDown in ParseUtil.VisibleToken(Int)
                    from statisticId in ParseUtil.VisibleToken(Int)
                    from algorithm in ParseUtil.VisibleToken(Int)
                    from pGain in ParseUtil.VisibleToken(Int)
                    from iGain in ParseUtil.VisibleToken(Int)
                    from dGain in ParseUtil.VisibleToken(Int)
                    from delay in ParseUtil.VisibleToken(Double)
                    from timeConstant in ParseUtil.VisibleToken(Double)
                    from rise in ParseUtil.VisibleToken(Double)
                    from bandwidth in ParseUtil.VisibleToken(Double)
                    from overshoot in ParseUtil.VisibleToken(Double)
                    from noise in ParseUtil.VisibleToken(Double)
                    from fpv in ParseUtil.VisibleToken(Double)
                    from fvd in ParseUtil.VisibleToken(Double)
                    select new PerformanceResults(valve, upOrDown, statisticId, (Algorithm)algorithm, pGain, iGain, dGain, overshoot, delay, timeConstant, rise, bandwidth, noise, fpv, fvd);

                var response = await Device.Transact(cmd);
                return valueParser.Parse(response);
            });

            // Polls every 50 ms while running: each pass reads the status measurements, then asks
            // Run for the status, which stops the looper once the status is no longer Active.
            StatusLooper = new Looper(async (CancellationToken token) =>
            {
                await Device.Measurement.Read.Run(await StatusMeasurements.ResultOrRun(3), 3);
                await Run.Run(Option<RunAction>.None, 3); // This loop is only run while active, so ask for the status with no action
            }, TimeSpan.FromMilliseconds(50));
        }
    }
}
