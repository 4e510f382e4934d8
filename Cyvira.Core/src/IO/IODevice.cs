/*
 * Drives an I/O board through the AIOUSB library. A static looper re-runs the shared DetectDevices
 * query every 3 seconds. Each IODevice finds its board in the latest detection result by serial
 * number whenever it needs the board index. A per-instance 20 ms polling loop does analog setup
 * when needed, reads inputs through queries and publishes success or error status. All library
 * calls go through one static lock, and any non-zero return code becomes an exception. Until a
 * detection result holds a matching board, Info() cannot find it, so detection must be running
 * before reads or writes succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.IO
{
    public class IODevice : IChange
    {
        /// <summary>
        /// Detection is built once per process. GetInfos runs as a task inside a query, and the
        /// looper re-runs that query with the same Run(3) call used for every query in this file.
        /// </summary>
        static IODevice()
        {
            DetectDevices = new Query<ImmutableList<IODeviceInfo>>(() =>
                TaskUtil.From(GetInfos));

            DeviceDetector = new Looper(async _ =>
                await DetectDevices.Run(3), TimeSpan.FromSeconds(3));
        }
        
        public static void StartDetecting()
        {
            DeviceDetector.Start();
        }
        
        public static Task StopDetecting()
        {
            return DeviceDetector.Stop();
        }

        /// <summary>
        /// Combines the four configuration change streams, so a change to any of serial number,
        /// name, IO type or analog config shows up here.
        /// </summary>
        public Changes Changes => new Changes()
            .With(SerialNumberChanges)
            .With(NameChanges)
            .With(IOTypeChanges)
            .With(AnalogConfigChanges);

        public IObservable<IODeviceStatus> Status => _Status.OnTaskPool();
        /// <summary>
        /// Replay size 1 hands a new subscriber only the most recent status, not the full history.
        /// </summary>
        private readonly ReplaySubject<IODeviceStatus> _Status = new ReplaySubject<IODeviceStatus>(1);
        
        public Query<ImmutableList<bool>> ReadDigitalInputs { get; }
        public Query<ImmutableList<bool>> ReadDigitalOutputs { get; }
        public Query<ImmutableList<double>> ReadAnalogInputs { get; }
        public Query<ImmutableList<double>> ReadAnalogOutputs { get; }

        /// <summary>
        /// MAX_DI and MAX_DO are 16 because the digital reads and writes below cover two bytes, or
        /// 16 bits, for each direction.
        /// </summary>
        public const int MAX_DI = 16;
        public const int MAX_DO = 16;
        public const int MAX_AI = 16;
        public const int MAX_AO = 4;
        
        private static readonly Looper DeviceDetector;
        /// <summary>
        /// Shared by all instances and static methods, so no two AIOUSB calls run at the same time,
        /// even across different boards.
        /// </summary>
        private static readonly object AIOUSBLock = new object();
        
        public static Query<ImmutableList<IODeviceInfo>> DetectDevices { get; }

        private readonly Signal<ulong> _SerialNumber;
        public ulong SerialNumber
        {
            get => _SerialNumber.Value;
            set => _SerialNumber.Value = value;
        }

        public IObservable<ulong> SerialNumberChanges => _SerialNumber.Values;
        
        private readonly Signal<string> _Name;
        public string Name
        {
            get => _Name.Value;
            set => _Name.Value = value;
        }
        
        public IObservable<string> NameChanges => _Name.Values;
        
        private readonly Signal<IOType> _IOType;
        public IOType IOType
        {
            get => _IOType.Value;
            set => _IOType.Value = value;
        }
        
        public IObservable<IOType> IOTypeChanges => _IOType.Values;
        
        private readonly Signal<ImmutableList<AnalogConfig>> _AnalogConfig;
        public ImmutableList<AnalogConfig> AnalogConfig
        {
            get => _AnalogConfig.Value;
            set => _AnalogConfig.Value = value;
        }
        public IObservable<ImmutableList<AnalogConfig>> AnalogConfigChanges => _AnalogConfig.Values;
        
        /// <summary>
        /// Starts as MAX_AO zeros and is replaced only after a successful analog write, because
        /// analog outputs are never read back from hardware.
        /// </summary>
        private readonly Locked<ImmutableList<double>> AnalogOutputsCache = LockedUtil.Locked(ImmutableList.ToImmutableList(new double[MAX_AO]));
        private readonly Looper CommandPoller;

        public IODevice(ulong serialNumber, string name, IOType ioType, ImmutableList<AnalogConfig> analogConfig)
        {
            _SerialNumber = serialNumber.Signal();
            _Name = name.Signal();
            _IOType = ioType.Signal();
            _AnalogConfig = analogConfig.Signal();

            // DIO_ReadAll fills 4 bytes, and bytes 2 and 3 hold the inputs. BitArray expands them
            // least significant bit first into 16 bools, so dio[2] = 0x05 makes channels 1 and 3
            // true.
            ReadDigitalInputs = new Query<ImmutableList<bool>>(() =>  TaskUtil.From(() =>
            {
                var dio = new byte[4];
                AssertResult(AIOUSBLock.Lock(() =>
                    AIOUSB.DIO_ReadAll(Info().Index, dio)), nameof(AIOUSB.DIO_ReadAll));
                return new BitArray(new[] {dio[2], dio[3]})
                    .Cast<bool>().ToImmutableList();   
            }));
            
            // Same read as the inputs, but bytes 0 and 1 hold the output states.
            ReadDigitalOutputs = new Query<ImmutableList<bool>>(() =>  TaskUtil.From(() =>
            {
                var dio = new byte[4];
                AssertResult(AIOUSBLock.Lock(() =>
                    AIOUSB.DIO_ReadAll(Info().Index, dio)), nameof(AIOUSB.DIO_ReadAll));
                return new BitArray(new[] {dio[0], dio[1]})
                    .Cast<bool>().ToImmutableList();   
            }));
            
            // The scan is read into a 128-value buffer, and only the first MAX_AI voltages are
            // returned.
            ReadAnalogInputs = new Query<ImmutableList<double>>(() =>  TaskUtil.From(() =>
            {
                var volts = new double[128];
                AssertResult(AIOUSBLock.Lock(() =>
                    AIOUSB.ADC_GetScanV(Info().Index, volts)), nameof(AIOUSB.ADC_GetScanV));
                return ((IEnumerable<double>)volts).Take(MAX_AI).ToImmutableList(); 
            }));
            
            // Returns the cached values from the last analog write without touching the hardware.
            ReadAnalogOutputs = new Query<ImmutableList<double>>(() =>  TaskUtil.From(() =>
                AnalogOutputsCache.Value));
            
           
            // Captured by the loop closure. It stays true until one full pass succeeds, so any
            // failure makes the next pass redo Initialize.
            var needsInitialize = true;
            CommandPoller = new Looper(async token =>
            {
                // IOType is read once per pass, so a change made during the pass does not mix
                // digital and analog decisions.
                var ioType = IOType;
                try
                {
                    if (needsInitialize) await Initialize();
                    
                    if (ioType.HasDigital())
                        await ReadDigitalInputs.Run(3);
                        
                    if (ioType.HasAnalog())
                        await ReadAnalogInputs.Run(3);

                    needsInitialize = false;

                    _Status.OnNext(new IODeviceSuccess(this));
                }
                catch (Exception ex)
                {
                    needsInitialize = true;
                    
                    _Status.OnNext(new IODeviceError(this, ex));
                    // Waits 250 ms after an error before the loop schedules its next 20 ms pass,
                    // which slows retries while the board is failing.
                    await Task.Delay(250);
                }
            }, TimeSpan.FromMilliseconds(20));
        }
        
        /// <summary>
        /// The index is looked up again on every call, because a re-detection can give the same
        /// serial number a different index. When no detection result exists yet, an empty list is
        /// searched.
        /// </summary>
        public IODeviceInfo Info() =>
            DetectDevices.Result.Or(() => ImmutableList<IODeviceInfo>.Empty)
                .TryFind(x => x.SerialNumber == SerialNumber).RequireValue(
                    $"IO Device with name ({Name}) and serial number ({SerialNumber}) not detected.");
        
        public void StartPolling() =>
            CommandPoller.Start();
        
        /// <summary>
        /// After the loop stops, a success status is published so observers no longer hold a stale
        /// error.
        /// </summary>
        public async Task StopPolling()
        {
            await CommandPoller.Stop();
            _Status.OnNext(new IODeviceSuccess(this));
        }
        
        /// <summary>
        /// BitArray.CopyTo packs the bools least significant bit first from byte 0. For example,
        /// [true, false, true] gives dio[0] = 0x05. Channels not supplied, and bytes 2 and 3, are
        /// sent as zero. Info() runs first, so an undetected board fails before the length check.
        /// </summary>
        public void WriteDigitalOutputs(ImmutableList<bool> value)
        {
            var info = Info();
            var dio = new byte[4];
            if (value.Count > MAX_DO)
                throw new InvalidOperationException(
                    $"Maximum number of supported digital outputs per IO device is {MAX_DO}.");
            new BitArray(value.ToArray()).CopyTo(dio, 0);
            
            AssertResult(AIOUSBLock.Lock(() => 
                AIOUSB.DIO_WriteAll(info.Index, dio)), nameof(AIOUSB.DIO_WriteAll));
        }

        public void WriteAnalogOutputs(ImmutableList<double> value)
        {
            if (value.Count > MAX_AO)
                throw new InvalidOperationException(
                    $"Maximum number of supported analog outputs per IO device is {MAX_AO}.");

            // DACMultiDirect takes interleaved (channel, counts) ushort pairs plus the pair count.
            // Volts on a 0–5 range scale to 0–65535, so 2.5 becomes 32767.5, which the cast
            // truncates to 32767.
            AssertResult(AIOUSBLock.Lock(() => AIOUSB.DACMultiDirect(Info().Index,
                    value.SelectMany((x, i) => new[]
                    {
                        (ushort)i, (ushort)((x / 5.0) * ushort.MaxValue)
                    }).ToArray(), (uint) value.Count)), nameof(AIOUSB.DACMultiDirect));

            // Reached only when the write succeeded, since AssertResult throws on a non-zero code.
            AnalogOutputsCache.Value = value;
        }

        /// <summary>
        /// Channel is 1-based. The last digital output read is used, or all 16 false if none exists
        /// yet, and the whole set is written back with one channel changed.
        /// </summary>
        public void UpdateDigitalOutput(int channel, Func<bool, bool> update)
        {
            var current = ReadDigitalOutputs.Result.Or(() => Enumerable.Repeat(false, MAX_DO).ToImmutableList());
            WriteDigitalOutputs(current.SetItem(channel-1, update(current[channel - 1])));
        }
        
        /// <summary>
        /// Same read-modify-write as the digital version, based on the analog cache, or MAX_AO
        /// zeros if the query has no result.
        /// </summary>
        public void UpdateAnalogOutput(int channel, Func<double, double> update)
        {
            var current = ReadAnalogOutputs.Result.Or(() => Enumerable.Repeat(0.0, MAX_AO).ToImmutableList());
            WriteAnalogOutputs(current.SetItem(channel-1, update(current[channel - 1])));
        }
        
        public static void WriteBoardRange(IODeviceInfo info)
        {
            AssertResult(AIOUSBLock.Lock(() => AIOUSB.DACSetBoardRange(info.Index, 0)),
                nameof(AIOUSB.DACSetBoardRange));
        }

        /// <summary>
        /// Each of the first 16 config bytes describes one channel: x % 8 gives the range code, and
        /// x &gt;= 8 marks it differential. For example, 10 decodes to range code 2, differential.
        /// </summary>
        public static ImmutableList<AnalogConfig> ReadAnalogConfig(IODeviceInfo info)
        {
            var configSize = 20u;
            var configBytes = new byte[configSize];
            AssertResult(AIOUSBLock.Lock(() =>
                    AIOUSB.ADC_GetConfig(info.Index, configBytes, ref configSize)), nameof(AIOUSB.ADC_GetConfig));

            return configBytes.Take(MAX_AI).Select(x =>
                new AnalogConfig((AnalogRangeCode)(x % 8), x >= 8)).ToImmutableList();
        }
        /// <summary>
        /// Reads the current config first, so bytes not covered by the supplied entries, including
        /// bytes 16–19, are written back unchanged. Each entry is encoded as its range code plus 8
        /// when differential.
        /// </summary>
        public static void WriteAnalogConfig(IODeviceInfo info, ImmutableList<AnalogConfig> config)
        {
            var configSize = 20u;
            var configBytes = new byte[configSize];
            if (config.Count > MAX_AI)
                throw new InvalidOperationException(
                    $"Maximum number of supported analog input configs per IO device is {MAX_AI}.");

            AssertResult(AIOUSBLock.Lock(() =>
                AIOUSB.ADC_GetConfig(info.Index, configBytes, ref configSize)), nameof(AIOUSB.ADC_GetConfig));

            config.Select(x => (byte) ((ulong)x.RangeCode + (x.IsDifferential ? 8ul : 0ul))).ToArray()
                .CopyTo(configBytes, 0);
            
            AssertResult(AIOUSBLock.Lock(() =>
                AIOUSB.ADC_SetConfig(info.Index, configBytes, ref configSize)), nameof(AIOUSB.ADC_SetConfig));
        }

        public static void WriteAnalogOversampleCount(IODeviceInfo info, byte count)
        {
            AssertResult(AIOUSBLock.Lock(() =>
                AIOUSB.ADC_SetOversample(info.Index, count)), nameof(AIOUSB.ADC_SetOversample));
        }
        
        /// <summary>
        /// Limits 0 to 15 scan all 16 channels, matching MAX_AI and the 16 values kept by
        /// ReadAnalogInputs.
        /// </summary>
        public static void WriteFullAnalogScanLimits(IODeviceInfo info)
        {
            AssertResult(AIOUSBLock.Lock(() =>
                AIOUSB.ADC_SetScanLimits(info.Index, 0, 15)), nameof(AIOUSB.ADC_SetScanLimits));
        }
        
        /// <summary>
        /// Does nothing for digital-only devices. Otherwise it refreshes detection so Info() finds
        /// the board, then sets board range, scan limits, oversampling and per-channel config, in
        /// that order.
        /// </summary>
        public async Task Initialize()
        {
            if (IOType.HasAnalog())
            {
                await DetectDevices.Run(3);
                var info = Info();
                WriteBoardRange(info);
                WriteFullAnalogScanLimits(info);
                WriteAnalogOversampleCount(info, 255);
                WriteAnalogConfig(info, AnalogConfig);
            }
        }
        
        /// <summary>
        /// GetDevices returns a bitmask in which bit i set means a device at index i. The 500 ms
        /// sleep happens outside the lock, so other boards' calls can proceed meanwhile. The serial
        /// number read is tried up to 3 times until it returns 0. A device whose information or
        /// serial query fails is left out of the list.
        /// </summary>
        private static ImmutableList<IODeviceInfo> GetInfos()
        {
            var list = new List<IODeviceInfo>();
            
            var numDevices = AIOUSBLock.Lock(() =>
            {
                AIOUSB.ClearDevices();
                return AIOUSB.GetDevices();
            });
            
            Thread.Sleep(500);

            for (var i = 0; i < 32; i++)
            {
                if ((numDevices & 1 << i) == 0) continue;

                var pid = 0u;
                var name = "";
                var dioBytes = 0u;
                var counters = 0u;

                var code = AIOUSBLock.Lock(() =>
                    AIOUSB.QueryDeviceInformation((uint) i, out pid, out _, out name, out dioBytes, out counters));
                
                var serialNumber = 0ul;
                
                var code2 = 1u;
                
                for (var j = 0; j < 3 && code2 != 0; j++)
                {
                    code2 = AIOUSBLock.Lock(() =>
                        AIOUSB.GetDeviceSerialNumber((uint) i, out serialNumber));   
                }

                if (code == 0 && code2 == 0)
                {
                    list.Add(new IODeviceInfo((uint)i, pid, name, dioBytes,counters, serialNumber));
                }
            }

            return list.ToImmutableList();
        }
        
        /// <summary>
        /// A zero code means success. Any other code throws, with the function name and code in the
        /// message.
        /// </summary>
        private static void AssertResult(uint result, string functionName)
        {
            if(result != 0)
                throw new Exception($"{functionName} failed with code ({result}).");
        }
    }
    
    /// <summary>
    /// Structure lists all six fields, so two infos with identical fields compare by that tuple.
    /// </summary>
    public class IODeviceInfo : Structural
    {
        public uint Index { get; }
        public uint PID { get; }
        public string Name { get; }
        public uint DIOBytes { get; }
        public uint Counters { get; }
        public ulong SerialNumber { get; }

        public override object Structure => 
            (Index, PID, Name, DIOBytes, Counters, SerialNumber);

        public IODeviceInfo(uint index, uint pid, string name, uint dioBytes, uint counters, ulong serialNumber)
        {
            Index = index;
            PID = pid;
            Name = name;
            DIOBytes = dioBytes;
            Counters = counters;
            SerialNumber = serialNumber;
        }
    }

    public class AnalogConfig : Structural
    {
        public AnalogRangeCode RangeCode { get; }
        public bool IsDifferential { get; }
        
        public override object Structure => (RangeCode, IsDifferential);
        
        public AnalogConfig(AnalogRangeCode rangeCode, bool isDifferential)
        {
            RangeCode = rangeCode;
            IsDifferential = isDifferential;
        }
    }
    
    /// <summary>
    /// Status identity rests on the device alone. The error subclass adds the exception to its
    /// structure, so two errors from one device differ when their exceptions differ.
    /// </summary>
    public abstract class IODeviceStatus : Structural
    {
        public IODevice IODevice { get; }
        
        public override object Structure => IODevice;
        
        public IODeviceStatus(IODevice device)
        {
            IODevice = device;
        }
    }

    public class IODeviceSuccess : IODeviceStatus
    {
        public IODeviceSuccess(IODevice device) : base(device)
        { }
    }

    public class IODeviceError : IODeviceStatus
    {
        public Exception Error { get; }
        
        public override object Structure => (base.Structure, Error);
        
        public IODeviceError(IODevice device, Exception error) : base(device)
        {
            Error = error;
        }
    }

    public static class IOUtil
    {
        public static bool HasDigital(this IOType source) =>
            source == IOType.DigitalOnly || source == IOType.Both;
        
        public static bool HasAnalog(this IOType source) =>
            source == IOType.AnalogOnly || source == IOType.Both;

        /// <summary>
        /// Maps each range code to its volt bounds. The default branch throws for any value with no
        /// named code, such as a number cast from a config byte.
        /// </summary>
        public static (int Min, int Max) ToRange(this AnalogRangeCode source)
        {
            switch (source)
            {
                case AnalogRangeCode.ZeroToTen: return (0, 10);
                case AnalogRangeCode.NegTenToTen: return (-10, 10);
                case AnalogRangeCode.ZeroToFive: return (0, 5);
                case AnalogRangeCode.NegFiveToFive: return (-5, 5);
                case AnalogRangeCode.ZeroToTwo: return (0, 2);
                case AnalogRangeCode.NegTwoToTwo: return (-2, 2);
                case AnalogRangeCode.ZeroToOne: return (0, 1);
                case AnalogRangeCode.NegOneToOne: return (-1, 1);
                default: throw new Exception($"Unexpected analog range code ({source}).");
            }
        }
    }
}
