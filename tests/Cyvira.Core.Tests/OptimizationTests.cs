/*
 * Drives the control optimisation commands of a simulated device "C". The test writes each result
 * into the device's OptimizationHistory or ResponseAnalysisHistory itself. A new Device and ID are
 * built for each test, while the simulator is shared. The tests check the outcome of a full run,
 * that an abort stops the command traffic, and how the response analysis chains setpoints and
 * formats numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Xunit;

namespace Cyvira.Core.Tests
{
    public class OptimizationSimulator : SimulatorFixture
    {
        public OptimizationSimulator() : base("C:cyvira") { }
    }

    // Drives Commands.ControlOptimization as the control optimisation dialog's view model would, keeping results in the device's history.
    public class OptimizationTests : IClassFixture<OptimizationSimulator>
    {
        readonly Unique<Device> Unique;
        readonly Commands.ControlOptimization Optimization;

        public OptimizationTests(OptimizationSimulator sim)
        {
            Unique = new Unique<Device>(Guid.NewGuid(), new Device(default, "C", new ModbusConnection(sim.PortName, 19200)));
            Optimization = Unique.Value.Control.Optimization;
        }

        [Fact]
        public async Task OptimizationRunReturnsResultIntoDeviceHistory()
        {
            var device = Unique.Value;
            Assert.True(await device.Control.IsOptimizationSupported.Run());
            var config = await Optimization.Config.Run(new RunConfig(SpeedMode.TargetTimeConstant, Algorithm.Automatic, 400));
            var maxFlow = await Optimization.MaximumFlow.Run();
            var setpoint = await device.Control.ReadSetpoint.Run();
            // Register 21 is read before and after the run; the run is expected to change it, and
            // Performance.PGain must match the new value.
            var asFoundP = (await device.Registers.Read.Run(21)).Value;
            var started = DateTime.Now;

            // Subscribing before BeginAsync ensures the final non-Active result cannot be missed.
            var finished = Optimization.Run.Results.FirstAsync(x => x.status != RunStatus.Active).ToTask();
            var begun = await Optimization.Run.Run(RunAction.BeginAsync);
            Assert.Equal((RunStatus.Active, RunResult.InProgress), (begun.status, begun.result));
            Assert.NotNull(begun.guid);
            var (_, result, _) = await finished.WaitAsync(TimeSpan.FromSeconds(20));
            var performance = await Optimization.GetLastResults.Run((1, setpoint.Info.Statistic.ID));
            // RequireValue fails the test if the maximum flow has no unit.
            device.OptimizationHistory = device.OptimizationHistory.Add(new OptimizationResult(begun.guid.Value, Unique.ID, result, config.SpeedMode, DateTime.Now - started, performance, maxFlow.Info.Unit.RequireValue("unit").Name, asFoundPGain: asFoundP, targetTimeConstant: config.GoalTimeMsec));

            var entry = device.OptimizationHistory.Last();
            Assert.Equal((RunResult.Successful, SpeedMode.TargetTimeConstant, 400), (entry.Result, entry.SpeedMode, entry.TargetTimeConstant));
            Assert.Equal((await device.Registers.Read.Run(21)).Value, entry.Performance.PGain);
            Assert.NotEqual(entry.AsFoundPGain, entry.Performance.PGain);
        }

        [Fact]
        public async Task AbortEndsRunAndStatusPolling()
        {
            var sent = new List<string>();
            using var _ = Unique.Value.Connection.OnWriteLine.Subscribe(sent.Add);
            // Waiting for this command on the wire makes the abort arrive after polling has
            // started.
            var polled = Unique.Value.Connection.OnWriteLine.FirstAsync(x => x == "C LCTR\r").ToTask();
            await Optimization.Run.Run(RunAction.BeginAsync);
            await polled.WaitAsync(TimeSpan.FromSeconds(10));
            var aborted = await Optimization.Run.Run(RunAction.RequestAbort);
            Assert.Equal((RunStatus.Inactive, RunResult.Aborted, (Guid?)null), aborted);

            // After a 300 ms settle, no write may appear in the next 300 ms, which shows that
            // polling stopped.
            await Task.Delay(300);
            var count = sent.Count;
            await Task.Delay(300);
            Assert.Equal(count, sent.Count);
        }

        [Fact]
        public async Task ResponseAnalysisReportsStepFromPresentSetpoint()
        {
            var device = Unique.Value;
            var executing = new List<bool>();
            using var _ = Optimization.ControlResponseAnalysisExecuting.Subscribe(executing.Add);
            var before = (await device.Control.ReadSetpoint.Run()).Value.RequireValue("setpoint");

            var first = await Optimization.AnalyzeControlResponse.Run((10.0, Option.Some(1)));
            var second = await Optimization.AnalyzeControlResponse.Run((5.0, Option.None<int>()));
            foreach (var analysis in new[] { first, second })
            {
                device.ResponseAnalysisHistory = device.ResponseAnalysisHistory.Add(new ResponseAnalysisResult(Guid.NewGuid(), Unique.ID, analysis));
            }

            // Each analysis sets the executing flag true and then false, so two analyses give four
            // entries.
            Assert.Equal(new[] { true, false, true, false }, executing);
            // The second step starts from the first one's target of 10.0, and an omitted
            // collection time comes back as 2 seconds.
            Assert.Equal(new[] { (before, 10.0, 1), (10.0, 5.0, 2) }, device.ResponseAnalysisHistory.Select(x => (x.SetpointStart, x.SetpointTarget, x.CollectionTimeSeconds)));
            Assert.All(device.ResponseAnalysisHistory, x =>
            {
                Assert.Equal((ResponseAnalysisTermination.Normal, false, "SLPM"), (x.Termination, x.ResultsUncertain, x.SetpointUnitName));
                Assert.True(x.Characteristics.Constant > 0 && x.Characteristics.Rise > x.Characteristics.Constant);
            });

            // Under a comma-decimal culture the step target still goes out with a point.
            var sent = new List<string>();
            using var sentSub = device.Connection.OnWriteLine.Subscribe(sent.Add);
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            await Optimization.AnalyzeControlResponse.Run((2.5, Option.Some(1)));
            // Under de-DE the target must still go out as "2.5", not "2,5".
            Assert.Contains("C LCRC 2.5 1\r", sent);
        }
    }
}
