/*
 * Gathers a CODA device's identity (serial number, firmware version and whether it is a
 * controller) into one cached query, and sends configuration commands for its bus address and baud
 * rate. The serial and version helpers each read a fixed register block and decode it. On any
 * exception they log it and return None, so Read falls back to a placeholder name or an empty
 * version instead of failing. The controller flag comes from the device's control commands and
 * also picks the "Controller" or "Meter" label.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Devices;
using System.Linq;

namespace Cyvira.Core.Commands.CODA
{
    public class ManufactureInfo
    {
        #region Properties
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly CODADevice Device;

        public Query<CODAManufactureInfo> Read { get; }
        #endregion

        public ManufactureInfo(CODADevice device)
        {
            Device = device;

            Read = new Query<CODAManufactureInfo>(async () =>
            {
                // The three reads run one after another. Of the three, only the controller check
                // can throw out of the query, because both helpers catch their own exceptions.
                var serial = await GetSerial();
                var version = await GetVersion();
                var isController = await Device.Control.ReadIsController.Run();
                return new CODAManufactureInfo(
                    Option.Or(serial, () => "CODA Device"),
                    Option.Or(version, () =>
                        new ModernDeviceVersion("", 0, 0, 0, Option<string>.None, "CODA", ImmutableList<string>.Empty)),
                    isController,
                    isController ? "Controller" : "Meter");
            });
        }

        private async Task<Option<string>> GetSerial()
        {
            Logger.Info("Reading serial number on CODA Device {deviceID}", Device.DeviceID);
            try
            {
                // Two registers starting at 1153 hold the serial as decimal digits, one digit per
                // nibble.
                var result = await Device.Read(1153, 2);
                Logger.Debug("CODA Device {deviceID} returned as serial: {raw}", Device.DeviceID, string.Join(",", result));
                if (result.Length > 0)
                {
                    // Convert to 2 bytes
                    var converted1 = BitConverter.GetBytes(result[0]);
                    var converted2 = BitConverter.GetBytes(result[1]);

                    // Combine both arrays of bytes as one
                    var combined = converted2.Concat(converted1);

                    // Build an int from their combinations (10 * low nibble + high nibble + previous)
                    var serial = 0;
                    // Each byte adds two decimal digits, low nibble first and then high nibble, so
                    // the later reversal restores normal digit order with result[0]'s digits
                    // first. With 16-bit values 0x1234 and 0x5678 on a little-endian host,
                    // combined is 78,56,34,12 and serial becomes 87654321. The final string is
                    // K12345678.
                    foreach (var b in combined)
                    {
                        serial *= 100;
                        serial += 10 * (b & 0x0F);
                        serial += b >> 4;
                    }

                    // Convert to character array and reverse it
                    var seriarr = serial.ToString().PadLeft(2 * combined.Count(), '0').ToCharArray();
                    // The digits are reversed before the "K" prefix is added. A leading zero in
                    // the number is kept by padding to two digits per byte before the reversal,
                    // so it appears at the end of the serial.
                    Array.Reverse(seriarr);
                    var serialNum = "K" + new string(seriarr);

                    Logger.Debug("Serial number for CODA Device {deviceID} parsed as: {final}", Device.DeviceID, serialNum);

                    return serialNum;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reading serial number on CODA Device {deviceID}", Device.DeviceID);
            }

            // Reached when the read returns no values or when anything in the try block throws,
            // including a result with fewer than two values.
            return Option<string>.None;
        }

        private async Task<Option<ModernDeviceVersion>> GetVersionSpecific(int major, int minor, int patch = 0)
        {
            var name = "SIM";
            var version = new ModernDeviceVersion(name, major, minor, patch, Option<string>.None, Option<string>.None,
                ImmutableList<string>.Empty);
            return version;
        }

        private async Task<Option<ModernDeviceVersion>> GetVersion()
        {
            Logger.Debug("Reading version number on CODA Device {deviceID}", Device.DeviceID);
            try
            {
                // Three registers starting at 1150 hold major, minor and revision. Each is turned
                // back into bytes and read as an unsigned 16-bit number, so values {2, 5, 1} give
                // the version string 2.5.1.
                var result = await Device.Read(1150, 3);
                Logger.Debug("CODA Device {deviceID} returned as version: {raw}", Device.DeviceID, string.Join(",", result));
                if (result.Length > 0)
                {
                    var converted1 = BitConverter.GetBytes(result[0]);
                    var converted2 = BitConverter.GetBytes(result[1]);
                    var converted3 = BitConverter.GetBytes(result[2]);
                    var major = BitConverter.ToUInt16(converted1);
                    var minor = BitConverter.ToUInt16(converted2);
                    var revision = BitConverter.ToUInt16(converted3);
                    var versionString = major + "." + minor + "." + revision;
                    var name = "CODA";
                    var version = new ModernDeviceVersion(versionString, major, minor, revision, Option<string>.None, name,
                        ImmutableList<string>.Empty);
                    Logger.Debug("Version number for CODA Device {deviceID} parsed as: {final}", Device.DeviceID, versionString);

                    return version;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reading serial number on CODA Device {deviceID}", Device.DeviceID);
            }

            return Option<ModernDeviceVersion>.None;
        }

        public async Task Refresh()
        {
            await Read.Refresh();
        }

        public async Task WriteModbusID(int newID)
        {
            // The new address goes through the special-command channel under code 0x7FFF.
            await Device.SpecialCommand(0x7FFF, newID);
        }

        public async Task WriteBaudRate(int newBaudRate)
        {
            // A rate that is not in BaudRates.All is ignored, with no error or log entry.
            if (BaudRates.All.Any(x => x == newBaudRate))
            {
                // The device receives the rate's index in BaudRates.All, not the rate itself, so
                // reordering that list changes the value sent for each rate.
                await Device.SpecialCommand(0x8000, Array.IndexOf(BaudRates.All, newBaudRate));
            }
        }
    }
}
