/*
 * Runs the firmware update sequence against a simulated serial device that all tests in the class
 * share. Connect opens a Modbus link at Baud, leaves any bootloader and enters update mode.
 * EnterAndErase then moves both sides to BootBaud and erases, and each test programs lines, reads
 * status or exits from there. EnsureBootloaderExit is the recovery step between stages: it
 * shortens the timeout and tries Exit at the current rate, then at other rates, and in its finally
 * block sets Baud and the earlier timeout again. FirmwareFile builds the lines to program by
 * appending an encoded CRC-16 to each data string and reading them back from a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Xunit;

namespace Cyvira.Core.Tests
{
    /// <summary>
    /// One simulator instance is shared by every test in FirmwareTests through IClassFixture. The
    /// tests address devices "A" and "B", the letters that begin the two strings passed to
    /// SimulatorFixture.
    /// </summary>
    public class FirmwareSimulator : SimulatorFixture
    {
        public FirmwareSimulator() : base("A:cyvira:65:8v17.0-R23", "B:cyvira") { }
    }

    // The bootloader exit probe waits 50 ms for a reply, as the dialog does: run alone, not beside other test classes.
    [CollectionDefinition(nameof(FirmwareTests), DisableParallelization = true)]
    public class FirmwareCollection { }

    // Each test follows the firmware dialog (003 Dialogs/Bootloader.xaml.cs): ConnectDevice, then ProgramV8 or ProgramV10.
    [Collection(nameof(FirmwareTests))]
    public class FirmwareTests : IClassFixture<FirmwareSimulator>
    {
        /// <summary>
        /// Baud is the rate every connection opens at and EnsureBootloaderExit returns to. BootBaud
        /// is the rate sent with WriteTempBaudRate and used for Erase and Program.
        /// </summary>
        const int Baud = 19200, BootBaud = 57600;
        readonly FirmwareSimulator Sim;

        public FirmwareTests(FirmwareSimulator sim)
        {
            Sim = sim;
        }

        /// <summary>
        /// Happy path: the device must report ErasedAndReady after the erase, accept every line,
        /// report ProgrammedComplete and, after Exit, answer at Baud with the version string that
        /// ends the fixture's first simulator string.
        /// </summary>
        [Fact]
        public async Task ProgramsFirmwareFileAndDeviceIsBackInNormalMode()
        {
            var device = await Connect("A");
            var lines = await FirmwareFile(device, "AAECAwQFBgc", "CAkKCwwNDg8", "EBESExQVFhc");

            Assert.Equal(new BootloaderResponse(BootloaderResult.Success, BootloaderState.ErasedAndReady), await EnterAndErase(device));
            foreach (var line in lines)
            {
                Assert.Equal(BootloaderResult.Success, (await device.Bootloader.Program(line)).Result);
            }
            // Status is read only after the last line, so ProgrammedComplete covers all three
            // lines.
            Assert.Equal(new BootloaderResponse(BootloaderResult.Success, BootloaderState.ProgrammedComplete), await device.Bootloader.Status(false, false));
            Assert.Equal(BootloaderResult.Success, (await device.Bootloader.Exit()).Result);
            // EnterAndErase left the host side at BootBaud, so the link is switched back to Baud
            // before the normal-mode read.
            await ((ModbusConnection)device.Connection).Update(baudRate: Baud);

            Assert.Equal("8v17.0-R23", (await device.ManufactureInfo.Read.Run(3)).Version.Original);
            await device.Connection.Close();
        }

        [Fact]
        public async Task BadLineIsReportedAndDeviceStillLeavesBootloader()
        {
            var device = await Connect("A");
            var good = (await FirmwareFile(device, "AAECAwQFBgc"))[0];
            await EnterAndErase(device);

            // Swaps the final character of a valid line: a trailing 'A' becomes 'B' and anything
            // else becomes 'A', so the result always differs from the good line. For example,
            // "...c" becomes "...A". The changed line must be rejected with InvalidValue and
            // FailedProgram.
            Assert.Equal(new BootloaderResponse(BootloaderResult.InvalidValue, BootloaderState.FailedProgram), await device.Bootloader.Program(good.Substring(0, good.Length - 1) + (good[^1] == 'A' ? 'B' : 'A')));

            // The host is still at BootBaud here, so the rate search in EnsureBootloaderExit is
            // what gets the device out. Exists then checks that it answers at Baud.
            await EnsureBootloaderExit(device, false);
            Assert.True(await device.Exists());
            await device.Connection.Close();
        }

        [Fact]
        public async Task Version10DeviceEntersBootloaderAtTheTemporaryBaudRate()
        {
            var device = await Connect("B");

            await EnsureBootloaderExit(device, true);
            // A failure from Enter is swallowed; the WriteTempBaudRate assertion below decides
            // whether the device is in the bootloader.
            try { await device.Bootloader.Enter(false, true); } catch { }
            Assert.Equal(BootloaderResult.Success, (await device.Bootloader.WriteTempBaudRate(BootBaud, false, true)).Result);

            await EnsureBootloaderExit(device, true);
            Assert.True(await device.Exists());
            await device.Connection.Close();
        }

        [Fact]
        public async Task ClosingThePortLeavesAPortWhoseNameItBegins()
        {
            // ConnectDevice first closes every link on the chosen port.
            var manager = new Services.DeviceManager();
            // Two links whose port names differ only by a trailing "0", so a prefix match would
            // remove both.
            await manager.AddExtraConnection(new ModbusConnection(Sim.PortName, Baud));
            await manager.AddExtraConnection(new ModbusConnection(Sim.PortName + "0", Baud));
            var removed = new System.Collections.Generic.List<Connection>();
            using var _ = manager.OnConnectionRemoved.Subscribe(removed.Add);
            await manager.CloseConnectionsOnPort(Sim.PortName);
            // Exactly one removal is allowed, and it must be the link on the exact port name.
            Assert.Equal(Sim.PortName, ((ModbusConnection)Assert.Single(removed)).COMPort);
        }

        // ConnectDevice: leave any bootloader, probe the update protocol, check the version, enter.
        async Task<Device> Connect(string id)
        {
            // The three-second timeout applies to normal commands; EnsureBootloaderExit lowers it
            // to 50 ms while it runs.
            var device = new Device(default, id, new ModbusConnection(Sim.PortName, Baud, timeout: TimeSpan.FromSeconds(3)));
            await device.Connection.EnsureOpen();
            await EnsureBootloaderExit(device, false);
            // Passes only if one of the three calls throws. A device that answers Status, Exit and
            // Status again makes Connect fail.
            await Assert.ThrowsAnyAsync<Exception>(async () =>
            {
                await device.Bootloader.Status();
                await device.Bootloader.Exit();
                await device.Bootloader.Status();
            });
            var version = Assert.IsType<ModernDeviceVersion>((await device.ManufactureInfo.Read.ResultOrRun(3)).Version);
            // The board revision is upper-cased before the check, so "r23" also passes.
            Assert.Contains(version.BoardRev.ToUpper(), new[] { "R23", "R24", "I03", "C0A" });
            // The second argument is true only for version 10.0.0 or later, the same flag
            // EnsureBootloaderExit takes as is10vplus.
            Assert.Equal(new BootloaderResponse(BootloaderResult.Success, BootloaderState.Unchanged), await device.Bootloader.Enter(true, version.AtLeast(10, 0, 0)));
            return device;
        }

        // ProgramV8 up to the first line: leave and re-enter the bootloader, switch to the bootloader baud, erase.
        static async Task<BootloaderResponse> EnterAndErase(Device device)
        {
            await EnsureBootloaderExit(device, false);
            try { await device.Bootloader.Enter(); } catch { }
            // The device must accept the new rate before the host follows with Update. If only one
            // side moved, the two would run at different rates and Erase would not get through.
            Assert.Equal(BootloaderResult.Success, (await device.Bootloader.WriteTempBaudRate(BootBaud)).Result);
            await ((ModbusConnection)device.Connection).Update(baudRate: BootBaud);
            return await device.Bootloader.Erase();
        }

        /// <summary>
        /// Every failed attempt inside this method is swallowed. If no rate works, it returns
        /// without an error, and the caller's next assertion shows the failure.
        /// </summary>
        static async Task EnsureBootloaderExit(Device device, bool is10vplus)
        {
            var timeout = device.Connection.Timeout;
            // A 50 ms timeout keeps each failed Exit attempt short across the rate search.
            await device.Connection.Update(timeout: TimeSpan.FromMilliseconds(50));
            try
            {
                await device.Bootloader.Exit(false, is10vplus);
            }
            catch
            {
                // Filtering out Baud leaves six rates, tried in order: 57600, 115200, 230400,
                // 38400, 9600, 2400.
                foreach (var baud in new[] { 57600, 19200, 115200, 230400, 38400, 9600, 2400 }.Where(x => x != Baud))
                {
                    // A rate the connection cannot switch to is skipped. The first rate at which
                    // Exit succeeds ends the search.
                    try { await ((ModbusConnection)device.Connection).Update(baudRate: baud); } catch { continue; }
                    try { await device.Bootloader.Exit(false, is10vplus); return; } catch { }
                }
            }
            finally
            {
                await ((ModbusConnection)device.Connection).Update(timeout: timeout, baudRate: Baud);
            }
        }

        // A firmware file as the dialog reads it: each line is Base64 data followed by its CRC-16.
        static async Task<string[]> FirmwareFile(Device device, params string[] data)
        {
            var path = Path.GetTempFileName();
            // Each data string gets its Compute_CRC16 value appended in Encode_UInt16 form. The
            // extra empty line is written and then dropped on reading, along with any other blank
            // line.
            await File.WriteAllLinesAsync(path, data.Select(x => x + device.Bootloader.Encode_UInt16(device.Bootloader.Compute_CRC16(x))).Append(""));
            var lines = (await File.ReadAllLinesAsync(path)).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            File.Delete(path);
            return lines;
        }
    }
}
