/*
 * Runs integration tests of the Core device classes against a simulator that SimulatorFixture
 * starts from five device specifications. BasisCodaSimulator opens one ModbusConnection on the
 * fixture's port at 19200 baud. xUnit gives the same fixture instance to every test in
 * BasisCodaTests, so all tests share that connection and the simulated devices' state. Each test
 * builds device objects on the connection, drives them through the calls the views and dialogs
 * use, and then checks the replies or waits on their observable results with Next. The tests that
 * change IDs or baud address devices ("D" and "6") that no other test uses.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Xunit;
using Measurement = Cyvira.Core.Data.Measurement;

namespace Cyvira.Core.Tests
{
    public class BasisCodaSimulator : SimulatorFixture
    {
        // One connection for all tests: a poller stopped at the end of a test may still finish a
        // request, which must not reopen the port beside the next test's connection.
        public readonly ModbusConnection Connection;

        /// <summary>
        /// Each string describes one simulated device. DetectsEachTypeAndAddsIt expects a BASIS at
        /// both "1" and "B", a CODA at "5", and nothing at "9". The two settings tests address "D"
        /// and "6".
        /// </summary>
        public BasisCodaSimulator() : base("C:cyvira:3", "1:basis:B", "2:basis:D", "5:coda", "6:coda")
        {
            // The 1.5 s timeout given here is well under the 10 s that Next allows for a matching
            // result.
            Connection = new ModbusConnection(PortName, 19200, timeout: TimeSpan.FromSeconds(1.5));
        }
    }

    public class BasisCodaTests : IClassFixture<BasisCodaSimulator>
    {
        readonly BasisCodaSimulator Sim;

        public BasisCodaTests(BasisCodaSimulator sim)
        {
            Sim = sim;
        }

        /// <summary>
        /// Waits for the first value that passes until. Timeout fails the test with a
        /// TimeoutException if no such value arrives within 10 s, and FirstAsync throws if the
        /// stream completes first.
        /// </summary>
        static async Task<T> Next<T>(IObservable<T> results, Func<T, bool> until) =>
            await results.Where(until).FirstAsync().Timeout(TimeSpan.FromSeconds(10));

        /// <summary>
        /// Single throws when the frame holds no measurement, or more than one, for the statistic,
        /// so every lookup also asserts that the statistic appears exactly once.
        /// </summary>
        static Measurement Stat(ImmutableList<Measurement> frame, int statistic) =>
            frame.Single(x => x.Info.Statistic.ID == statistic);

        /// <summary>
        /// Gives NaN when the measurement carries no raw value. Any comparison with NaN is false,
        /// so a Next predicate built on it keeps waiting instead of passing, and Assert.Equal
        /// against a number fails.
        /// </summary>
        static double Value(ImmutableList<Measurement> frame, int statistic) =>
            Stat(frame, statistic).Value.HasValueRaw(out var value) ? Convert.ToDouble(value) : double.NaN;

        static string Unit(ImmutableList<Measurement> frame, int statistic) =>
            Stat(frame, statistic).Info.Unit.RequireValue("unit").Name;

        [Fact]
        public async Task DetectsEachTypeAndAddsIt()
        {
            var manager = new DeviceManager();
            var connection = manager.FindSimilarOrKeep(Sim.Connection);
            var timeout = TimeSpan.FromSeconds(1);
            // GetType asks by address: "1" and "B" must both report BASIS, and "5" must report
            // CODA.
            Assert.Equal(DeviceType.BASIS, await connection.GetType("1", timeout));
            Assert.Equal(DeviceType.CODA, await connection.GetType("5", timeout));
            Assert.Equal(DeviceType.BASIS, await connection.GetType("B", timeout));

            // As AddDeviceWired adds each kind.
            var basis = new BASISDevice(default, "B", connection);
            Assert.True(await basis.Exists());
            // The ASCII reply is split at '=' and the text after it is parsed as the Modbus ID.
            // Convert.ToInt32 accepts surrounding spaces, and the assertion further down requires
            // the result to be 1.
            var reply = await ((Cyvira.Core.Commands.ManufactureInfo)basis.ManufactureInfo).ReadModbusIDViaASCII.Run('B');
            basis.ModbusID = Convert.ToInt32(reply.Split('=')[1]);
            await manager.Add(basis);
            var coda = new CODADevice(default, "5", connection);
            Assert.True(await coda.Exists());
            await manager.Add(coda);
            await coda.StartPolling(true);
            var cyvira = new Device(default, "C", connection);
            Assert.True(await cyvira.Exists());
            await manager.Add(cyvira);
            // No simulated device answers at "9", so Exists must give false for a CODA there.
            Assert.False(await new CODADevice(default, "9", connection).Exists());

            Assert.Equal(1, basis.ModbusID);
            // Each device added above must report a DevicePollingSuccess within Next's 10 s before
            // all of them are removed from the manager.
            foreach (var device in manager.Devices)
                await Next(device.Value.PollingStatus, x => x is DevicePollingSuccess);
            foreach (var device in manager.Devices)
                await manager.Remove(device.ID);
        }

        [Fact]
        public async Task BasisPollsAndControls()
        {
            var device = new BASISDevice(default, "B", Sim.Connection);
            await device.StartPolling();
            // The first frame after polling starts shows the state before tare: 24.85 for
            // temperature, N2 as the gas, and 0.04 SLPM of flow, compared to 3 decimals.
            var frame = (await Next(device.DataFrame.Read.Results, _ => true)).Data;
            await Next(device.IsConnectedChanges, connected => connected);
            Assert.Equal("SLPM", Unit(frame, 5));
            Assert.Equal("SLPM", Unit(frame, 37));
            Assert.Equal(24.85, Value(frame, 3));
            Assert.Equal("SL", Unit(frame, 9));
            Assert.Equal("N2", Stat(frame, 703).Original);
            Assert.Equal(0.04, Value(frame, 5), 3);

            // Tare (zero flow), setpoint and gas as BASISDeviceView applies them.
            await device.Flow.Tare();
            // Polling keeps running, so the test waits for the first frame that shows exactly zero
            // flow instead of reading once.
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 5) == 0);
            Assert.Equal(8.0, (await device.Control.WriteReadSetpoint(8.0)).Value.RequireValue("setpoint"));
            // The flow only has to pass 7.5, while statistic 37 must equal the written 8.0
            // exactly.
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 5) > 7.5 && Value(x.Data, 37) == 8.0);
            // Single takes the one gas-table entry named Ar and throws if there is none or more
            // than one. The frame's statistic 703 must then follow the change.
            await device.Gas.WriteCurrent((await device.Gas.ReadTable.Run()).Single(x => x.Name == "Ar"));
            Assert.Equal("Ar", (await device.Gas.ReadCurrent.Run()).Name);
            await Next(device.DataFrame.Read.Results, x => Stat(x.Data, 703).Original == "Ar");

            // Totalizer: reset, batch (in the unit of the frame's total), limit mode.
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 9) > 0.1);
            await device.Totalizer.Reset();
            Assert.True(Value((await device.DataFrame.Read.Run()).Data, 9) < 0.05);
            await device.Totalizer.SetBatchSize(2);
            // The batch read back after SetBatchSize must be 2 in SL, the unit of statistic 9 in
            // the frame. WriteReadTotalizerBatch must return an equal reading.
            var batch = device.Totalizer.ReadBatchSize.Result.RequireValue("batch").ToReading().RequireValue("reading");
            Assert.Equal(2, batch.Value.RequireValue("batch"));
            Assert.Equal("SL", batch.Info.Unit.RequireValue("unit").Name);
            Assert.Equal(batch, await device.Control.WriteReadTotalizerBatch(2));
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 12) > 1.5);
            await Assert.ThrowsAnyAsync<Exception>(() => device.Totalizer.SetBatchSize(2.5));
            await device.Totalizer.WriteLimitMode(BasisTotalizerLimitMode.ResetToZeroWithOVR);
            Assert.Equal(BasisTotalizerLimitMode.ResetToZeroWithOVR, await device.Totalizer.ReadLimitMode.Run());
            await device.Totalizer.SetBatchSize(0);

            // Valve drive: hold at a level, then back to flow control.
            await device.Control.SetValveDriveSetpoint(40, true);
            Assert.True(device.Control.IsValveOverrideHold.Result.RequireValue("hold"));
            Assert.Equal(40, device.Control.ReadValveDriveSetpoint.Result.RequireValue("drive").Value.RequireValue("drive"));
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 13) == 40);
            await Assert.ThrowsAnyAsync<Exception>(() => device.Control.SetValveDriveSetpoint(101, true));
            await device.Control.SetValveDriveSetpoint(false);
            Assert.False(device.Control.IsValveOverrideHold.Result.RequireValue("hold"));
            // After the hold is released and the setpoint is set to 0, the test waits for the
            // valve reading to fall below 10 before polling stops.
            await device.Control.WriteReadSetpoint(0);
            await Next(device.DataFrame.Read.Results, x => Value(x.Data, 13) < 10);
            await device.StopPolling();
        }

        [Fact]
        public async Task BasisSettingsWriteAndReadBack()
        {
            // Device "D" starts at Modbus ID 2. The test moves it to ASCII 'E' and Modbus ID 7,
            // then to 9.
            var device = new BASISDevice(default, "D", Sim.Connection, modbusID: 2);

            // IDs and baud as BASISDeviceAdvancedDialogNew applies them.
            await device.ChangeASCIIID('E');
            await device.ChangeModbusID(7);
            device.DeviceID = "E";
            Assert.Equal(7, device.ModbusID);
            Assert.Equal(7, await device.Config.ReadDeviceID.Run());
            // As EditBASISDeviceDialog applies it: later requests go to the new ID.
            await device.Config.ChangeModbusID(9);
            Assert.Equal(9, await device.Config.ReadDeviceID.Run());
            // Exists after the change to 9 checks that the object still reaches the device at its
            // new ID.
            Assert.True(await device.Exists());
            await device.ChangeBaudRate(38400);
            Assert.Equal(38400, await ((Commands.ManufactureInfo)device.ManufactureInfo).ReadBaudRate.Run());

            // Each STP write returns the value read back. The value of -5.0 checks that a negative
            // temperature makes the round trip.
            Assert.Equal(-5.0, (await device.STP.WriteReadSTP(new STP(-5.0, 14.696))).TempC);
            Assert.Equal(21.15, (await device.STP.WriteReadSTP(new STP(21.15, 14.696))).TempC);
            await device.Flow.WriteFlowAveraging(200);
            Assert.Equal(200, await device.Flow.ReadFlowAveraging.Run());

            // A PI of 40000 and 1234 must come back unchanged, while a P of 70000 must make Write
            // throw.
            var pi = Assert.IsType<BasisPI>(await device.PID.WriteRead(new BasisPI(40000, 1234)));
            Assert.Equal((40000, 1234), (pi.P, pi.I));
            await Assert.ThrowsAnyAsync<Exception>(() => device.PID.Write(new BasisPI(70000, 1)));

            // BASIS controls mass flow only.
            Assert.True((await device.Control.ReadType.Run()).HasControl(out var controlled) && controlled.ID == 5);
            await Assert.ThrowsAnyAsync<Exception>(() => device.Control.WriteReadType(ControlType.Statistic(FeatureProperties.Statistics.Find(4))));

            // Setpoint source: analog refuses a digital setpoint, front panel takes it.
            await device.Control.WriteSetpointSource(SetpointSource.Analog);
            Assert.Equal(SetpointSource.Analog, await device.Control.ReadSetpointSource.Run());
            await Assert.ThrowsAnyAsync<Exception>(() => device.Control.WriteReadSetpoint(2.0));
            await device.Control.WriteSetpointSource(SetpointSource.FrontPanel);
            Assert.Equal(SetpointSource.FrontPanel, await device.Control.ReadSetpointSource.Run());
            Assert.Equal(2.0, (await device.Control.WriteReadSetpoint(2.0)).Value.RequireValue("setpoint"));

            // A full scale of 10.0001 (registers 33548-33549 hold 100001) keeps its fraction.
            await device.Write(33549, 34465);
            Assert.Equal(10.0001, (await device.Measurement.ReadMassFlowScale()).Value.RequireValue("scale"), 6);
        }

        [Fact]
        public async Task CodaPollsAndControls()
        {
            var device = new CODADevice(default, "5", Sim.Connection);
            IDevice generic = device;
            // The serial number and the mass-flow full scale are read through the IDevice
            // interface before polling starts.
            Assert.Equal(20240057, (await generic.ManufactureInfo.Read.Run()).Serial);
            Assert.Equal(100, (await generic.Measurement.ReadMassFlowScale()).Value.RequireValue("scale"));

            await device.StartPolling();
            var frame = await Next(device.Measurement.ReadAll.Results, _ => true);
            await Next(device.IsConnectedChanges, connected => connected);
            // Statistic 20 is the one that SetSTPTemp changes in CodaSettingsWriteAndReadBack. On
            // this device it must read 20, and the flow statistic 990 must read 0.2 before tare.
            Assert.Equal("kg/h", Unit(frame, 990));
            Assert.Equal("L/h", Unit(frame, 991));
            Assert.Equal("kg", Unit(frame, 992));
            Assert.Equal(21.5, Value(frame, 3));
            Assert.Equal(20, Value(frame, 20));
            Assert.Equal(0.2, Value(frame, 990), 3);

            // Tare (zero flow) and setpoint as CODADeviceView applies them.
            await device.Tare.StartTare();
            // After StartTare, a single ReadAll, not a wait, must already show zero flow to 3
            // decimals.
            Assert.Equal(0, Value(await device.Measurement.ReadAll.Run(), 990), 3);
            // ReadType(3) must report a controlled statistic. Its ID addresses the setpoint
            // Readings below: statistic 995 must echo the written 40, and 101 must be refused.
            Assert.True((await device.Control.ReadType.Run(3)).HasControl(out var controlled));
            Assert.Equal(40, (await device.Control.WriteReadSetpoint(new Reading(controlled.ID, 40))).Value.RequireValue("setpoint"));
            await Next(device.Measurement.ReadAll.Results, x => Value(x, 990) > 35 && Value(x, 995) == 40);
            await Assert.ThrowsAnyAsync<Exception>(() => device.Control.WriteReadSetpoint(new Reading(controlled.ID, 101)));

            // Totalizer: reset, pause/resume, batch.
            await device.Totalizer.Reset();
            // Pause is checked with two reads 300 ms apart that must give exactly equal totals.
            // Resume is checked by waiting for the total to pass the paused value.
            Assert.True(Value(await device.Measurement.ReadAll.Run(), 10) < 0.5);
            await device.Totalizer.Pause();
            var paused = Value(await device.Measurement.ReadAll.Run(), 992);
            await Task.Delay(300);
            Assert.Equal(paused, Value(await device.Measurement.ReadAll.Run(), 992));
            await device.Totalizer.Resume();
            await Next(device.Measurement.ReadAll.Results, x => Value(x, 992) > paused);
            // The batch of 12.5 must read back as 12.5 in kg, the unit of statistic 992.
            await device.Totalizer.SetBatchSize(12.5f);
            var batch = device.Totalizer.ReadBatchSize.Result.RequireValue("batch").ToReading().RequireValue("reading");
            Assert.Equal((12.5, "kg"), (batch.Value.RequireValue("batch"), batch.Info.Unit.RequireValue("unit").Name));

            // Valve override as the view's buttons set it, then direct drive at a level and back
            // to flow control.
            await device.Control.SetValveOverride(CODAValveOverride.Close);
            Assert.Equal(CODAValveOverride.Close, device.Control.ValveOverride.Result.RequireValue("override").RequireValue("override"));
            Assert.Equal(0, device.Control.ReadValveDrive.Result.RequireValue("drive"));
            await device.Control.SetValveOverride(CODAValveOverride.Cancel);
            Assert.Equal(CODAValveOverride.Cancel, device.Control.ValveOverride.Result.RequireValue("override").RequireValue("override"));
            await device.Control.SetValveDriveSetpoint(30, true);
            Assert.Equal(CODAValveOverride.DirectDrive, device.Control.ValveOverride.Result.RequireValue("override").RequireValue("override"));
            Assert.Equal(30, device.Control.ReadValveDrive.Result.RequireValue("drive"), 3);
            await Next(device.Measurement.ReadAll.Results, x => Math.Abs(Value(x, 13) - 30) < 0.01);
            await device.Control.SetValveDriveSetpoint(false);
            Assert.Equal(CODAValveOverride.Cancel, device.Control.ValveOverride.Result.RequireValue("override").RequireValue("override"));
            // The test returns the setpoint to 0 before polling stops.
            await device.Control.WriteReadSetpoint(new Reading(controlled.ID, 0));
            await device.StopPolling();
        }

        [Fact]
        public async Task CodaSettingsWriteAndReadBack()
        {
            // The CODA at "6" is moved to Modbus ID 8. Afterwards a new object at "8" must answer
            // and the old one must not.
            var old = new CODADevice(default, "6", Sim.Connection);
            await old.ManufactureInfo.WriteModbusID(8);
            var device = new CODADevice(default, "8", Sim.Connection);
            Assert.True(await device.Exists());
            Assert.False(await old.Exists());
            await device.ManufactureInfo.WriteBaudRate(38400);

            await device.Measurement.SetSTPTemp(15);
            // The STP temperature written as 15 must appear as statistic 20 in the next ReadAll.
            Assert.Equal(15, Value(await device.Measurement.ReadAll.Run(), 20));
            await device.Flow.WriteFlowAveraging(50);
            Assert.Equal(50, (await device.Flow.ReadFlowAveraging.Run()).Value.RequireValue("averaging"));
            // The PID values are compared as floats for exact equality, so they must come back
            // from the device unchanged.
            await device.Control.SetPIDValues(new CodaPID(0.75f, 0.25f, 0.05f));
            var pid = await device.Control.ReadPID.Run();
            Assert.Equal((0.75f, 0.25f, 0.05f), (pid.P, pid.I, pid.D));

            // Control type: volumetric flow (its full scale follows), valve drive, mass flow.
            var type = await device.Control.WriteReadType(ControlType.Statistic(FeatureProperties.Statistics.Find(996)));
            Assert.True(type.HasControl(out var controlled) && controlled.ID == 996);
            Assert.Equal(991, (await device.Flow.ReadFullScale.Run()).Info.Statistic.ID);
            type = await device.Control.WriteReadType(ControlType.Statistic(FeatureProperties.Statistics.Find(45)));
            Assert.True(type.HasControl(out controlled) && controlled.ID == 45);
            await device.Control.SetValveDirectDrive(25);
            Assert.Equal(25, (await device.Control.ReadSetpoint.Run()).Value.RequireValue("drive"), 3);
            type = await device.Control.WriteReadType(ControlType.Statistic(FeatureProperties.Statistics.Find(995)));
            Assert.True(type.HasControl(out controlled) && controlled.ID == 995);

            // Setpoint source: analog refuses a digital setpoint.
            await device.Control.WriteSetpointSource(SetpointSource.Analog);
            Assert.Equal(SetpointSource.Analog, await device.Control.ReadSetpointSource.Run());
            // Under an analog source, the digital setpoint of 10 must throw. After switching to
            // Digital, the same write must read back 10.
            await Assert.ThrowsAnyAsync<Exception>(() => device.Control.WriteReadSetpoint(new Reading(995, 10)));
            await device.Control.WriteSetpointSource(SetpointSource.Digital);
            Assert.Equal(10, (await device.Control.WriteReadSetpoint(new Reading(995, 10))).Value.RequireValue("setpoint"));
        }
    }
}
