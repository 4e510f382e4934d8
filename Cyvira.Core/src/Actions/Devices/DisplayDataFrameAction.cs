/*
 * Reads a device's data frame when the action runs and pushes it as a single progress item. Run
 * resolves the device reference and picks the read path from the device's Type. BASIS and generic
 * devices read their DataFrame directly. CODA devices read all measurements and build a DataFrame
 * from them plus their joined original texts. DisplayDataFrameProgress holds the result and puts
 * its original text into the message.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;

namespace Cyvira.Core.Actions.Devices
{
    /// <summary>
    /// Reads and displays the <see cref="DataFrame"/> of a <see cref="IDevice"/>.
    /// </summary>
    public class DisplayDataFrameAction : DeviceAction
    {
        #region Properties
        public override object Structure => Device;
        #endregion

        #region Constructors
        public DisplayDataFrameAction(UserValue<DeviceReference> device) : base(device)
        {
        }
        #endregion
        
        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var device = (await Device.GetValue()).Require();
            // The casts below assume Type agrees with the runtime class; a device whose Type
            // disagrees with its class makes the cast throw InvalidCastException.
            switch (device.Type)
            {
                case DeviceType.BASIS:
                    progress.OnNext(new DisplayDataFrameProgress(device, await ((BASISDevice)device).DataFrame.Read.ResultOrRun()));
                    break;
                case DeviceType.CODA:
                    var coda = (CODADevice) device;
                    var measurements = await coda.Measurement.ReadAll.ResultOrRun();
                    // Each measurement's Original text is appended followed by a space, so
                    // measurements "A" and "B" give "A B ".
                    var orig = string.Empty;
                    measurements.ForEach(x => orig += x.Original + " ");
                    progress.OnNext(new DisplayDataFrameProgress(device, new DataFrame(measurements, orig)));
                    break;
                default:
                    progress.OnNext(new DisplayDataFrameProgress(device, await ((Device)device).DataFrame.Read.ResultOrRun()));
                    break;
            }
        });
    }

    /// <summary>
    /// The progress of running a <see cref="DisplayDataFrameAction"/>.
    /// </summary>
    public class DisplayDataFrameProgress : DeviceActionProgress
    {
        #region Properties
        public override string Message => $"Data Frame of Device {Device.NameOrDefault}: {DataFrame.Original}";

        /// <summary>
        /// Structure here is the frame itself, not the device the base class reports.
        /// </summary>
        public override object Structure => DataFrame;

        public DataFrame DataFrame { get; }
        #endregion

        #region Constructors
        public DisplayDataFrameProgress(IDevice device, DataFrame dataFrame): base(device)
        {
            DataFrame = dataFrame;
        }
        #endregion
    }
}
