using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Threading.Tasks;

namespace Cyvira.Core.Devices
{
    /// <summary>
    /// A device is compared by similarity and exposes its command groups as separate interfaces.
    /// </summary>
    public interface IDevice : ISimilar<IDevice>, IStructural, IChange
    {
        String NameOrDefault { get; }
        String DeviceID { get; set; }
        bool IsPolling { get; }
        /// <summary>
        /// Reads device info first unless readInfo is false.
        /// </summary>
        Task StartPolling(bool readInfo = true);
        Task StopPolling();
        ICalibration Calibration { get; }
        IManufactureInfo ManufactureInfo { get; }
        ISTP STP { get; }
        IGas Gas { get; }
        IControl Control { get; }
        IDataFrame DataFrame { get; }
        IMeasurement Measurement { get; }
        /// <summary>
        /// Settable; a new value shows up through ConnectionChanges.
        /// </summary>
        Connection Connection { get; set; }
        DeviceType Type { get; }
        IObservable<DevicePollingStatus> PollingStatus { get; }
        TimeSpan PollingRate { get; set; }


        /// <summary>
        /// Sends one line and returns the response as text.
        /// </summary>
        Task<String> Transact(String line, Option<TransactSettings> settings = default);
        Task<String> TransactDataFrame(Option<TransactSettings> settings = default);

        /// <summary>
        /// Clears pending transaction data.
        /// </summary>
        Task TransactClear();

        Task<bool> Exists();

        // Note: done this way because change detection is a pain in the ass right now when a setting
        // like serial port is changed.
        IObservable<Connection> ConnectionChanges { get; }

        // Each of the returned strings are each lines of the response
        IObservable<String> TransactTable(String line, Option<TransactSettings> settings = default);
        /// <summary>
        /// Collects every line of the table response into one list.
        /// </summary>
        Task<ImmutableList<String>> TransactTableAll(String line, Option<TransactSettings> settings = default);
        /// <summary>
        /// Settable, so history can be replaced as a whole list.
        /// </summary>
        ImmutableList<OptimizationResult> OptimizationHistory { get; set; }
        ImmutableList<ResponseAnalysisResult> ResponseAnalysisHistory { get; set; }
    }
}
