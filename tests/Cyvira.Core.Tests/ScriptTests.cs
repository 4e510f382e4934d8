/*
 * Exercises scripts, custom values and user events against the shared app instance from TestApp,
 * adding variables named with a fresh GUID to its CustomValueManager. Each variable reference
 * looks its target up by ID in the manager's lists when resolved, so later updates to a variable
 * are seen by every value built on it. Scripts run through Run(token).Session.SubscribeAwait,
 * which passes each progress message to a callback; awaiting it waits for the run to finish, fail
 * or cancel. A second test class drives setpoints on a simulated device that it adds to the
 * DeviceManager and removes again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.UserEvents;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Xunit;

namespace Cyvira.Core.Tests
{
    // Scripts (delay, loop, conditional, display and custom-variable actions), custom values and
    // user events, run through the managers the app holds.
    public class ScriptTests
    {
        /// <summary>
        /// One app instance is shared by every test, so anything added to its managers stays there
        /// for later tests.
        /// </summary>
        private static readonly AppManagerCore App = TestApp.Instance;

        private static CustomValueManager Values => App.CustomValueManager;

        /// <summary>
        /// Adds a numeric variable named "n" plus 32 hex digits and casts the stored value back to
        /// the numeric type. The reference holds only the ID and finds the variable in
        /// CustomNumericVariables each time it is resolved.
        /// </summary>
        internal static async Task<(CustomNumericVariable Variable, CustomNumericVariableReference Reference)> Number(double initial)
        {
            var unique = await Values.Add(new CustomNumericVariable("n" + Guid.NewGuid().ToString("N"), initial));
            return ((CustomNumericVariable)unique.Value, new CustomNumericVariableReference(unique.ID,
                id => Values.CustomNumericVariables.TryFind(x => x.ID == id).Map(x => x.Value)));
        }

        /// <summary>
        /// Same as Number, for a condition variable named "c" plus a GUID and resolved through
        /// CustomConditionVariables.
        /// </summary>
        internal static async Task<(CustomConditionVariable Variable, CustomConditionVariableReference Reference)> Flag(bool initial)
        {
            var unique = await Values.Add(new CustomConditionVariable("c" + Guid.NewGuid().ToString("N"), initial));
            return ((CustomConditionVariable)unique.Value, new CustomConditionVariableReference(unique.ID,
                id => Values.CustomConditionVariables.TryFind(x => x.ID == id).Map(x => x.Value)));
        }

        /// <summary>
        /// Sets the variable to its own current value plus one, so a variable at 0 becomes 1 and is
        /// reported as "Set Numeric Variable &lt;name&gt; to 1".
        /// </summary>
        internal static ChangeCustomNumericVariableAction Increment(CustomNumericVariableReference variable) =>
            new ChangeCustomNumericVariableAction(variable, new BinaryMathValue(
                new CustomNumericVariableReferenceValue(variable), new ConstantNumericValue(1), BinaryMathOperator.Add));

        /// <summary>
        /// Polls up to 250 times, 20 ms apart (about 5 s), then asserts once more so that a timeout
        /// fails the test.
        /// </summary>
        private static async Task Until(Func<bool> done)
        {
            for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
            Assert.True(done());
        }

        [Fact]
        public async Task Script_RunsLoopDelayConditionalAndVariableActions_WithProgress()
        {
            // Loop runs twice: increment then a 10 ms delay, giving count 2, so the comparison
            // with 2 is true and the flag is flipped from false to true through NotCondition.
            var (count, countRef) = await Number(0);
            var (flag, flagRef) = await Flag(false);
            // Added through ScriptManager, and .Value unwraps the stored script.
            var script = (await App.ScriptManager.Add(new Script("Counting", ImmutableList.Create<UserAction>(
                new LoopCountAction(ImmutableList.Create<UserAction>(Increment(countRef), new DelayAction(TimeSpan.FromMilliseconds(10))), 2),
                new ConditionalAction(
                    new NumericComparisonCondition(new CustomNumericVariableReferenceValue(countRef), new ConstantNumericValue(2), ComparisonOperator.EqualTo),
                    ImmutableList.Create<UserAction>(new ChangeCustomConditionVariableAction(flagRef, new NotCondition(new CustomConditionVariableReferenceValue(flagRef)))),
                    ImmutableList.Create<UserAction>(new DisplayMessageAction("Wrong branch"))),
                new DisplayNumericValueAction("Count", new CustomNumericVariableReferenceValue(countRef)),
                new DisplayConditionValueAction("Flag", new CustomConditionVariableReferenceValue(flagRef)),
                new DisplayMessageAction("Done"))))).Value;

            var messages = new List<string>();
            // Messages arrive in run order, and awaiting the session waits for the last action.
            await script.Run(CancellationToken.None).Session.SubscribeAwait(x => messages.Add(x.Message));

            // A delay is reported in TimeSpan's default format; "Wrong branch" must not appear,
            // which shows only the true branch ran.
            Assert.Equal(new[]
            {
                "Looping (1 of 2)", $"Set Numeric Variable {count.Name} to 1", "Delaying for 00:00:00.0100000",
                "Looping (2 of 2)", $"Set Numeric Variable {count.Name} to 2", "Delaying for 00:00:00.0100000",
                "Condition evaluated to True.", $"Set Condition Variable {flag.Name} to True",
                "Count: 2", "Flag: True", "Done",
            }, messages);
            // ConstantValue holds each variable's stored value after the run.
            Assert.Equal((2.0, true), (count.Value.ConstantValue, flag.Value.ConstantValue));
        }

        [Fact]
        public async Task Script_StopsWhenCancelled()
        {
            var (count, countRef) = await Number(0);
            // The delay comes before the increment, so cancelling during the first 30 s delay
            // leaves count at 0.
            var script = new Script("Long", ImmutableList.Create<UserAction>(
                new LoopCountAction(ImmutableList.Create<UserAction>(new DelayAction(TimeSpan.FromSeconds(30)), Increment(countRef)), 3)));
            var cancel = new CancellationTokenSource();
            // Completed on the first DelayActionProgress; TrySetResult ignores any later ones.
            var delaying = new TaskCompletionSource();

            // The run is not awaited yet, so the test can cancel while the delay is in progress.
            var run = script.Run(cancel.Token).Session.SubscribeAwait(x => { if (x is DelayActionProgress) delaying.TrySetResult(); });
            // Bounded to 5 s in case no delay progress is ever reported.
            await delaying.Task.WaitAsync(TimeSpan.FromSeconds(5));
            cancel.Cancel();

            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(0, count.Value.ConstantValue);

            // A forever loop with no actions in it stops too.
            var forever = new Script("Empty", ImmutableList.Create<UserAction>(new LoopForeverAction(ImmutableList<UserAction>.Empty)));
            // This source cancels itself after 100 ms.
            var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            // Task.Run starts the run on a pool thread, so a loop that never awaits cannot hold
            // the test thread, and WaitAsync caps the wait at 5 s.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                Task.Run(() => forever.Run(stop.Token).Session.SubscribeAwait(_ => { })).WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task ScriptAndUserEvent_SaveToJsonAndLoadBack()
        {
            var (_, countRef) = await Number(0);
            var (_, flagRef) = await Flag(true);
            // The device variable's reference resolves to default; it is only serialized here.
            var device = await Values.Add(new CustomDeviceVariable("d" + Guid.NewGuid().ToString("N"), new DeviceReference(Guid.NewGuid(), _ => default)));
            // One action of each kind is saved; index 5 is the serial command that is edited
            // below.
            var actions = ImmutableList.Create<UserAction>(
                new LoopConditionAction(ImmutableList.Create<UserAction>(Increment(countRef), new DelayAction(TimeSpan.FromSeconds(1.5))),
                    new NumericComparisonCondition(new CustomNumericVariableReferenceValue(countRef), new ConstantNumericValue(3), ComparisonOperator.LessThan)),
                new ConditionalAction(new CustomConditionVariableReferenceValue(flagRef),
                    ImmutableList.Create<UserAction>(new DisplayMessageAction("Yes")), ImmutableList<UserAction>.Empty),
                new ChangeCustomDeviceVariableAction(new CustomDeviceVariableReference(device.ID, _ => default),
                    new ConstantDeviceValue(new DeviceReference(Guid.NewGuid(), _ => default))),
                new DigitalOutputAction(new IODeviceReference(Guid.NewGuid(), _ => default), 3, new ConstantCondition(true)),
                new AnalogOutputAction(new IODeviceReference(Guid.NewGuid(), _ => default), 2, new ConstantNumericValue(2.5)),
                new SerialCommandAction(new ConstantDeviceValue(new DeviceReference(Guid.NewGuid(), _ => default)), "RC"));
            // Unique attaches an ID, which is checked after loading.
            var script = new Script("Saved", actions).Unique(Guid.NewGuid());
            var userEvent = new UserEvent("Watch", TriggerMode.ConditionChangesOnly, TimeSpan.FromSeconds(1),
                new CustomConditionVariableReferenceValue(flagRef), ImmutableList.Create<UserAction>(new DisplayMessageAction("Yes")), ImmutableList<UserAction>.Empty);
            // Started so that it is enabled when saved; the loaded copy is also expected to report
            // Enabled as true, and both are stopped below.
            userEvent.Start();
            // One temp file is overwritten by three payloads in turn and deleted after the last
            // one is read.
            var path = Path.Combine(Path.GetTempPath(), "fv-scripttests-" + Guid.NewGuid().ToString("N") + ".json");

            await App.JSONService.SerializeToFile(path, ImmutableList.Create(script));
            var loaded = Assert.Single(await App.JSONService.DeserializeFromFile<ImmutableList<Unique<Script>>>(path));
            await App.JSONService.SerializeToFile(path, ImmutableList.Create(userEvent.Unique(Guid.NewGuid())));
            var loadedEvent = Assert.Single(await App.JSONService.DeserializeFromFile<ImmutableList<Unique<UserEvent>>>(path)).Value;
            // Read before the loaded event is stopped further down.
            var loadedEnabled = loadedEvent.Enabled;
            var codaID = Guid.NewGuid();
            // Cast to CustomValue so that the list holds the base type and the loaded item must
            // come back as the concrete CODA variable for the cast below.
            var coda = ((CustomValue)new CustomCODADeviceVariable("CODA", new CODADeviceReference(codaID, _ => default))).Unique(Guid.NewGuid());
            await App.JSONService.SerializeToFile(path, ImmutableList.Create<Unique<CustomValue>>(coda));
            var loadedCoda = (CustomCODADeviceVariable)Assert.Single(await App.JSONService.DeserializeFromFile<ImmutableList<Unique<CustomValue>>>(path)).Value;
            await userEvent.Stop();
            await loadedEvent.Stop();
            File.Delete(path);

            Assert.Equal((script.ID, "Saved"), (loaded.ID, loaded.Value.Name));
            // Lists are compared element by element using each action's own equality.
            Assert.Equal(actions, loaded.Value.Actions);
            // An edited serial command is another action, so the edit is seen and saved.
            Assert.NotEqual(actions, actions.SetItem(5, new SerialCommandAction(((SerialCommandAction)actions[5]).Device, "RD")));
            // The loaded reference resolves against the manager, so loading restores a working
            // lookup and not just the ID.
            Assert.True(((ChangeCustomNumericVariableAction)((LoopAction)loaded.Value.Actions[0]).Actions[0]).CustomNumericVariable.Resolve().HasValue(out _));
            Assert.Equal(("Watch", TriggerMode.ConditionChangesOnly, TimeSpan.FromSeconds(1), userEvent.Condition, true),
                (loadedEvent.Name, loadedEvent.TriggerMode, loadedEvent.Rate, loadedEvent.Condition, loadedEnabled));
            Assert.Equal(userEvent.TrueActions, loadedEvent.TrueActions);
            Assert.Empty(loadedEvent.FalseActions);
            // The CODA device ID must survive the round trip inside the constant value.
            Assert.Equal(("CODA", codaID), (loadedCoda.Name, loadedCoda.Value.ConstantValue.ID));
        }

        [Fact]
        public async Task CustomValues_EvaluateFromVariables()
        {
            // number 2 doubles to 4, which is not above 5; after the update to 3 it doubles to 6,
            // which is above 5.
            var (number, numberRef) = await Number(2);
            var doubled = await Values.Add(new CustomNumericValue("Doubled", new BinaryMathValue(
                new CustomNumericVariableReferenceValue(numberRef), new ConstantNumericValue(2), BinaryMathOperator.Multiply)));
            // The reference resolves the stored custom value on each GetValue, so results are not
            // fixed when the reference is built.
            var doubledValue = new CustomNumericValueReferenceValue(new CustomNumericValueReference(doubled.ID,
                id => Values.CustomNumericValues.TryFind(x => x.ID == id).Map(x => x.Value)));
            var above = await Values.Add(new CustomCondition("Above", new NumericComparisonCondition(doubledValue, new ConstantNumericValue(5), ComparisonOperator.GreaterThan)));
            var aboveValue = new CustomConditionReferenceValue(new CustomConditionReference(above.ID,
                id => Values.CustomConditions.TryFind(x => x.ID == id).Map(x => x.Value)));

            Assert.Equal((4.0, false), (await doubledValue.GetValue(), await aboveValue.GetValue()));
            // The change is seen through two levels of references with no other step.
            number.UpdateValue(3);
            Assert.Equal((6.0, true), (await doubledValue.GetValue(), await aboveValue.GetValue()));
        }

        [Fact]
        public async Task UserEvent_RunsTrueActionsWhenConditionTurnsTrue()
        {
            var (count, countRef) = await Number(0);
            var (flag, flagRef) = await Flag(false);
            var messages = new List<string>();
            // Checked every 20 ms; with the flag initially false, the false actions run first.
            var unique = await App.UserEventManager.Add(new UserEvent("On flag", TriggerMode.ConditionChangesOnly, TimeSpan.FromMilliseconds(20),
                new CustomConditionVariableReferenceValue(flagRef),
                ImmutableList.Create<UserAction>(Increment(countRef)),
                ImmutableList.Create<UserAction>(new DisplayMessageAction("Flag is off"))));
            var userEvent = unique.Value;
            // Progress may be reported on another thread than the polling below, hence the lock on
            // both sides.
            using var progress = userEvent.Progress.Subscribe(x => { lock (messages) messages.Add(x.Message); });

            userEvent.Start();
            await Until(() => { lock (messages) return messages.Contains("Flag is off"); });
            // The true actions have not run while the flag is false.
            Assert.Equal(0, count.Value.ConstantValue);
            flag.UpdateValue(true);
            await Until(() => count.Value.ConstantValue == 1);
            // 200 ms is about ten more 20 ms ticks; count staying at 1 shows ConditionChangesOnly
            // does not repeat while the condition stays true.
            await Task.Delay(200);
            Assert.Equal(1, count.Value.ConstantValue);

            // Removing the event from the manager leaves it disabled.
            await App.UserEventManager.Remove(unique.ID);
            Assert.False(userEvent.Enabled);
        }

        [Fact]
        public async Task Looper_StartedAtOnce_RunsItsFirstPassOnce()
        {
            var passes = 0;
            // Interlocked because the callback may run on another thread than the assertion.
            var looper = new Looper(_ => { Interlocked.Increment(ref passes); return Task.CompletedTask; }, TimeSpan.FromSeconds(1));
            looper.Start();
            // With a 1 s period, 300 ms allows only the first pass, so a count of 2 would mean
            // that pass ran twice.
            await Task.Delay(300);
            await looper.Stop();
            Assert.Equal(1, passes);
        }

        [Fact]
        public async Task ConditionThatCannotBeEvaluated_FailsTheScriptAndReportsUserEventError()
        {
            // A random ID that no custom condition in the manager has, so resolving it fails.
            var missing = new CustomConditionReferenceValue(new CustomConditionReference(Guid.NewGuid(),
                id => Values.CustomConditions.TryFind(x => x.ID == id).Map(x => x.Value)));
            var (count, countRef) = await Number(0);
            var actions = ImmutableList.Create<UserAction>(Increment(countRef));
            // Both branches hold the same increment, so a count above 0 would mean either branch
            // ran.
            var script = new Script("Broken", ImmutableList.Create<UserAction>(new ConditionalAction(missing, actions, actions)));

            // The failure to resolve the condition ends the run with an exception rather than
            // picking a branch.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => script.Run(CancellationToken.None).Session.SubscribeAwait(_ => { }));
            Assert.Contains("Failed to resolve", error.Message);

            // TriggerMode.Always with a 20 ms rate evaluates the missing condition on each pass.
            var userEvent = new UserEvent("Broken", TriggerMode.Always, TimeSpan.FromMilliseconds(20), missing, actions, actions);
            // Only the first status is kept; TrySetResult ignores later ones.
            var status = new TaskCompletionSource<UserEventStatus>();
            using var statuses = userEvent.Status.Subscribe(x => status.TrySetResult(x));
            userEvent.Start();
            var reported = await status.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await userEvent.Stop();

            // The first status reported is an error that carries the resolution failure.
            Assert.Contains("Failed to resolve", Assert.IsType<UserEventError>(reported).Error.Message);
            Assert.Equal(0, count.Value.ConstantValue);
        }
    }

    /// <summary>
    /// xUnit builds one instance for all tests in DeviceScriptTests and passes it to their
    /// constructor.
    /// </summary>
    public class ScriptSimulator : SimulatorFixture
    {
        public ScriptSimulator() : base("S:cyvira") { }
    }

    // The same, on a simulator device the app's DeviceManager holds.
    public class DeviceScriptTests : IClassFixture<ScriptSimulator>
    {
        private static readonly AppManagerCore App = TestApp.Instance;
        private readonly ScriptSimulator Sim;

        public DeviceScriptTests(ScriptSimulator sim)
        {
            Sim = sim;
        }

        [Fact]
        public async Task Script_SetsSetpointThroughDeviceVariable_CustomValuesReadDevice_MissingDeviceFails()
        {
            var devices = App.DeviceManager;
            var values = App.CustomValueManager;
            // Modbus connection at 19200 on the simulator's port.
            var device = new Device(default, "S", devices.FindSimilarOrKeep(new ModbusConnection(Sim.PortName, 19200)));
            // The manager assigns the ID used by deviceRef; the finally block removes the device
            // again.
            var added = await devices.Add(device);
            try
            {
                // As the node editor and custom-value editor build them: references resolved by ID through the managers.
                var deviceRef = new DeviceReference(added.ID, id => devices.Find(id).Map(x => x.Value));
                // The control type read from the device supplies the statistic used for both the
                // setpoint and the reading.
                Assert.True((await device.Control.ReadType.ResultOrRun()).HasControl(out var statistic));
                var (count, countRef) = await ScriptTests.Number(0);
                var (flag, flagRef) = await ScriptTests.Flag(false);
                // Starts pointing at a random ID that no device has; the script's first action
                // points it at the real device.
                var target = await values.Add(new CustomDeviceVariable("t" + Guid.NewGuid().ToString("N"), new DeviceReference(Guid.NewGuid(), id => devices.Find(id).Map(x => x.Value))));
                var targetValue = new CustomDeviceVariableReferenceValue(new CustomDeviceVariableReference(target.ID, id => values.CustomDeviceVariables.TryFind(x => x.ID == id).Map(x => x.Value)));
                // Reads the statistic from whatever device the target variable holds at evaluation
                // time.
                var reading = await values.Add(new CustomNumericValue("r" + Guid.NewGuid().ToString("N"), new StatisticValue(targetValue, statistic, default)));
                var readingValue = new CustomNumericValueReferenceValue(new CustomNumericValueReference(reading.ID, id => values.CustomNumericValues.TryFind(x => x.ID == id).Map(x => x.Value)));
                // True once the reading is above 7.
                var reached = await values.Add(new CustomCondition("c" + Guid.NewGuid().ToString("N"), new NumericComparisonCondition(readingValue, new ConstantNumericValue(7), ComparisonOperator.GreaterThan)));
                var reachedValue = new CustomConditionReferenceValue(new CustomConditionReference(reached.ID, id => values.CustomConditions.TryFind(x => x.ID == id).Map(x => x.Value)));
                var info = new MeasurementInfo(statistic, default);
                // Loop: count becomes 1, setpoint 5, then count 2, setpoint 10; 10 is above 7, so
                // the conditional sets the flag to true.
                var script = new Script("Setpoints", ImmutableList.Create<UserAction>(
                    new ChangeCustomDeviceVariableAction(new CustomDeviceVariableReference(target.ID, id => values.CustomDeviceVariables.TryFind(x => x.ID == id).Map(x => x.Value)), new ConstantDeviceValue(deviceRef)),
                    new LoopCountAction(ImmutableList.Create<UserAction>(ScriptTests.Increment(countRef), new SetpointAction(targetValue,
                        new BinaryMathValue(new CustomNumericVariableReferenceValue(countRef), new ConstantNumericValue(5), BinaryMathOperator.Multiply), info)), 2),
                    new ConditionalAction(reachedValue, ImmutableList.Create<UserAction>(new ChangeCustomConditionVariableAction(flagRef, new ConstantCondition(true))), ImmutableList<UserAction>.Empty)));

                var messages = new List<string>();
                await script.Run(CancellationToken.None).Session.SubscribeAwait(x => messages.Add(x.Message));

                // The last setpoint, 10, is reported in this format.
                Assert.Contains(messages, x => x.StartsWith("Applying Setpoint of 10 (default unit) to Device ("));
                // Read back from the device rather than from the script's own state.
                Assert.Equal(10, (await device.Control.ReadSetpoint.Run()).Value.RequireValue("setpoint"));
                Assert.Equal((10.0, true, true), (await readingValue.GetValue(), await reachedValue.GetValue(), flag.Value.ConstantValue));
                // Writing 0 gives a reading of 0 and makes the condition false, showing both are
                // read live.
                await device.Control.WriteReadSetpoint(0);
                Assert.Equal((0.0, false), (await readingValue.GetValue(), await reachedValue.GetValue()));

                // After removal, deviceRef no longer resolves.
                await devices.Remove(added.ID);
                var missing = new Script("Gone", ImmutableList.Create<UserAction>(new SetpointAction(new ConstantDeviceValue(deviceRef), new ConstantNumericValue(1), info)));
                // The callback throws if any progress is reported, so the expected message also
                // proves resolution failed before the first progress report.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => missing.Run(CancellationToken.None).Session.SubscribeAwait(_ => throw new Exception("progress reported")));
                Assert.Equal("Failed to resolve Device Reference.", error.Message);
            }
            finally
            {
                // The device is removed only if it is still there, because the success path
                // removes it already; the connection is closed in every case.
                if (devices.Find(added.ID).HasValue(out _))
                    await devices.Remove(added.ID);
                await device.Connection.Close();
            }
        }
    }
}
