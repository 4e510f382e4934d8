/*
 * xUnit tests for IODeviceManager and the IO values and actions, run against a simulated board
 * whose serial is BoardSerial. xUnit makes a new instance for each test, so each test gets its own
 * Manager, and DisposeAsync removes the devices that test added. Add registers a board and hands
 * back an IODeviceReference that resolves its ID through that same Manager. Eventually re-reads a
 * value until it settles, and Run waits for an action's session to end. The save/load test instead
 * uses the process-wide TestApp and removes its device itself.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Actions;
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Xunit;

namespace Cyvira.Core.Tests
{
    public class IOTests : IAsyncLifetime
    {
        /// <summary>
        /// Serial number that detection must report for the one simulated board. Add uses it to
        /// target that board.
        /// </summary>
        private const ulong BoardSerial = 0x40E3A1B2C3D4;
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IODeviceManager Manager = new IODeviceManager();

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            foreach (var item in Manager.IODevices)
                await Manager.Remove(item.ID);
        }

        /// <summary>
        /// The reference looks the ID up in Manager.IODevices each time it resolves, so a device
        /// removed later is no longer found.
        /// </summary>
        private async Task<(IODevice Device, IODeviceReference Reference)> Add(ulong serial, IOType ioType,
            params AnalogConfig[] config)
        {
            var added = await Manager.Add(new IODevice(serial, "Board", ioType, config.ToImmutableList()));
            return (added.Value, new IODeviceReference(added.ID,
                id => Manager.IODevices.TryFind(x => x.ID == id).Map(x => x.Value)));
        }

        /// <summary>
        /// Tries up to 51 reads, 50 ms apart (about 2.5 s), and returns the last value even if it
        /// never satisfied done, so the caller's assert shows the real value.
        /// </summary>
        private static async Task<T> Eventually<T>(UserValue<T> value, Func<T, bool> done)
        {
            var result = await value.GetValue();
            for (var i = 0; i < 50 && !done(result); i++)
            {
                await Task.Delay(50);
                result = await value.GetValue();
            }
            return result;
        }

        /// <summary>
        /// Awaiting the session's last element, or its completion if it is empty, means the action
        /// has finished before the test reads anything back.
        /// </summary>
        private static async Task Run(UserAction action) =>
            await action.Run(CancellationToken.None).Session.LastOrDefaultAsync();

        [Fact]
        public async Task ManagerDetectsTheBoardAndPollsIt()
        {
            // If detection already has a result, that result is skipped so the test waits for a
            // new detection, which ResultsWithDuplicates emits even when it repeats the old one.
            var skip = IODevice.DetectDevices.Result.HasValue(out _) ? 1 : 0;
            var infos = await IODevice.DetectDevices.ResultsWithDuplicates.Skip(skip).FirstAsync().Timeout(Wait);
            var info = Assert.Single(infos);
            Assert.Equal((0u, "AIO16-16 Stand-in", BoardSerial), (info.Index, info.Name, info.SerialNumber));

            await Add(BoardSerial, IOType.DigitalOnly);
            // Waits until the manager reports a status for exactly one device, then requires it to
            // be a success.
            var status = await Manager.Status.Where(x => x.Count == 1).FirstAsync().Timeout(Wait);
            Assert.IsType<IODeviceSuccess>(status[0]);
        }

        [Fact]
        public async Task AnalogOutputComesBackOnTheSameInputChannel()
        {
            var (device, reference) = await Add(BoardSerial, IOType.Both);
            await device.Status.OfType<IODeviceSuccess>().FirstAsync().Timeout(Wait);

            await Run(new AnalogOutputAction(reference, 2, new ConstantNumericValue(2.5)));

            // The output reads back exactly 2.5, the input on the same channel 2 must come within
            // 1e-3 of it, and channel 1 must stay at 0.
            Assert.Equal(2.5, await Eventually(new AnalogOutputValue(reference, 2), x => x == 2.5));
            Assert.Equal(2.5, await Eventually(new AnalogInputValue(reference, 2), x => Math.Abs(x - 2.5) < 1e-3), 3);
            Assert.Equal(0.0, await new AnalogInputValue(reference, 1).GetValue(), 3);
        }

        [Fact]
        public async Task DigitalOutputToggles()
        {
            var (device, reference) = await Add(BoardSerial, IOType.DigitalOnly);
            await device.Status.OfType<IODeviceSuccess>().FirstAsync().Timeout(Wait);

            var output = new DigitalOutputValue(reference, 3);
            // Forces channel 3 low first, so the toggles below start from a known value.
            await Run(new DigitalOutputAction(reference, 3, new ConstantCondition(false)));
            foreach (var on in new[] { true, false })
            {
                // NotCondition(output) writes the negation of the current output: the first run
                // turns it from false to true, the second back to false, and input 3 must follow
                // each time.
                await Run(new DigitalOutputAction(reference, 3, new NotCondition(output)));
                Assert.Equal(on, await Eventually(output, x => x == on));
                Assert.Equal(on, await Eventually(new DigitalInputValue(reference, 3), x => x == on));
            }
        }

        [Fact]
        public async Task AnalogRangeCodeIsApplied()
        {
            var config = new[]
            {
                new AnalogConfig(AnalogRangeCode.NegFiveToFive, false),
                new AnalogConfig(AnalogRangeCode.ZeroToTwo, true)
            };
            var (device, _) = await Add(BoardSerial, IOType.AnalogOnly, config);
            await device.Status.OfType<IODeviceSuccess>().FirstAsync().Timeout(Wait);

            // Only the first two entries read back are compared with the two configured ones.
            Assert.Equal(config, IODevice.ReadAnalogConfig(device.Info()).Take(2));
        }

        [Fact]
        public async Task IODevicesSaveAndLoadWithTheAppState()
        {
            // The app is one shared instance for the whole process, so anything added here must be
            // removed again.
            var app = TestApp.Instance;
            var saved = new IODevice(BoardSerial, "Saved", IOType.Both,
                ImmutableList.Create(new AnalogConfig(AnalogRangeCode.NegTwoToTwo, true))).Unique(Guid.NewGuid());

            // A round trip through the app's JSON service, which must give back a single device
            // with the same ID.
            var loaded = Assert.Single(app.JSONService.Deserialize<ImmutableList<Unique<IODevice>>>(
                app.JSONService.Serialize(ImmutableList.Create(saved))));
            await app.IODeviceManager.Add(loaded);
            try
            {
                // The reference is serialized with a resolver that finds nothing. After
                // deserializing it must resolve through the app's manager to the exact instance
                // that was added, as Assert.Same checks.
                var reference = app.JSONService.Deserialize<IODeviceReference>(
                    app.JSONService.Serialize(new IODeviceReference(saved.ID, _ => default)));
                Assert.Same(loaded.Value, reference.Require());
                Assert.Equal((saved.Value.SerialNumber, saved.Value.Name, saved.Value.IOType),
                    (loaded.Value.SerialNumber, loaded.Value.Name, loaded.Value.IOType));
                Assert.Equal(saved.Value.AnalogConfig, loaded.Value.AnalogConfig);
            }
            finally
            {
                await app.IODeviceManager.Remove(saved.ID);
            }
        }

        [Fact]
        public async Task MissingBoardIsReported()
        {
            // Serial 1234 matches no board, so the very first status must already be an error.
            var (device, reference) = await Add(1234, IOType.Both);

            var error = Assert.IsType<IODeviceError>(await device.Status.FirstAsync().Timeout(Wait));
            const string message = "IO Device with name (Board) and serial number (1234) not detected.";
            Assert.Equal(message, error.Error.Message);
            // Reading a value through the reference fails with the same message as the status.
            Assert.Equal(message, (await Assert.ThrowsAnyAsync<Exception>(() =>
                new AnalogInputValue(reference, 1).GetValue())).Message);
        }
    }
}
