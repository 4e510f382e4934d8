/*
 * Sets display units on a CODA device, and the firmware version read on each call decides how each
 * unit category is stored. On 2.21.7 or later, mass, volumetric, total mass and total volumetric
 * unit IDs are written to device registers. On older firmware they are only stored in the
 * DisplayUnits_* signals, whose Values streams carry the changes. Standard volumetric units are
 * written from 2.26.0 onward and are ignored on older firmware, while temperature units are always
 * held locally. Every call sets Device.UnitsNeedUpdate, and full scale is re-read unless the
 * caller skips it.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.CODA
{
    public class Units
    {
        /// <summary>
        /// Each pair of property and Changes stream wraps one Signal: setting the property updates
        /// the signal's Value, and the Changes stream exposes its Values.
        /// </summary>
        public Option<UnitOfMeasure> DisplayUnits_Mass
        {
            set => _DisplayUnits_Mass.Value = value;
            get => _DisplayUnits_Mass.Value;
        }
        public IObservable<Option<UnitOfMeasure>> DisplayUnits_MassChanges => _DisplayUnits_Mass.Values;
        private readonly Signal<Option<UnitOfMeasure>> _DisplayUnits_Mass;

        public Option<UnitOfMeasure> DisplayUnits_Volumetric
        {
            set => _DisplayUnits_Volumetric.Value = value;
            get => _DisplayUnits_Volumetric.Value;
        }
        public IObservable<Option<UnitOfMeasure>> DisplayUnits_VolumetricChanges => _DisplayUnits_Volumetric.Values;
        private readonly Signal<Option<UnitOfMeasure>> _DisplayUnits_Volumetric;

        public Option<UnitOfMeasure> DisplayUnits_TotalMass
        {
            set => _DisplayUnits_TotalMass.Value = value;
            get => _DisplayUnits_TotalMass.Value; 
        }
        public IObservable<Option<UnitOfMeasure>> DisplayUnits_TotalMassChanges => _DisplayUnits_TotalMass.Values;
        private readonly Signal<Option<UnitOfMeasure>> _DisplayUnits_TotalMass;

        public Option<UnitOfMeasure> DisplayUnits_TotalVol
        {
            set => _DisplayUnits_TotalVol.Value = value;
            get => _DisplayUnits_TotalVol.Value;
        }
        public IObservable<Option<UnitOfMeasure>> DisplayUnits_TotalVolChanges => _DisplayUnits_TotalVol.Values;
        private readonly Signal<Option<UnitOfMeasure>> _DisplayUnits_TotalVol;


        public Option<UnitOfMeasure> DisplayUnits_Temp
        {
            set => _DisplayUnits_Temp.Value = value;
            get => _DisplayUnits_Temp.Value;
        }
        public IObservable<Option<UnitOfMeasure>> DisplayUnits_TempChanges => _DisplayUnits_Temp.Values;
        private readonly Signal<Option<UnitOfMeasure>> _DisplayUnits_Temp;

        private readonly CODADevice Device;

        public Units(CODADevice device)
        {
            Device = device;
            // All five local unit signals start as None and remain None until SetUnits stores a
            // unit for that category.
            _DisplayUnits_Mass = SignalUtil.Signal<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None);
            _DisplayUnits_Volumetric = SignalUtil.Signal<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None);
            _DisplayUnits_TotalMass = SignalUtil.Signal<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None);
            _DisplayUnits_TotalVol = SignalUtil.Signal<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None);
            _DisplayUnits_Temp = SignalUtil.Signal<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None);
        }

        /// <summary>
        /// Each unit is set with its full-scale read skipped, and one full-scale read runs at the
        /// end. An empty array still triggers that read.
        /// </summary>
        public async Task SetUnits(UnitOfMeasure[] units)
        {
            foreach (var unit in units)
            {
                await SetUnits(unit: unit, skipUpdate: true);
            }
            await Device.Flow.ReadFullScale.Run();
        }

        public async Task SetUnits(UnitOfMeasure unit, bool skipUpdate=false)
        {
            var modernVersion = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;
            
            var supportsRate = modernVersion.AtLeast(2, 26, 0);

            switch (unit.Category)
            {
                case Category.OPMTrueMassFlow:
                    if (modernVersion.AtLeast(2, 21, 7))
                        await Device.Write(1134, unit.ID);
                    else
                        DisplayUnits_Mass = unit;
                    break;
                case Category.OPMVolumetricFlow:
                    if (modernVersion.AtLeast(2, 21, 7))
                        await Device.Write(1135, unit.ID);
                    else
                        DisplayUnits_Volumetric = unit;
                    break;
                case Category.OPMStdVolumetricFlow:
                    if (supportsRate)
                        await Device.Write(1144, unit.ID);
                    break;
                case Category.OPMTotalMassFlow:
                    // Both total categories write register 1138, which Totalizer.ReadUnits reads
                    // as the unit ID. It interprets that ID using the type in register 1137.
                    if (modernVersion.AtLeast(2, 21, 7))
                        await Device.Write(1138, unit.ID);
                    else
                        DisplayUnits_TotalMass = unit;
                    break;
                case Category.OPMTotalVolumetricFlow:
                    if (modernVersion.AtLeast(2, 21, 7))
                        await Device.Write(1138, unit.ID);
                    else
                        DisplayUnits_TotalVol = unit;
                    break;
                case Category.Temperature:
                    DisplayUnits_Temp = unit;
                    break;
            }

            // This is set for every category, including ones where nothing was written or stored.
            Device.UnitsNeedUpdate = true;

            if (!skipUpdate)
            {
                await Device.Flow.ReadFullScale.Run();
            }
        }
    }
}
