/*
 * Drives control optimisation and step-response analysis for one device. The commands start an
 * optimisation run, pause, resume or abort it, or run a response check, and every body goes
 * through Try so failures appear as message boxes. While Running is true, the device's measurement
 * reads are plotted into the setpoint and flow series against time since Started, and
 * OnOptimizationStarted/Stopped mark that window. Finished results are appended to the device's
 * immutable history lists, announced by name and saved through the manager. Dispose ends the two
 * subscriptions made in the constructor.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using SciChart.Charting.Model.DataSeries;

namespace FlowVision.ViewModels
{
    /// <summary>
    /// Runs a Cyvira device's control optimisation and response analysis and keeps their results
    /// in the device's history.
    /// </summary>
    public class ControlOptimizationViewModel : INotifyPropertyChanged, IDisposable
    {
        readonly AppManagerFV Manager;
        readonly Unique<Device> Unique;
        readonly ControlOptimization Optimization;
        readonly CompositeDisposable Subscriptions;
        readonly Subject<Unit> _OnOptimizationStarted = new Subject<Unit>();
        readonly Subject<Unit> _OnOptimizationStopped = new Subject<Unit>();
        /// <summary>
        /// True only between a successful begin and the end of RunOptimization; gates chart
        /// plotting.
        /// </summary>
        bool Running;
        DateTime Started;
        string _Status = "";
        string _CheckStatus = "";
        string _MaxFlowRate = "";

        public ControlOptimizationViewModel(AppManagerFV manager, Unique<Device> unique)
        {
            Manager = manager;
            Unique = unique;
            Optimization = unique.Value.Control.Optimization;

            Optimize = new RelayCommand(RunOptimization);
            Pause = new RelayCommand(() => Send(RunAction.RequestPause));
            Resume = new RelayCommand(() => Send(RunAction.RequestResume));
            Abort = new RelayCommand(() => Send(RunAction.RequestAbort));
            CheckResponse = new RelayCommand(RunCheckResponse);

            Subscriptions = new CompositeDisposable(
                // While a run is active the device's status loop reads the setpoint statistic first
                // and the flow statistic last.
                unique.Value.Measurement.Read.Results.ObserveOnWPF().Subscribe(values =>
                {
                    // Reads arriving outside a run, or not holding exactly four values, are
                    // ignored.
                    if (!Running || values.Count != 4)
                    {
                        return;
                    }
                    // X is the elapsed time since Started, e.g. a read 3.5 s after the start is
                    // plotted at 00:00:03.5.
                    LatestChartPoint = DateTime.Now - Started;
                    if (values[0].Value.HasValueRaw(out var setpoint)) { SetpointSeries.Append(LatestChartPoint, Convert.ToDouble(setpoint)); }
                    if (values[3].Value.HasValueRaw(out var flow)) { FlowSeries.Append(LatestChartPoint, Convert.ToDouble(flow)); }
                }),
                Optimization.Run.Results.ObserveOnWPF().Subscribe(x => Status = $"{x.status}: {x.result}"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IObservable<Unit> OnOptimizationStarted => _OnOptimizationStarted.AsObservable();
        public IObservable<Unit> OnOptimizationStopped => _OnOptimizationStopped.AsObservable();
        public TimeSpan LatestChartPoint { get; private set; }
        public XyDataSeries<TimeSpan, double> SetpointSeries { get; } = new XyDataSeries<TimeSpan, double> { SeriesName = "Setpoint" };
        public XyDataSeries<TimeSpan, double> FlowSeries { get; } = new XyDataSeries<TimeSpan, double> { SeriesName = "Flow" };

        public SpeedMode[] SpeedModes { get; } = Enum.GetValues<SpeedMode>();
        public Algorithm[] Algorithms { get; } = Enum.GetValues<Algorithm>();
        public SpeedMode SpeedMode { get; set; } = SpeedMode.ResponseSpeed;
        public Algorithm Algorithm { get; set; } = Algorithm.Automatic;
        public string TargetTimeConstant { get; set; }
        /// <summary>
        /// The setter is public and notifies because RunOptimization writes the device's reply back
        /// into this box.
        /// </summary>
        public string MaxFlowRate { get => _MaxFlowRate; set { _MaxFlowRate = value; Changed(nameof(MaxFlowRate)); } }
        public string Status { get => _Status; private set { _Status = value; Changed(nameof(Status)); } }

        public string CheckStartingSetpoint { get; set; }
        public string CheckTargetSetpoint { get; set; }
        public string CheckCollectionTime { get; set; }
        public string CheckStatus { get => _CheckStatus; private set { _CheckStatus = value; Changed(nameof(CheckStatus)); } }

        public ImmutableList<OptimizationResult> OptimizationHistory => Unique.Value.OptimizationHistory;
        public ImmutableList<ResponseAnalysisResult> ResponseAnalysisHistory => Unique.Value.ResponseAnalysisHistory;

        public ICommand Optimize { get; }
        public ICommand Pause { get; }
        public ICommand Resume { get; }
        public ICommand Abort { get; }
        public ICommand CheckResponse { get; }

        async Task RunOptimization()
        {
            var device = Unique.Value;
            await Try("Failed to optimize control.", async () =>
            {
                // Checked first, so an unsupported device gets a clear message instead of a
                // failure from a later command.
                if (!await device.Control.IsOptimizationSupported.Run())
                {
                    Manager.MessageManager.ShowOK("This device does not support control optimization.", "Message");
                    return;
                }
                // goal stays 0 unless the mode is TargetTimeConstant; in that mode "250" gives
                // 250, while "0", "-5" or non-numeric text is rejected.
                var goal = 0;
                if (SpeedMode == SpeedMode.TargetTimeConstant && (!TargetTimeConstant.ParseInt().HasValue(out goal) || goal <= 0))
                {
                    Manager.MessageManager.ShowOK("Target time constant must be a positive whole number of milliseconds.", "Message");
                    return;
                }

                // The reply's SpeedMode and GoalTimeMsec are what get recorded later, not the
                // values typed in the dialog.
                var config = await Optimization.Config.Run(new RunConfig(SpeedMode, Algorithm, goal));
                // A number in the box is sent as the maximum flow; anything else just reads the
                // current value. The reply then refreshes the box, which is left empty when the
                // reply has no value.
                var maxFlow = MaxFlowRate.ParseDouble().HasValue(out var flow) ? await Optimization.MaximumFlow.Run(flow) : await Optimization.MaximumFlow.Run();
                MaxFlowRate = maxFlow.Value.HasValue(out var max) ? max.ToString() : "";
                // Read before the run; its statistic ID selects the performance results and its
                // unit name goes into the history entry.
                var setpoint = await device.Control.ReadSetpoint.Run();
                var (p, d, i) = (await device.PID.Read.Run()) switch { PDDI x => (x.P, x.D, x.I), PDF x => (x.P, x.D, 0), _ => (0, 0, 0) };

                // Chart and clock are reset before the begin request so the first plotted point
                // lands near zero.
                SetpointSeries.Clear();
                FlowSeries.Clear();
                Started = DateTime.Now;
                LatestChartPoint = TimeSpan.Zero;
                // Listened to before the run begins, so a quick finish is not missed; Results replays
                // the last status, so an earlier run's end is skipped until this run shows Active.
                var finished = Optimization.Run.Results.SkipWhile(x => x.status != RunStatus.Active).FirstAsync(x => x.status != RunStatus.Active).ToTask();
                // The begin reply's status decides below whether to wait for the run to end or use
                // this reply as the outcome.
                var begun = await Optimization.Run.Run(RunAction.BeginAsync);
                // Set only after begin succeeds; if Run throws, Running stays false and the
                // finally block is never entered.
                Running = true;
                _OnOptimizationStarted.OnNext(Unit.Default);
                try
                {
                    // The status loop keeps the run result current until the device leaves Active.
                    var (_, result, _) = begun.status == RunStatus.Active ? await finished : begun;
                    // Performance is fetched only for a Successful result; every other result is
                    // stored with null performance.
                    var performance = result == RunResult.Successful ? await Optimization.GetLastResults.Run((1, setpoint.Info.Statistic.ID)) : null;
                    // When the begin reply carries no guid, a fresh one is used; duration is wall
                    // time from Started to now.
                    device.OptimizationHistory = device.OptimizationHistory.Add(new OptimizationResult(begun.guid ?? Guid.NewGuid(), Unique.ID, result, config.SpeedMode, DateTime.Now - Started, performance,
                        setpoint.Info.Unit.HasValue(out var unit) ? unit.Name : "", asFoundPGain: p, asFoundIGain: i, asFoundDGain: d, targetTimeConstant: config.GoalTimeMsec));
                    // The history is a new immutable list on the device, so the property is
                    // re-announced for bindings to pick it up.
                    Changed(nameof(OptimizationHistory));
                    await Manager.SaveDevices();
                }
                finally
                {
                    // Runs even when waiting, fetching or saving throws, so plotting stops and
                    // Stopped fires; the exception then reaches Try.
                    Running = false;
                    _OnOptimizationStopped.OnNext(Unit.Default);
                }
            });
        }

        async Task RunCheckResponse()
        {
            var device = Unique.Value;
            await Try("Failed to check control response.", async () =>
            {
                // Only the target is required; a non-numeric target stops before anything is sent
                // to the device.
                if (!CheckTargetSetpoint.ParseDouble().HasValue(out var target))
                {
                    Manager.MessageManager.ShowOK("Target setpoint must be a number.", "Message");
                    return;
                }
                // May be empty; it is passed to the analysis as is.
                var seconds = CheckCollectionTime.ParseInt();
                CheckStatus = "Running...";
                // The step starts from the present setpoint, so a given start is set and settled first.
                if (CheckStartingSetpoint.ParseDouble().HasValue(out var start))
                {
                    await device.Control.WriteReadSetpoint(start);
                    // Settling uses the collection time when positive, otherwise 2 s: "5" waits 5
                    // s, while "" or "0" waits 2 s.
                    await Task.Delay(TimeSpan.FromSeconds(seconds.HasValue(out var s) && s > 0 ? s : 2));
                }
                var analysis = await Optimization.AnalyzeControlResponse.Run((target, seconds));
                // Each analysis is stored under a fresh guid with the device's ID.
                device.ResponseAnalysisHistory = device.ResponseAnalysisHistory.Add(new ResponseAnalysisResult(Guid.NewGuid(), Unique.ID, analysis));
                // Replaces "Running..." with the analysis termination reason.
                CheckStatus = analysis.Termination.ToString();
                Changed(nameof(ResponseAnalysisHistory));
                await Manager.SaveDevices();
            });
        }

        async Task Send(RunAction action)
        {
            // Pause, resume and abort share this path; the message names the action, e.g. "Failed
            // to send RequestAbort."
            await Try($"Failed to send {action}.", async () => await Optimization.Run.Run(action));
        }

        async Task Try(string header, Func<Task> body)
        {
            // Catches every exception, so no command body throws out of RelayCommand's async void
            // Execute; the shown text combines the header with the exception's message.
            try
            {
                await body();
            }
            catch (Exception e)
            {
                Manager.MessageManager.ShowOK(e.CombinedMessage(header), "Message");
            }
        }

        void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void Dispose() => Subscriptions.Dispose();
    }
}
