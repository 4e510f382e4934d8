/*
 * Sends bootloader commands to one device over its connection and turns the text replies into
 * BootloaderResponse values. Most commands are the device ID followed by a short command string.
 * Replies are parsed in one of three ways: the standard four-token format, the longer Rev24 format
 * used for 10V-plus devices, or a lenient digit count when incomplete ID responses are allowed.
 * Some methods take the 10V-plus choice from an argument, while Status, Erase and Program read it
 * from the device's manufacture info. The only state shared between calls is the Device, and the
 * baud-rate commands change its connection's local baud rate after the command is sent.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Sprache;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands
{
    public class Bootloader
    {
        /// <summary>
        /// Supplies the device ID used as the command prefix and the connection every command goes
        /// through.
        /// </summary>
        readonly Device Device;

        public Bootloader(Device device)
        {
            this.Device = device;
        }

        /// <summary>
        /// Makes up to three rounds of attempts, each trying the same command with a 50 ms timeout,
        /// first with the default baud override, then at 57600 and then at 115200, so up to nine
        /// transactions in all. The first reply that arrives is returned, and an empty string is
        /// returned if every attempt throws.
        /// </summary>
        public async Task<string> InitializeComms()
        {
            var setIdResult = string.Empty;
            var initComm_attempts = 0;
            while (initComm_attempts < 3)
            {
                // setIdResult is only assigned when a Transact succeeds, and that success returns
                // at once, so reaching a catch means it is still empty and the next baud rate is
                // tried.
                try { return setIdResult = await Device.Connection.Transact("*W17=16640", new TransactSettings(
                        overrideTimeout: TimeSpan.FromMilliseconds(50),
                        overrideBaudRate: default
                    ).Some()); }
                catch { if (string.IsNullOrWhiteSpace(setIdResult)) { try { return setIdResult = await Device.Connection.Transact("*W17=16640", new TransactSettings(
                        overrideTimeout: TimeSpan.FromMilliseconds(50),
                        overrideBaudRate: 57600
                    ).Some()); }
                catch { if (string.IsNullOrWhiteSpace(setIdResult)) { try { return setIdResult = await Device.Connection.Transact("*W17=16640", new TransactSettings(
                        overrideTimeout: TimeSpan.FromMilliseconds(50),
                        overrideBaudRate: 115200
                    ).Some()); }
                catch { } } } } }
                initComm_attempts += 1;
            }
            return string.Empty;
        }

        /// <summary>
        /// Passes the baud value itself to Encode_UInt8, which keeps only its lowest byte, and
        /// appends the checksum of "B" plus that encoding.
        /// </summary>
        public string SetBaud(int baud)
        {
            return AppendCRC("B" + Encode_UInt8(baud));
        }

        /// <summary>
        /// The write gets no reply, so the ID itself is sent afterwards as a transaction and that
        /// reply is returned.
        /// </summary>
        public async Task<string> SetID(string id)
        {
            await Device.Connection.WriteLineNoResponse("*=I" + id);
            return await Device.Connection.Transact(id);
        }
        public string Restart()
        {
            return AppendCRC("R");
        }

        /// <summary>
        /// For 10V-plus devices the command is only written and Success/Unchanged is returned after
        /// a 1 s pause, without reading anything back. Otherwise the reply must start with the
        /// device ID or an exception is thrown, and a second transaction with the bare ID fetches
        /// the status that is parsed.
        /// </summary>
        public async Task<BootloaderResponse> Enter(bool allowIncompleteIdResponse = false, bool is10vplus = false)
        {
            if (is10vplus)
            {
                await Device.Connection.WriteLineNoResponse(Device.DeviceID + " FIRMWARE UPDATE");
                await Task.Delay(1000);
                return new BootloaderResponse(BootloaderResult.Success, BootloaderState.Unchanged);
            }

            var fuResponse = await Device.Connection.Transact(Device.DeviceID + " FIRMWARE UPDATE");
            if (!fuResponse.StartsWith(Device.DeviceID))
            {
                throw new Exception("Device did not respond properly to bootloader enter command.");
            }

            if (allowIncompleteIdResponse)
            {
                var response = await Device.Connection.Transact(Device.DeviceID);
                return IncompleteIDResponseParser(response);
            }
            else
            {
                var response = await Device.Connection.Transact(Device.DeviceID);
                return ResponseParser(Device.DeviceID).Parse(response);
            }
        }

        /// <summary>
        /// Sends the device ID plus "R" and parses the reply with the parser the two flags select,
        /// then waits 1 s before returning.
        /// </summary>
        public async Task<BootloaderResponse> Exit(bool allowIncompleteIdResponse = false, bool is10vplus = false)
        {
            var response = is10vplus
                ? allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID + "R"))
                    : Rev24ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID + "R"))
                : allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID + "R"))
                    : ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID + "R"));
            await Task.Delay(1000);
            return response;
        }

        /// <summary>
        /// Chooses the parser from the version in the manufacture info, not from the is10vplus
        /// argument.
        /// </summary>
        public async Task<BootloaderResponse> Status(bool allowIncompleteIdResponse = false, bool is10vplus = false)
        {
            if ((await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.Is10VPlus)
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID))
                    : Rev24ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID));
                return response;
            }
            else
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID))
                    : ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID));

                return response;
            }
        }
        /// <summary>
        /// The baud value is mapped to its ID first, so an unlisted rate throws before anything is
        /// sent. For 115200 the ID is 5: the plain command is the device ID plus "B5", and the
        /// 10V-plus command is the device ID plus "bBQ" and the checksum of "bBQ", which leaves out
        /// the ID prefix.
        /// </summary>
        public async Task<BootloaderResponse> WriteTempBaudRate(int baudRate, bool allowIncompleteIdResponse = false, bool is10vplus = false)
        {
            var command = is10vplus
                ? Device.DeviceID + AppendCRC("b" + Encode_UInt8(BaudIDFromValue(baudRate)))
                : Device.DeviceID + "B" + BaudIDFromValue(baudRate);

            await Device.Connection.WriteLineNoResponse(command);
            // The connection must be a ModbusConnection or the cast throws. Its baud rate is
            // changed only after the command has gone out at the old rate, and the pauses and two
            // unanswered ID writes come before the status transaction.
            await ((ModbusConnection)Device.Connection).Update(baudRate: baudRate);
            await Task.Delay(200);
            await Device.Connection.WriteLineNoResponse(Device.DeviceID);
            await Task.Delay(200);
            await Device.Connection.WriteLineNoResponse(Device.DeviceID);
            var response = await Device.Connection.Transact(Device.DeviceID);

            var parsedResult = is10vplus
                ? allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(response)
                    : Rev24ResponseParser(Device.DeviceID).Parse(response)
                : allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(response)
                    : ResponseParser(Device.DeviceID).Parse(response);

            return parsedResult;
        }
        /// <summary>
        /// Unlike WriteTempBaudRate, the ID goes straight into the command, so an ID outside 0–7
        /// throws in BaudValueFromID only after the command has already been written.
        /// </summary>
        public async Task<BootloaderResponse> WriteTempBaudRateID(int baudID, bool allowIncompleteIdResponse = false, bool is10vplus = false)
        {
            var command = is10vplus
                ? Device.DeviceID + AppendCRC("b" + Encode_UInt8(baudID))
                : Device.DeviceID + "B" + baudID;
            await Device.Connection.WriteLineNoResponse(command);
            await ((ModbusConnection)Device.Connection).Update(baudRate: BaudValueFromID(baudID));
            await Task.Delay(200);
            await Device.Connection.WriteLineNoResponse(Device.DeviceID);
            await Task.Delay(200);
            await Device.Connection.WriteLineNoResponse(Device.DeviceID);
            var response = await Device.Connection.Transact(Device.DeviceID);

            var parsedResult = is10vplus
                ? allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(response)
                    : Rev24ResponseParser(Device.DeviceID).Parse(response)
                : allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(response)
                    : ResponseParser(Device.DeviceID).Parse(response);

            return parsedResult;
        }
        /// <summary>
        /// IDs 0–7 map to the rates listed, and BaudIDFromValue is its exact inverse.
        /// </summary>
        int BaudValueFromID(int value) => value switch
        {
            0 => 2400,
            1 => 9600,
            2 => 19200,
            3 => 38400,
            4 => 57600,
            5 => 115200,
            6 => 230400,
            7 => 460800,
            _ => throw new Exception($"Unexpected baud rate ({value})."),
        };

        int BaudIDFromValue(int value) => value switch
        {
            2400 => 0,
            9600 => 1,
            19200 => 2,
            38400 => 3,
            57600 => 4,
            115200 => 5,
            230400 => 6,
            460800 => 7,
            _ => throw new Exception($"Unexpected baud rate ({value})."),
        };

        /// <summary>
        /// The checksum covers the whole command string and is appended as three base64 characters.
        /// </summary>
        string AppendCRC(string command) => command + Encode_UInt16(Compute_CRC16(command));

        /// <summary>
        /// Processes each character's bits least significant first: the character is XORed into the
        /// register, then for eight rounds the register shifts right and, when the dropped bit was
        /// 1, is XORed with 0xD175. An empty string returns the seed, 0xFFFF by default.
        /// </summary>
        public int Compute_CRC16(string data, int crc = 0xFFFF)
        {
            foreach (var c in data)
            {
                crc ^= c;
                foreach (var _ in Enumerable.Range(0, 8))
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (crc >> 1) ^ 0xD175;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            return crc;
        }
        /// <summary>
        /// After the optional reverse the bytes are big-endian on any machine, so bytes[3] is the
        /// lowest byte. One byte gives four base64 characters, two of them padding, so the result
        /// is two characters: 5 becomes "BQ==" and then "BQ".
        /// </summary>
        public string Encode_UInt8(int value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return Convert.ToBase64String(new byte[]
            {
                bytes[3]
            }).TrimEnd('=');
        }

        /// <summary>
        /// Keeps the lowest 16 bits in big-endian order, and higher bits are dropped. Two bytes
        /// give four base64 characters with one pad, so 0x1234 becomes "EjQ=" and then "EjQ".
        /// </summary>
        public string Encode_UInt16(int value)
        {

            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return Convert.ToBase64String(new byte[]
                {
                    bytes[2],
                    bytes[3]
                }).TrimEnd('=');
        }


        /// <summary>
        /// The erase command gets no reply at once, so after the wait a separate transaction with
        /// the bare ID reads the status.
        /// </summary>
        public async Task<BootloaderResponse> Erase(bool allowIncompleteIdResponse = false)
        {
            await Device.Connection.WriteLineNoResponse(Device.DeviceID + "E");
            await Task.Delay(TimeSpan.FromSeconds(8));  // Estimated wait for response

            if ((await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.Is10VPlus)
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID))
                    : Rev24ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID));
                return response;
            }
            else
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID))
                    : ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID));
                return response;
            }
        }

        /// <summary>
        /// 10V-plus devices are sent data unchanged, while other devices get it prefixed with the
        /// device ID.
        /// </summary>
        public async Task<BootloaderResponse> Program(string data, bool allowIncompleteIdResponse = false)
        {
            if ((await Device.ManufactureInfo.Read.ResultOrRun(3)).Version.Is10VPlus)
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(data))
                    : Rev24ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(data));
                return response;
            }
            else
            {
                var response = allowIncompleteIdResponse
                    ? IncompleteIDResponseParser(await Device.Connection.Transact(Device.DeviceID + data))
                    : ResponseParser(Device.DeviceID).Parse(await Device.Connection.Transact(Device.DeviceID + data));
                return response;
            }
        }

        /// <summary>
        /// Expects four tokens: the exact device ID, a version that must equal 1, then the result
        /// and state integers. Sprache's Parse throws if any of them fails to match.
        /// </summary>
        static Parser<BootloaderResponse> ResponseParser(string deviceID)
        {
            return from _deviceID in ParseUtil.VisibleToken(ParseUtil.VisibleString.Where(x => x == deviceID))
                   from _version in ParseUtil.VisibleToken(ParseUtil.Int.Where(x => x == 1))
                   from result in ParseUtil.VisibleToken(ParseUtil.Int)
                   from state in ParseUtil.VisibleToken(ParseUtil.Int)
                   select new BootloaderResponse(BootloaderResultUtil.From(result), BootloaderStateUtil.From(state));
        }
        /// <summary>
        /// Accepts either the device ID or "@" first, then a status flag, version and load target
        /// that are read but not checked, and finally the result and state.
        /// </summary>
        static Parser<BootloaderResponse> Rev24ResponseParser(string deviceID)
        {
            return from _deviceID in ParseUtil.VisibleToken(ParseUtil.VisibleString.Where(x => (x == deviceID) || (x == "@")))
                   from _statusFlag in ParseUtil.VisibleToken(ParseUtil.VisibleString)
                   from _version in ParseUtil.VisibleToken(ParseUtil.Int)
                   from _loadTarget in ParseUtil.VisibleToken(ParseUtil.Int)
                   from result in ParseUtil.VisibleToken(ParseUtil.Int)
                   from state in ParseUtil.VisibleToken(ParseUtil.Int)
                   select new BootloaderResponse(BootloaderResultUtil.From(result), BootloaderStateUtil.From(state));
        }
        /// <summary>
        /// Counts every digit in the reply, including any in the device ID, and needs exactly
        /// three, using the second as the result and the third as the state. For "A 1 0 3" the
        /// digits are 1, 0 and 3, giving result 0 and state 3. An empty reply gives HardwareError
        /// and a wrong digit count gives InvalidValue, both with FailedProgram.
        /// </summary>
        BootloaderResponse IncompleteIDResponseParser(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return new BootloaderResponse(BootloaderResult.HardwareError, BootloaderState.FailedProgram);
            }
            var digitsOnly = response.Where(char.IsDigit).ToArray();
            if (digitsOnly == null || digitsOnly.Length == 0 || digitsOnly.Length != 3)
            {
                return new BootloaderResponse(BootloaderResult.InvalidValue, BootloaderState.FailedProgram);
            }

            return new BootloaderResponse(BootloaderResultUtil.From(digitsOnly[1] - '0'), BootloaderStateUtil.From(digitsOnly[2] - '0'));
        }
    }
}
