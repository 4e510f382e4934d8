/*
 * Reads one data frame from a CODA device and shows it as progress. Run resolves the device, then
 * awaits the measurement read-all query through ResultOrRun with an argument of 3. It emits the
 * resulting list in a progress record.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{
    public class CODADisplayDataFrameAction : CODADeviceAction
    {
        public override object Structure => Device;

        public CODADisplayDataFrameAction(UserValue<CODADeviceReference> device) : base (device)
        {
        }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new CODADisplayDataFrameProgress(device, await device.Measurement.ReadAll.ResultOrRun(3)));
            });
    }

    public class CODADisplayDataFrameProgress : CODADeviceActionProgress
    {
        public ImmutableList<Measurement> Measurements { get; }
        /// <summary>
        /// Indexes the first three measurements directly, so the list must hold at least three
        /// entries; a shorter list throws when the message is built.
        /// </summary>
        public override string Message => 
            "Data Frame from Device " + 
            Device.NameOrDefault + ": " +  
            Measurements[0].Original + "  " + 
            Measurements[1].Original + "  " + 
            Measurements[2].Original;
        
        public override object Structure => Measurements;

        public CODADisplayDataFrameProgress(CODADevice device, ImmutableList<Measurement> measurements) : base(device)
        {
            Measurements = measurements;
        }
    }

}
