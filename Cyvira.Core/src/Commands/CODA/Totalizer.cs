/*
 * Exposes a CODA device's totalizer through queries for its type, units and batch size, plus
 * setters and reset, pause and resume commands. Register 1137 holds the type code, where 0, 1 and
 * 2 stand for mass, volume and standard volume. Register 1138 holds the unit ID and register 1015
 * holds the batch size as a float. ReadBatchSize takes ReadUnits' result to choose between the
 * total-mass and total-volume statistic.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Data;

namespace Cyvira.Core.Commands.CODA
{
    public class Totalizer {
        private readonly CODADevice Device;

        public Query<TotalizerType> ReadType { get; }

        public Query<UnitOfMeasure> ReadUnits { get; }

        public Query<Data.Measurement> ReadBatchSize { get; }

        public Totalizer(CODADevice device)
        {
            Device = device;

            ReadType = new Query<TotalizerType>(async () =>
            {
                int type = await Device.ReadInteger(1137);
                TotalizerType val;
                switch(type)
                {
                    case 0:
                        val = TotalizerType.Mass;
                        break;
                    case 1:
                        val = TotalizerType.Volume;
                        break;
                    case 2:
                        val = TotalizerType.StandardVolume;
                        break;
                    default:
                        // Any code outside 0–2 fails the query.
                        throw new Exception($"Unexpected totalizer type ({type}).");
                }
                return val;
            });

            ReadUnits = new Query<UnitOfMeasure>(async () =>
            {
                int type = await Device.ReadInteger(1137);
                // Only code 0 maps to the mass-total category. Codes 1 and 2 both look up the unit
                // ID among total volumetric units.
                Category category = (type == 0 ? Category.OPMTotalMassFlow : Category.OPMTotalVolumetricFlow);
                int id = await Device.ReadInteger(1138);

                return FeatureProperties.Units.Find(category: category, id: id);
            });

            ReadBatchSize = new Query<Data.Measurement>(async () =>
            {
                var batchSize = await Device.ReadFloat(1015);
                UnitOfMeasure displayUnits = await ReadUnits.ResultOrRun();

                return new Data.Measurement(
                        new MeasurementInfo(
                            displayUnits.Category == Category.OPMTotalMassFlow ? FeatureProperties.Statistics.ID.CODATotalMass : FeatureProperties.Statistics.ID.CODATotalVol, // 992 -> OPM_TOTAL_MASSFLOW, 993 -> OPM_TOTAL_VOLFLOW
                            displayUnits.ID),
                        typeof(float),
                        MeasurementUtils.AsOption(batchSize),
                        MeasurementUtils.AsTruncatedString(batchSize)
                    );
            });
        }

        public async Task SetType(TotalizerType type)
        {
            // The inverse of ReadType: any type other than Mass or Volume is written as 2.
            int typeVal = (type == TotalizerType.Mass ? 0 : (type == TotalizerType.Volume ? 1 : 2));
            await Device.Write(1137, typeVal);
        }

        /// <summary>
        /// Sets the totalizer batch size in the current engineering units.
        /// </summary>
        /// <param name="batchsize">The new seting for the totalized flow at which * sign will be momentarily be shown on the LCD.</param>
        public async Task SetBatchSize(float batchsize)
        {
            await Device.WriteFloat(1015, batchsize);
            // Re-runs the query so ReadBatchSize holds the value stored on the device after the
            // write.
            await ReadBatchSize.Run();
        }

        public async Task Reset() => await Device.SpecialCommand((byte)SubCMD.TOTALIZER_RESET, 0);

        public async Task Pause() => await Device.SpecialCommand((byte)SubCMD.TOTALIZER_PAUSE, 0);

        /// <summary>
        /// Uses the same subcommand as Pause, sent with argument 1 instead of 0.
        /// </summary>
        public async Task Resume() => await Device.SpecialCommand((byte)SubCMD.TOTALIZER_PAUSE, 1);
    }
}
