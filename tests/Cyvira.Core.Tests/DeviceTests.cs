/*
 * xUnit tests that drive Device, DeviceManager and ModbusConnection over a serial port served by a
 * simulator process, which CyviraSimulator starts once for the whole class. Every test shares that
 * port and the devices behind it, so several tests put back what they change (setpoint 0, gas N2,
 * ID B, baud 19200), since other tests such as the polling one expect that state. Most tests go
 * through With, which opens a device on its own connection and closes it afterwards. Others build
 * a DeviceManager or a bare connection and clean up in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Xunit;
using Stat = Cyvira.Core.Data.FeatureProperties.Statistics.ID;

namespace Cyvira.Core.Tests
{
    /// <summary>
    /// The two spec strings go onto the simulator's command line after its port name. The tests
    /// below expect devices A and B to answer and C to stay silent.
    /// </summary>
    public class CyviraSimulator : SimulatorFixture
    {
        public CyviraSimulator() : base("A:cyvira", "B:cyvira") { }
    }

    public class DeviceTests : IClassFixture<CyviraSimulator>
    {
        readonly CyviraSimulator Sim;

        public DeviceTests(CyviraSimulator sim)
        {
            Sim = sim;
        }

        /// <summary>
        /// The device is never added to a DeviceManager, so no polling runs. The connection is
        /// closed in finally even when the body throws, which leaves the port free for the next
        /// test.
        /// </summary>
        async Task With(string id, Func<Device, Task> body)
        {
            var device = new Device(default, id, new ModbusConnection(Sim.PortName, 19200));
            try { await body(device); }
            finally { await device.Connection.Close(); }
        }

        /// <summary>
        /// Takes the first measurement with the given statistic ID (First throws if there is none),
        /// then unwraps its reading and the reading's value.
        /// </summary>
        static double Value(Data.DataFrame frame, int stat) =>
            frame.Data.First(m => m.Info.Statistic.ID == stat).ToReading().RequireValue("reading").Value.RequireValue("value");

        [Fact]
        public async Task AddedDevicePollsParsedDataFrames()
        {
            // As AddDeviceWired's Add: shared connection by port and baud, then DeviceManager.Add (starts polling).
            var manager = new DeviceManager();
            var connection = manager.FindSimilarOrKeep(new ModbusConnection(Sim.PortName, 19200));
            var device = new Device(default, "A", connection);
            var added = await manager.Add(device);
            try
            {
                // Waits at most 10 s for the first successful poll. After that, Read.Result
                // already holds the parsed frame, so it can be read without awaiting.
                await device.PollingStatus.OfType<DevicePollingSuccess>().FirstAsync().Timeout(TimeSpan.FromSeconds(10));
                var frame = device.DataFrame.Read.Result.RequireValue("frame");
                Assert.Equal(new[] { 700, Stat.AbsPressure, Stat.StreamTemp, Stat.VolFlow, Stat.MassFlow, 37, Stat.TotalMass, Stat.GasOrFluid },
                    frame.Data.Select(m => m.Info.Statistic.ID));
                Assert.Equal("PSI", frame.Data[1].Info.Unit.RequireValue("unit").Name);
                Assert.Equal(24.85, Value(frame, Stat.StreamTemp));
                Assert.Equal("N2", frame.Data.Last().Original.Trim());
                Assert.Equal("(A) MC-20SLPM-D (SN 123456)", device.NameOrDefault);
                // A second device with the same ID, even on a new connection with the same port
                // and baud, must be refused with a plain Exception.
                var duplicate = await Assert.ThrowsAsync<Exception>(() => manager.Add(new Device(default, "A", new ModbusConnection(Sim.PortName, 19200))));
                Assert.Contains("already exists", duplicate.Message);
            }
            finally
            {
                // Removing the device in finally stops its polling even when an assertion fails.
                await manager.Remove(added.ID);
            }
        }

        [Fact]
        public async Task SearchFindsDevicesByIDAndBaudAndDetectsType()
        {
            // As AddDeviceWired's Search: one extra connection per baud, every ID probed with Exists
            // (35 ms probes: up to three passes, so a loaded machine does not miss a device).
            var manager = new DeviceManager();
            foreach (var baud in new[] { 19200, 38400 })
                await manager.AddExtraConnection(new ModbusConnection(Sim.PortName, baud));
            var found = new List<string>();
            // The foreach casts each connection to ModbusConnection; both were added as
            // ModbusConnection just above, one per baud.
            foreach (ModbusConnection connection in manager.Connections)
            {
                await connection.EnsureOpen();
                // Each pass skips ID/baud pairs already found, so a probe that was missed in one
                // pass can still succeed in a later pass.
                for (var pass = 0; pass < 3; pass++)
                    foreach (var id in new[] { "A", "B", "C" })
                        if (!found.Contains($"{id}@{connection.BaudRate}") && await new Device(default, id, connection).Exists())
                            found.Add($"{id}@{connection.BaudRate}");
                Assert.Equal(DeviceType.Cyvira, await connection.GetType("B", TimeSpan.FromMilliseconds(250)));
                // Addressing by the decimal code of 'A' ("65") must also report a Cyvira device.
                Assert.Equal(DeviceType.Cyvira, await connection.GetType(((int)'A').ToString(), TimeSpan.FromMilliseconds(250)));
                Assert.Equal(DeviceType.Unknown, await connection.GetType("C", TimeSpan.FromMilliseconds(250)));
                await connection.Close();
            }
            // Both A and B answer at both bauds and C never answers, so exactly four keys are
            // found, compared in sorted order.
            Assert.Equal(new[] { "A@19200", "A@38400", "B@19200", "B@38400" }, found.OrderBy(x => x));
        }

        [Fact]
        public async Task ManufactureInfoReadsTableAndVersion() => await With("A", async device =>
        {
            var info = await device.ManufactureInfo.Read.Run();
            Assert.Equal(123456, info.Serial);
            Assert.Equal("MC-20SLPM-D", info.Model);
            var version = Assert.IsType<ModernDeviceVersion>(info.Version);
            // Pins the version to exactly 10.13: it is at least 10.13 but not yet 10.14.
            Assert.True(version.AtLeast(10, 13) && !version.AtLeast(10, 14));
            Assert.Equal(version, await device.ManufactureInfo.ReadModernVersion.Run());
        });

        [Fact]
        public async Task SetpointCountsAndRamp() => await With("A", async device =>
        {
            var sent = new List<string>();
            // Records every raw line written to the connection until the lambda ends, so the
            // asserts below can check the exact command text.
            using var _ = device.Connection.OnWriteLine.Subscribe(sent.Add);
            Assert.Equal(10, (await device.Control.WriteReadSetpoint(10)).Value.RequireValue("setpoint"));
            Assert.Contains("A 32000\r", sent);
            // The cast reaches WriteReadSetpointMode on the concrete Commands.Control. A negative
            // setpoint is only asserted after switching to bidirectional mode.
            Assert.Equal(SetpointMode.Bidirectional, await ((Commands.Control)device.Control).WriteReadSetpointMode(SetpointMode.Bidirectional));
            Assert.Equal(-5, (await device.Control.WriteReadSetpoint(-5)).Value.RequireValue("setpoint"));
            Assert.Contains("A 24000\r", sent);
            // Back to positive mode and a setpoint of 0, so later tests start from the same state.
            await ((Commands.Control)device.Control).WriteReadSetpointMode(SetpointMode.Positive);
            await device.Control.WriteReadSetpoint(0);

            await device.Control.WriteSetpointMaxRampRate(new Reading(new MeasurementInfo(Category.TimeInterval, FeatureProperties.Units.TimeInterval.ID.Second), 2.5));
            // The rate comes back in the device's flow unit (SLPM), paired with the time unit that
            // was written.
            var (rate, time) = await device.Control.ReadSetpointMaxRampRate.Run();
            Assert.Equal(2.5, rate.Value.RequireValue("rate"));
            Assert.Equal("SLPM", rate.Info.Unit.RequireValue("unit").Name);
            Assert.Equal(FeatureProperties.Units.TimeInterval.ID.Second, time.ID);
        });

        [Fact]
        public async Task GasTableAndChange() => await With("A", async device =>
        {
            var table = await device.Gas.ReadTable.Run();
            Assert.Equal(20, table.Count);
            Assert.Equal("N2", (await device.Gas.ReadCurrent.Run()).Name);
            Assert.Equal("Ar", (await device.Gas.WriteReadCurrent(table.First(g => g.Name == "Ar"))).Name);
            Assert.Equal("Ar", (await device.DataFrame.Read.Run()).Data.Last().Original.Trim());
            // Restores N2, which the polling test expects in the frame's last field.
            await device.Gas.WriteCurrent(table.First(g => g.Name == "N2"));
        });

        [Fact]
        public async Task TareAndTotalizerReset() => await With("A", async device =>
        {
            var before = await device.DataFrame.Read.Run();
            await device.Tare.All();
            var after = await device.DataFrame.Read.Run();
            // Tare must lower mass flow by 0.012 (compared to 3 decimals) and absolute pressure by
            // 0.03 (compared to 2 decimals).
            Assert.Equal(0.012, Value(before, Stat.MassFlow) - Value(after, Stat.MassFlow), 3);
            Assert.Equal(0.03, Value(before, Stat.AbsPressure) - Value(after, Stat.AbsPressure), 2);

            Assert.Equal(TotalizerType.Mass, await device.Totalizer.WriteReadType(TotalizerType.Mass));
            await device.DataFrame.Refresh();
            // Flowing at setpoint 20 for one second builds up a nonzero total before the reset.
            await device.Control.WriteReadSetpoint(20);
            await Task.Delay(1000);
            var total = Value(await device.DataFrame.Read.Run(), Stat.TotalMass);
            await device.Totalizer.Reset();
            // Flow keeps adding after the reset, so the test only asks for less than half of the
            // earlier total.
            Assert.True(Value(await device.DataFrame.Read.Run(), Stat.TotalMass) < total / 2, $"total was {total}");
            await device.Control.WriteReadSetpoint(0);
        });

        [Fact]
        public async Task IDAndBaudChange() => await With("B", async device =>
        {
            // After ChangeDeviceID, DeviceID holds the new letter, a raw "C ve" gets the version
            // line from C, and B no longer answers.
            await device.ChangeDeviceID('C');
            Assert.Equal("C", device.DeviceID);
            Assert.Equal("C 10v13.0-R23", (await device.Connection.TransactAutoAll("C ve")).Single());
            Assert.False(await new Device(default, "B", device.Connection).Exists());
            await device.ChangeDeviceID('B');

            await device.ChangeBaudRate(38400);
            // With 'B' as 66, the expected register value is 66 × 256 + 240 + 3 = 16896 + 243 =
            // 17139.
            Assert.Equal('B' * 256 + 240 + 3, (await device.Registers.Read.Run(17)).Value);
            await device.ChangeBaudRate(19200);
        });

        [Fact]
        public async Task TerminalTransactAutoReturnsLinesOrTimesOut()
        {
            // As TerminalView's Send: TransactAuto on the connection with the raw line.
            var connection = new ModbusConnection(Sim.PortName, 19200);
            try
            {
                // The raw "A ??M*" query must give ten lines, the sixth starting with "A M05
                // Serial Number".
                var lines = await connection.TransactAutoAll("A ??M*");
                Assert.Equal(10, lines.Count);
                Assert.StartsWith("A M05 Serial Number", lines[5]);
                Assert.Equal(new[] { "B 10v13.0-R23" }, await connection.TransactAutoAll("B ve"));
                // An ID nothing answers ends in a TimeoutException whose message names the port
                // and the baud.
                var error = await Assert.ThrowsAsync<TimeoutException>(() => connection.TransactAutoAll("Z ve"));
                Assert.Equal($"No response from {Sim.PortName} - 19200.", error.Message);
            }
            finally
            {
                await connection.Close();
            }
        }
    }
}
