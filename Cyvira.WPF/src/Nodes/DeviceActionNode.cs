/*
 * Editors for actions that target a device. The abstract base lays out a horizontal panel that
 * starts with a device picker, narrowed by the overridable FilterDevices, and subclasses append
 * their own controls after it. The setpoint and gas nodes watch the picker's SelectedDevice stream
 * and asynchronously read the device's control type or gas table. Switch keeps only the newest
 * read, and results are applied on the WPF thread; the subscriptions are disposed when the window
 * closes. Each UserAction assembles the core action from the current control values and throws
 * when input is missing.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
    public abstract class DeviceActionNode : ActionNode
    {
        protected readonly AppManagerWPF Manager;
        public override FrameworkElement Element { get { return Panel; } }

        protected readonly StackPanel Panel;
        protected readonly DeviceParameterValueNode Device;

        public DeviceActionNode(int depth, AppManagerWPF manager, Option<DeviceAction> initial) : base(depth)
        {
            this.Manager = manager;

            this.Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            // FilterDevices is virtual, so the subclass override is the one handed to the picker
            // even though this runs in the base constructor.
            this.Device = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Device), "Device", FilterDevices, true);

            Panel.Children.Add(Device.Element);
        }

        /// <summary>
        /// The default accepts every device.
        /// </summary>
        protected virtual bool FilterDevices(IDevice device) { return true; }
    }
    public class SimpleDeviceActionNode : DeviceActionNode
    {
        /// <summary>
        /// Maps the device user value to the concrete action, letting one node class serve any
        /// action that needs only a device.
        /// </summary>
        private readonly Func<UserValue<DeviceReference>, UserAction> _UserAction;

        public SimpleDeviceActionNode(int depth, AppManagerWPF manager, Option<DeviceAction> initial, Func<UserValue<DeviceReference>, UserAction> userAction) : base(depth, manager, initial)
        {
            _UserAction = userAction;
        }

        public override UserAction UserAction()
        {
            // The device value is read anew on each call, so it reflects the picker at that
            // moment.
            return _UserAction.Invoke(Device.UserValue());
        }
    }
    public class SetpointActionNode : DeviceActionNode
    {
        private readonly Label SetpointHeader;
        private readonly ValueNode<double> Setpoint;
        private readonly ComboBox Unit;
        /// <summary>
        /// Holds the statistic detected so far, starting from the saved action's statistic or None
        /// for a new node.
        /// </summary>
        private readonly Signal<Option<Statistic>> SetpointStatistic;

        public SetpointActionNode(int depth, AppManagerWPF manager, Option<SetpointAction> initial) : base(depth, manager, initial.Map(x => (DeviceAction)x))
        {
            var statistic = initial.Map(x => x.Info.Statistic);
            SetpointStatistic = SignalUtil.Signal(statistic);
            SetpointHeader = new Label { Content = statistic.Match(() => "Setpoint", x => x.Name), VerticalAlignment = VerticalAlignment.Center, FontSize = 20 };
            // A new node starts as a constant numeric value; a saved action restores its value
            // node one level deeper.
            Setpoint = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)), x => TypedOption.From(x.Value)));
            Unit = NodeManager.HintComboBox("Unit");
            Unit.MinWidth = 150;
            Unit.SetItemsSource(StatisticValueNode.UnitItems(statistic));
            // A new node pre-selects Option None, which SetpointAction accepts because it only
            // checks the value's type.
            Unit.SelectedValue = initial.Match(() => Option<UnitOfMeasure>.None, x => x.Info.Unit);

            // The setpoint statistic is the control statistic of the chosen device; a device
            // that gives none keeps the last one.
            Device.SelectedDevice
                .Select(device => Observable.FromAsync(() => ControlStatistic(device)))
                .Switch()
                .ObserveOnWPF()
                .Subscribe(x => x.IfSome(s =>
                {
                    // By now Switch has dropped reads for earlier selections, so header, units and
                    // statistic follow the current device.
                    SetpointStatistic.Value = s;
                    SetpointHeader.Content = s.Name;
                    Unit.SetItemsSource(StatisticValueNode.UnitItems(s));
                }))
                .DisposeOnWindowClose(Element);

            // Adding order fixes left-to-right order, and the left margin spaces each control 10
            // units from the previous one.
            Panel.Children.Add(SetpointHeader.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(Setpoint.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(Unit.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        private static async Task<Option<Statistic>> ControlStatistic(Option<IDevice> device)
        {
            // No device yields None, which leaves the current statistic untouched.
            if (!device.HasValue(out var value)) return Option<Statistic>.None;
            // Option.Try turns any failure of the read into None.
            var controlType = await Option.Try(() => value.Control.ReadType.ResultOrRun());
            // A control type with no control statistic also gives None.
            return controlType.Bind(x => x.HasControl(out var statistic) ? statistic.Some() : Option<Statistic>.None);
        }

        /// <summary>
        /// BASIS always has a setpoint; other devices are offered once their control type has been
        /// read and reports a control statistic.
        /// </summary>
        protected override bool FilterDevices(IDevice device)
        {
            // Reads Result rather than ResultOrRun, so the filter never waits on a device; a
            // device whose type is not read yet is left out unless it is BASIS.
            return device.Type == DeviceType.BASIS
                || (device.Control.ReadType.Result.HasValue(out ControlType controlType) && controlType.HasControl(out _));
        }

        public override UserAction UserAction()
        {
            return SetpointAction();
        }
        public SetpointAction SetpointAction()
        {
            UserValue<DeviceReference> device = Device.UserValue();
            UserValue<double> value = Setpoint.UserValue();
            // Device and value are read first, so their errors surface before a missing statistic.
            if (!SetpointStatistic.Value.HasValue(out Statistic statistic))
                throw new Exception("Setpoint Statistic not detected yet.");
            Option<UnitOfMeasure> unit;
            // Nothing selected throws, while a selected None option passes as no unit.
            if (Unit.SelectedValue is Option<UnitOfMeasure> option_)
                unit = option_;
            else throw new Exception("Must select Unit.");

            MeasurementInfo info = new MeasurementInfo(statistic, unit);

            return new SetpointAction(device, value, info);
        }
    }
    public class SetGasActionNode : DeviceActionNode
    {
        private readonly ComboBox Gas;

        public SetGasActionNode(int depth, AppManagerWPF manager, Option<SetGasAction> initial) : base(depth, manager, initial.Map(x => (DeviceAction)x))
        {
            Gas = NodeManager.HintComboBox("Gas");
            Gas.MinWidth = 150;
            // Items are shown by their Name property.
            Gas.DisplayMemberPath = nameof(Core.Data.Gas.Name);
            initial.IfSome(x =>
            {
                // Until the device's table arrives, the list holds only the saved gas so that it
                // can appear selected.
                Gas.ItemsSource = new[] { x.Gas };
                Gas.SelectedItem = x.Gas;
            });

            // The gas table of the chosen device; the selection is kept while that gas is listed.
            Device.SelectedDevice
                .Select(device => Observable.FromAsync(async () => device.HasValue(out var value) ? await Option.Try(() => value.Gas.ReadTable.ResultOrRun()) : Option<ImmutableList<Gas>>.None))
                .Switch()
                .ObserveOnWPF()
                .Subscribe(x => x.IfSome(gases =>
                {
                    // Replacing ItemsSource can clear the selection, so it is saved first and set
                    // again; WPF keeps it only if the new table contains a matching gas.
                    var selected = Gas.SelectedItem;
                    Gas.ItemsSource = gases;
                    Gas.SelectedItem = selected;
                }))
                .DisposeOnWindowClose(Element);

            Panel.Children.Add(Gas.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        /// <summary>
        /// Changing the gas is not supported on CODA devices.
        /// </summary>
        protected override bool FilterDevices(IDevice device)
        {
            return device.Type != DeviceType.CODA;
        }

        public override UserAction UserAction()
        {
            return SetGasAction();
        }
        public SetGasAction SetGasAction()
        {
            UserValue<DeviceReference> device = Device.UserValue();
            Gas gas;
            // A null selection throws.
            if (Gas.SelectedItem is Gas gas_)
                gas = gas_;
            else throw new Exception("Must select Gas.");

            return new SetGasAction(device, gas);
        }
    }
}
