/*
 * Shows a combo box for picking a device or, optionally, a custom device variable, and turns the
 * pick into a value. The list is rebuilt whenever the device list, the custom device variable list
 * or a 2-second timer emits; all three are joined with CombineLatest and passed through
 * WPFUtil.ObserveOnWPF before subscribing. The initial value is applied once, on the first
 * rebuild. Each selection change resolves the chosen ID to a device and publishes it through
 * SelectedDevice. UserValue converts the chosen ID into a constant device value or a variable
 * reference, and throws when nothing valid is chosen.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.Core.Util;
using Cyvira.Core.References;
using Cyvira.Core.CustomValues;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    public class DeviceParameterValueNode : ValueNode<DeviceReference>
    {
        /// <summary>
        /// Starts as None and is updated only from the combo box's SelectionChanged handler in the
        /// constructor.
        /// </summary>
        private readonly Signal<Option<IDevice>> _SelectedDevice = SignalUtil.Signal(Option<IDevice>.None);
        public IObservable<Option<IDevice>> SelectedDevice => _SelectedDevice.Values;

        private readonly AppManagerFV Manager;
        private readonly bool AllowVariables;
        private readonly ComboBox Device;

        public override FrameworkElement Element => Device;

        public DeviceParameterValueNode(int depth, AppManagerFV manager, Option<UserValue<DeviceReference>> initial, string hint, Func<IDevice, bool> filter = null, bool allowVariables = true) : base(depth)
        {
            // A null filter accepts every device, so the code below can call filter without a null
            // check.
            if (filter == null) filter = _ => true;
            Manager = manager;
            AllowVariables = allowVariables;
            Device = NodeManagerFV.HintComboBox(hint);
            Device.MinWidth = 150;
            Device.SelectionChanged += (sender, e) => _SelectedDevice.Value = Selected();
            var deviceManager = manager.DeviceManager;
            var customValueManager = manager.CustomValueManager;
            // Guards the initial selection so it is applied only once; later refreshes leave the
            // user's choice alone.
            var first = true;
            // CombineLatest emits only after every source has emitted once, and Interval first
            // ticks after 2 seconds, so the list first fills about 2 seconds after construction.
            WPFUtil.ObserveOnWPF
            (
                deviceManager.DevicesChanges.CombineLatest(customValueManager.CustomDeviceVariablesChanges, Observable.Interval(TimeSpan.FromSeconds(2)), (devices, variables, _) => (devices, variables))
            )
                .Subscribe
                (
                    x =>
                    {
                        var (devices, variables) = x;
                        // Each entry pairs the ID, which becomes the combo box's selected value,
                        // with a display name.
                        var deviceNames = devices
                                          .Where(k => filter(k.Value))
                                          .Select(o => ObjectUtil.Named(o.ID, o.Value.NameOrDefault))
                            ;
                        // A variable whose constant value does not resolve is kept whatever the
                        // filter says; a variable that resolves is kept only if its device passes
                        // the filter.
                        var variableNames = variables
                                            .Where
                                            (
                                                s => !s.Value.Value.ConstantValue.Resolve().HasValue(out var device) || filter(device)
                                            )
                                            .Select
                                            (
                                                @as => ObjectUtil.Named(@as.ID, @as.Value.Name)
                                            )
                            ;
                        // Replaces the whole item list on every emission, including the timer
                        // ticks.
                        Device.SetItemsSource
                        (
                            (AllowVariables ? deviceNames.Concat(variableNames) : deviceNames)
                        );
                        if (first)
                        {
                            initial.IfSome
                            (
                                @do =>
                                {
                                    if (@do is ConstantDeviceValue v)
                                    {
                                        Device.SelectedValue = v.ConstantValue.ID;
                                    }
                                    // An initial variable reference is ignored when variables are
                                    // disallowed, which leaves the box unselected.
                                    if (AllowVariables && @do is CustomDeviceVariableReferenceValue v3)
                                    {
                                        Device.SelectedValue = v3.CustomDeviceVariable.ID;
                                    }
                                }
                            );
                            first = false;
                        }
                    }
                )
                .DisposeOnWindowClose(Element);
        }
        /// <summary>
        /// Devices are searched before variables, so if an ID matches both, the device wins. A
        /// variable yields its resolved device, or None if it does not resolve.
        /// </summary>
        private Option<IDevice> Selected()
        {
            if (!(Device.SelectedValue is Guid id))
            {
                return Option<IDevice>.None;
            }
            if (Manager.DeviceManager.Devices.TryFind(x => x.ID == id).HasValue(out var device1))
            {
                return Option.Some(device1.Value);
            }
            if (AllowVariables)
            {
                if (Manager.CustomValueManager.CustomDeviceVariables.TryFind(x => x.ID == id).HasValue(out var device))
                {
                    if (device.Value.Value.ConstantValue.Resolve().HasValue(out var device2))
                    {
                        return Option.Some(device2);
                    }
                }
            }
            return Option<IDevice>.None;
        }
        /// <summary>
        /// Throws rather than returning an empty value, so callers must handle an unselected or
        /// stale choice.
        /// </summary>
        public override UserValue<DeviceReference> UserValue()
        {
            if (!(Device.SelectedValue is Guid id))
            {
                throw new Exception("Must select Device.");
            }
            var deviceManager = Manager.DeviceManager;
            var customValueManager = Manager.CustomValueManager;
            if (deviceManager.Devices.TryFind(x => x.ID == id).HasValue(out var _))
            {
                // The reference stores the ID and a lookup closure, so the device is found through
                // the device manager when the reference is resolved, not now.
                return new ConstantDeviceValue(new DeviceReference(id, guid => deviceManager.Find(guid).Map(x => x.Value)));
            }
            if (AllowVariables)
            {
                if (customValueManager.CustomDeviceVariables.TryFind(x => x.ID == id).HasValue(out var v))
                {
                    // The variable reference likewise resolves later, by searching the current
                    // custom device variable list for the ID.
                    return new CustomDeviceVariableReferenceValue(new CustomDeviceVariableReference(id, guid => customValueManager.CustomDeviceVariables.TryFind(unique => unique.ID == guid).Map(x => x.Value)));
                }
            }
            // Reached when the selected ID is no longer in either list, or is a variable while
            // variables are disallowed.
            throw new Exception($"Device or Device Variable ID ({id}) was not found.");
        }
    }
}
