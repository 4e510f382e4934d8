using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using FlowVision.Model;
using Cyvira.Core.Timing;
using Newtonsoft.Json;
using System;
using System.Windows.Controls;
using Cyvira.WPF.Util;

namespace FlowVision.Views.Nodes
{
    public class SetTotalizerBatchActionNode : DeviceActionNode
    {
        private readonly Label BatchSizeHeader;
        private readonly ValueNode<double> BatchSize;
        private readonly ComboBox Unit;
        private readonly Signal<Option<Statistic>> BatchSizeStatistic;

        /// <summary>
        /// Batch support depends on firmware: BASIS needs 2.8.0 or later, CODA 2.5.5 or later with
        /// a control, and all others 10.0.0 or later with a control. If the type or manufacture
        /// info has not been read yet, the device is excluded.
        /// </summary>
        protected override bool FilterDevices(IDevice device)
        {
            return device.Type switch
            {
                DeviceType.BASIS =>
                    ((BASISDevice)device).ManufactureInfo.Read.Result.HasValue(out var info) &&
                    info.Version.AtLeast(2, 8, 0),

                DeviceType.CODA =>
                    (((CODADevice)device).Control.ReadType.Result.HasValue(out var control)
                    && control.HasControl(out _)
                    && ((CODADevice)device).ManufactureInfo.Read.Result.HasValue(out var info) &&
                    ((DeviceVersion)info.Version).AtLeast(2, 5, 5)),

                _ => (((Device)device).Control.ReadType.Result.HasValue(out var control) &&
                    control.HasControl(out _) && ((Device)device).ManufactureInfo.Read.Result.HasValue(out var info) &&
                    info.Version.AtLeast(10, 0, 0))
            };
        }

        public override UserAction UserAction()
        {
            return SetTotalizerBatchAction();
        }

        public SetTotalizerBatchAction SetTotalizerBatchAction()
        {
            var device = Device.UserValue();
            var batchSize = BatchSize.UserValue();
            // The statistic itself is not passed on, but the step is still refused until it has
            // been detected, the same as for a setpoint.
            if (!BatchSizeStatistic.Value.HasValue(out _))
            {
                throw new Exception("Batch Size Statistic not detected yet.");
            }

            var unit = Unit.SelectedValue switch
            {
                Option<UnitOfMeasure> option => option,
                _ => throw new Exception("Must select Unit.")
            };

            // Only the unit travels with the batch size, unlike a setpoint, which also carries the
            // statistic.
            return new SetTotalizerBatchAction(device,
                batchSize,
                unit);
        }
    }
}
