/*
 * Builds a device action node for setting a totalizer batch size from a numeric value and a unit
 * whose choices follow the statistic the selected device reports for its batch size. Each device
 * selection starts an asynchronous read of that statistic. The result is stored in a signal and
 * refills the unit list. The device list is narrowed by model, control support and firmware
 * version. SetTotalizerBatchAction refuses to build until a statistic has been detected and a unit
 * chosen.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using Cyvira.Core.Timing;
using Newtonsoft.Json;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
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
        /// The saved action is upcast so the base node can restore its device selection.
        /// </summary>
        public SetTotalizerBatchActionNode(int depth, AppManagerFV manager, Option<SetTotalizerBatchAction> initial) : base(depth, manager, initial.Map(x => (DeviceAction)x))
        {
            // Starts as None and only becomes Some after a device read returns a statistic, which
            // SetTotalizerBatchAction checks before building.
            BatchSizeStatistic = SignalUtil.Signal(Option<Statistic>.None);
            BatchSizeHeader = new Label { Content = "Batch Size", VerticalAlignment = VerticalAlignment.Center, FontSize = 20 };
            // With no saved action the value node defaults to the constant numeric value type;
            // otherwise the saved value is restored.
            BatchSize = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)), x => TypedOption.From(x.Value)));
            Unit = NodeManagerFV.HintComboBox("Unit");
            Unit.MinWidth = 150;
            // Until a device statistic is known, the unit list is built without a statistic.
            Unit.SetItemsSource(StatisticValueNode.UnitItems(Option<Statistic>.None));
            // The saved unit, or None with no saved action, is kept so it can be reselected after
            // the item list is replaced.
            var savedUnit = initial.Match(() => Option<UnitOfMeasure>.None, x => x.Unit);
            Unit.SelectedValue = savedUnit;

            // The units follow the batch size statistic the chosen device reports; the saved unit
            // is selected once its statistic's units are listed.
            Device.SelectedDevice
                .Select(device => Observable.FromAsync(() => ReadBatchSizeStatistic(device)))
                .Switch()
                .ObserveOnWPF()
                .Subscribe(x => x.IfSome(s =>
                {
                    // Switch keeps only the newest device's read, so an earlier slower read cannot
                    // overwrite it, and IfSome ignores None results, leaving the previous
                    // statistic and units in place. The current choice wins over the saved unit
                    // and is reapplied after the items change.
                    var selected = Unit.SelectedValue ?? savedUnit;
                    BatchSizeStatistic.Value = s;
                    Unit.SetItemsSource(StatisticValueNode.UnitItems(s));
                    Unit.SelectedValue = selected;
                }))
                .DisposeOnWindowClose(Element);

            Panel.Children.Add(BatchSizeHeader.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(BatchSize.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(Unit.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        /// <summary>
        /// Only BASIS and CODA devices are read, each through its totalizer's batch size read. An
        /// absent device or any other type yields None. Otherwise the statistic of the returned
        /// measurement is passed back.
        /// </summary>
        private static async Task<Option<Statistic>> ReadBatchSizeStatistic(Option<IDevice> device)
        {
            var batchSize = device.HasValue(out var value) ? value switch
            {
                BASISDevice basis => await Option.Try(() => basis.Totalizer.ReadBatchSize.ResultOrRun()),
                CODADevice coda => await Option.Try(() => coda.Totalizer.ReadBatchSize.ResultOrRun()),
                _ => Option<Measurement>.None,
            } : Option<Measurement>.None;
            return batchSize.Map(x => x.Info.Statistic);
        }

        protected override bool FilterDevices(IDevice device)
        {
            // Uses results already read from the device, and an absent result excludes it. BASIS
            // needs firmware 2.8.0 or later. CODA needs a control type that provides a control and
            // version 2.5.5 or later. Any other type needs a control and version 10.0.0 or later.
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
            // The statistic is not passed on, but a unit is only accepted once the device's batch
            // size statistic has been read.
            if (!BatchSizeStatistic.Value.HasValue(out _))
            {
                throw new Exception("Batch Size Statistic not detected yet.");
            }

            // Null or any value other than an Option<UnitOfMeasure> throws. An Option holding None
            // passes through.
            var unit = Unit.SelectedValue switch
            {
                Option<UnitOfMeasure> option => option,
                _ => throw new Exception("Must select Unit.")
            };

            return new SetTotalizerBatchAction(device,
                batchSize,
                unit);
        }
    }
}
