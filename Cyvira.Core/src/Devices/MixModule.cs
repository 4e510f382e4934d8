using Cyvira.Core.Commands.GasMixing;
using Cyvira.Core.Data;
using static Cyvira.Core.Data.FeatureProperties;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Cyvira.Core.Devices {
    /// <summary>
    /// Represents a gas mixing module add on to an existing device.
    /// </summary>
    public class MixModule : IChange {
        private readonly Looper CommandPoller;

        /// <summary>
        /// An observable stream of MixModulePollingStatus.
        /// Observers are guaranteed to recieve the most recent status, even if they subscribe later on in time.
        /// </summary>
        public IObservable<MixModulePollingStatus> PollingStatus => _PollingStatus.OnTaskPool();
        private readonly ReplaySubject<MixModulePollingStatus> _PollingStatus = new(1);

        public Mix Mix { get; }
        public Analyzer Analyzer { get; }
        public MixComponent MixComponent { get; }
        public MixControl MixControl { get; }
        public MixAlarm MixAlarm { get; }

        /// <summary>
        /// The device that the mixing module is configured on.
        /// </summary>
        public Device Device { get; }

        /// <summary>
        /// Whether or not to force the device to utilized DYNAMIC mixing.
        /// Mix must be enabled on the device for dynamic mixing to occur.
        /// </summary>
        public bool ForceDynamicMixing {
            get => _ForceDynamicMixing.Value;
            set => _ForceDynamicMixing.Value = value;
        }
        public IObservable<bool> ForceDynamicMixingChanges => _ForceDynamicMixing.Values;
        private readonly Signal<bool> _ForceDynamicMixing = SignalUtil.Signal(false);

        /// <summary>
        /// Represents the gas mixing module that can be configured on an Cyvira device.
        /// </summary>
        /// <param name="device">The device to configure with a mixing module.</param>
        public MixModule(Device device) {
            Device = device;

            Mix = new(device);
            Analyzer = new(device);
            MixComponent = new(device);
            MixControl = new(device);
            MixAlarm = new(device);

            // Both enumerators cycle forever, so each poll continues where the last one stopped.
            var highPriorityCommand = HighPriorityCommands().Cycle().GetEnumerator();
            var lowPriorityCommand = LowPriorityCommands().Cycle().GetEnumerator();

            // Advances the cycling enumerator by one and runs the command it lands on.
            static async Task next(IEnumerator<Func<Task>> source) => await source.Also(x => x.MoveNext()).Current();

            CommandPoller = new(async _ => {
                try {
                    // All gas mixing commands need to be available for use on a single data polling cycle, however the device may poll
                    // the commands faster than we can read them. As a result, we can poll one command for every two cycles of the device reading
                    // alternating between the commands.
                    await Mix.Status.Run();

                    await next(highPriorityCommand);
                    await next(highPriorityCommand);

                    await next(lowPriorityCommand);
                    await next(lowPriorityCommand);
                    await next(lowPriorityCommand);

                    // The setting is read once so both checks below use the same value even if it
                    // changes mid-cycle.
                    var forceDynamicMixing = ForceDynamicMixing;
                    // The device toggle is written only when it disagrees with the forced setting,
                    // and the forced setting always wins.
                    var dynamicMixingToggle = await Mix.DynamicMixingToggle.Run();
                    if (forceDynamicMixing && !dynamicMixingToggle) {
                        await Mix.DynamicMixingToggle.Run(true);
                    }
                    if (!forceDynamicMixing && dynamicMixingToggle) {
                        await Mix.DynamicMixingToggle.Run(false);
                    }

                    _PollingStatus.OnNext(new MixModulePollingSuccess(this));
                } catch (Exception ex) {
                    // After a failure the loop waits 250 ms, slowing retries against a device that
                    // is not answering.
                    _PollingStatus.OnNext(new MixModulePollingError(this, ex));
                    await Task.Delay(250);
                }
            }, TimeSpan.FromMilliseconds(20));
        }

        /// <summary>
        /// Starts polling the device with Mix Module related commands once CommandPoller is initialized.
        /// </summary>
        public void StartPolling() => CommandPoller.Start();

        /// <summary>
        /// Stops polling the device with Mix Module related commands if CommandPoller is running.
        /// </summary>
        public async Task StopPolling() => await CommandPoller.Stop();

        /// <summary>
        /// This is placed in a separate method so it can be maintained more easily.
        /// The order the priority functions execute is not of the utmost importance,
        /// however ensuring commands are read that are frequently displayed is the major priority.
        /// Reading too many commands too often may cause timeouts, but if the timeouts are handled
        /// and polling can continue with no noticeable loss in device's operation, it is no issue.
        /// </summary>
        private IEnumerable<Func<Task>> HighPriorityCommands() => new Func<Task>[] {
            async () => await Mix.State.Run(),
            async () => await Mix.MinMaxFlow.Run(),
            async () => await Mix.DynamicMixingToggle.Run(),
            async () => await MixControl.ControlType.Run(),
            async () => await MixControl.Setpoint.Run(),
        };

        /// <summary>
        /// Because the device can't poll enough commands at once, we have a priority system to stagger our commands.
        /// For commands that need to be read more often for device operation (e.g. current composition, pressures) have high priority.
        /// For commands that don't need to be read synchronously, those reads can be staggered to occur only once or twice a cycle.
        /// </summary>
        private IEnumerable<Func<Task>> LowPriorityCommands() {
            // Fixed reads come first, followed by reads that depend on lists read earlier.
            var fixedLowPriorityCommands = new Func<Task>[] {
                async () => await MixControl.PossibleControlTypes.Run(),
                async () => await MixControl.MixFlowStartPressure.Run(),
                async () => await MixControl.MixFlowStopPressure.Run(),
                async () => await MixControl.MixFlowStopVolume.Run(),
                async () => await MixControl.StopMixingOnFlowStop.Run(),
                async () => await MixControl.ResetTotalizerOnFlowStop.Run(),
                async () => await Mix.GasTargets.Run(),
                async () => await MixControl.ReadPID.Run(),
                async () => await Device.Measurement.ReadBarometerPressure.Run(Units.Find(Category.Pressure, 10)),
                async () => await Mix.ScheduledTareIntervalMins.Run(),
                async () => await Mix.UFVMOTToleranceSecs.Run(),
                async () => await Mix.DeviceToDeviceBaudRate.Run(),
                async () => await MixAlarm.Toggle.Run(),
                async () => await MixAlarm.StandardVolume.Run(),
                async () => await MixComponent.Gases.Run(),
                async () => await MixComponent.FeedSources.Run(),
                async () => await MixComponent.Devices.Run(),
                async () => await MixComponent.PipingConnections.Run(),
                async () => await Device.ManufactureInfo.ReadModernVersion.Run()
            };
            foreach (var lowPriorityCommand in fixedLowPriorityCommands) { yield return lowPriorityCommand; }

            // The gas, feed source and device lists are read when this sequence is enumerated, so
            // entries that appear after a read only get their own commands in a later pass, if the
            // cycle re-enumerates the sequence.
            foreach (var gas in MixComponent.Gases.Result.Or(() => ImmutableList<Gas>.Empty)) {
                yield return async () => await MixAlarm.Limit.Run(gas);
            }

            foreach (var feedSource in MixComponent.FeedSources.Result.Or(() => ImmutableList<int>.Empty)) {
                // Each feed source adds five reads, and each mix device below adds three, so the
                // low-priority cycle grows with the mix configuration.
                yield return async () => await MixComponent.FeedSourceLabel.Run(feedSource);
                yield return async () => await MixComponent.FeedSourceComposition.Run(feedSource);
                yield return async () => await MixComponent.MinFeedPressure.Run(feedSource);
                yield return async () => await MixComponent.FeedSourceMaxFlow.Run(feedSource);
                yield return async () => await MixComponent.FeedSourceMaxFlowUnitWithID.Run(feedSource);
            }

            foreach (var deviceID in MixComponent.Devices.Result.Or(() => ImmutableList<string>.Empty)) {
                yield return async () => await MixComponent.DeviceLabel.Run(deviceID);
                yield return async () => await MixComponent.DeviceMinFlowPercentFS.Run(deviceID);
                yield return async () => await MixComponent.DeviceFullScaleFlow.Run(deviceID);
            }
        }

        /// <summary>
        /// Represents a property of the Changes API.
        /// </summary>
        public Changes Changes =>
            (new Changes().With(ForceDynamicMixingChanges)).With(Device.Changes.All()).With(CommandPoller.Changes.All());
    }
}
