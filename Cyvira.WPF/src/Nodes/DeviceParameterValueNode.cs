/*
 * Builds a device picker whose items are the filtered devices and, when allowed, the custom device
 * variables. It keeps a signal with the device the current choice resolves to. A combined stream
 * re-fills the items whenever the device list or the variable list changes, and on a two-second
 * timer. The initial value is selected on the first fill only. The chosen ID is turned into a
 * device value or a variable reference only when UserValue is called, which throws if nothing
 * usable is chosen.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using References = Cyvira.Core.References;

#nullable enable

namespace Cyvira.WPF.Views.Nodes
{
    public class DeviceParameterValueNode : ValueNode<References.DeviceReference>
    {
        /// <summary>
        /// Holds the device resolved from the current selection, or None; SelectedDevice exposes
        /// its changes.
        /// </summary>
        private readonly Signal<Option<IDevice>> _SelectedDevice = SignalUtil.Signal(Option<IDevice>.None);

        private readonly AppManagerWPF Manager;
        private readonly bool AllowVariables;

        private readonly ComboBox Device;

        public IObservable<Option<IDevice>> SelectedDevice => _SelectedDevice.Values;

        public override FrameworkElement Element => Device;

        public DeviceParameterValueNode(int depth,
            AppManagerWPF manager,
            Option<UserValue<References.DeviceReference>> initial,
            string hint,
            Func<IDevice, bool>? filter = null,
            bool allowVariables = true) : base(depth)
        {
            // A missing filter accepts every device, so a null argument never has to be checked
            // later.
            filter ??= _ => true;

            Manager = manager;
            AllowVariables = allowVariables;

            Device = NodeManager.HintComboBox(hint);
            Device.MinWidth = 150;
            // Each selection change re-resolves the chosen ID and pushes the result to
            // SelectedDevice.
            Device.SelectionChanged += (sender, e) => _SelectedDevice.Value = SelectedDeviceValue();

            var deviceManager = manager.DeviceManager;
            var customValueManager = manager.CustomValueManager;

            var first = true;

            // Rebuilds the combo box items from one combined emission of the device and variable
            // lists.
            void Set((ImmutableList<Unique<IDevice>> devices, ImmutableList<Unique<CustomDeviceVariable>> variables) x)
            {
                var (devices, variables) = x;
                
                var names = devices
                    .Where(s => filter(s.Value))
                    .Select(s => ObjectUtil.Named(s.ID, s.Value.NameOrDefault));

                // A variable whose constant value does not resolve to a device is always listed;
                // one that resolves is listed only if that device passes the filter.
                var customNames = variables
                    .Where(x =>
                    {
                        return !x.Value.Value.ConstantValue.Resolve().HasValue(out var device)
                               || filter(device);
                    })
                    .Select(x => ObjectUtil.Named(x.ID, x.Value.Name));

                Device.SetItemsSource(AllowVariables ? names.Concat(customNames) : names);
                
                // The initial value is applied once, so the later refreshes (including the
                // two-second ticks) leave the user's selection alone.
                if (first)
                {
                    initial.IfSome(x =>
                    {
                        if (x is ConstantDeviceValue reference)
                        {
                            Device.SelectedValue = reference.ConstantValue.ID;
                        }

                        // With variables disabled, an initial variable reference is ignored and
                        // the box stays unselected.
                        if (AllowVariables
                            && x is CustomDeviceVariableReferenceValue custom
                           )
                        {
                            Device.SelectedValue = custom.CustomDeviceVariable.ID;
                        }
                    });

                    first = false;
                }
            }

            // CombineLatest emits only after every source has produced a value, and Interval first
            // ticks after its period, so the items appear about two seconds in. From then on they
            // are re-set every two seconds and on each list change. The subscription is disposed
            // when the element's window closes.
            Observable.CombineLatest(deviceManager.DevicesChanges,
                    customValueManager.CustomDeviceVariablesChanges,
                    Observable.Interval(TimeSpan.FromSeconds(2)),
                    (devices, variables, _) => (devices, variables))
                .ObserveOnWPF()
                .Subscribe(Set)
                .DisposeOnWindowClose(Element);
        }

        /// <summary>
        /// Maps the selected ID to a device, checking real devices before variables. A selection
        /// that is not a Guid (including none) gives None, as does a variable whose value does not
        /// resolve.
        /// </summary>
        private Option<IDevice> SelectedDeviceValue()
        {
            Guid id;

            if (Device.SelectedValue is Guid a_id)
            {
                id = a_id;
            }
            else
            {
                return Option<IDevice>.None;
            }

            if (Manager.DeviceManager.Devices
                .TryFind(x => x.ID == id)
                .HasValue(out var device)
               )
            {
                return Option.Some(device.Value);
            }

            if (AllowVariables
                && Manager.CustomValueManager.CustomDeviceVariables
                    .TryFind(x => x.ID == id)
                    .HasValue(out var custom)
                && custom.Value.Value.ConstantValue.Resolve()
                    .HasValue(out var value)
               )
            {
                return Option.Some(value);
            }

            return Option<IDevice>.None;
        }

        /// <summary>
        /// Devices are checked before variables, so an ID found among devices always gives a
        /// constant device value. The reference keeps only the ID and looks it up again when
        /// resolved.
        /// </summary>
        public override UserValue<References.DeviceReference> UserValue()
        {
            Guid id;

            if (Device.SelectedValue is Guid a_id)
            {
                id = a_id;
            }
            else
            {
                // No selection is a user error; callers get this message as the exception text.
                throw new Exception("Must select Device.");
            }

            var deviceManager = Manager.DeviceManager;
            var customValueManager = Manager.CustomValueManager;

            if (deviceManager.Devices
                .TryFind(x => x.ID == id)
                .HasValue(out _)
               )
            {
                return new ConstantDeviceValue(
                    new References.DeviceReference(id,
                        id => deviceManager.Find(id)
                            .Map(x => x.Value))
                );
            }

            if (AllowVariables
                && customValueManager.CustomDeviceVariables
                    .TryFind(x => x.ID == id)
                    .HasValue(out _)
               )
            {
                return new CustomDeviceVariableReferenceValue(
                    new References.CustomDeviceVariableReference(
                        id,
                        id => customValueManager.CustomDeviceVariables
                            .TryFind(unique => unique.ID == id)
                            .Map(x => x.Value)
                    )
                );
            }

            // Reached when the chosen ID was removed from both lists after it was listed.
            throw new Exception($"Device or Device Variable ID ({id}) was not found.");
        }
    }
}
