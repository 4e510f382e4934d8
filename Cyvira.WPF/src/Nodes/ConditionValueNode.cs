/*
 * Builds editor nodes that each yield a boolean user value: a dynamic condition picker, digital
 * input and output pin selectors, a date picker and a True/False combo box. Each node exposes a
 * WPF element for editing and a method that reads the current control state into a core value
 * object. A required choice that is missing makes that method throw an exception carrying a short
 * message. The two IO nodes hand their base a pin limit and a device filter, then build their
 * value from the base's Validate result.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
    public class ConditionDynamicValueNode : DynamicValueNode<bool>
    {
        /// <summary>
        /// The selectable condition types and the From mapping come from the manager's node
        /// manager, so this class adds nothing beyond choosing the bool type.
        /// </summary>
        public ConditionDynamicValueNode(int depth, AppManagerWPF manager, TypedOption<UserValue<bool>> initial) : base(depth, manager, manager.NodeManager.AvailableConditionTypes, initial, manager.NodeManager.From)
        {
        }
    }
    public class DigitalInputValueNode : IOValueNode<bool>
    {
        /// <summary>
        /// The initial value is widened to IODeviceValue&lt;bool&gt; for the base, which also
        /// receives MAX_DI and a filter keeping only devices whose IO type reports digital support.
        /// </summary>
        public DigitalInputValueNode(int depth, AppManagerWPF manager, Option<DigitalInputValue> initial) : base(depth, manager, initial.Map<DigitalInputValue, IODeviceValue<bool>>(x => x), Cyvira.Core.IO.IODevice.MAX_DI, x => x.Value.IOType.HasDigital())
        {
        }

        public override IODeviceValue<bool> IODeviceValue()
        {
            return DigitalInputValue();
        }
        public DigitalInputValue DigitalInputValue()
        {
            // Validate supplies the chosen device guid and pin; only the guid goes into the
            // reference, not the device itself.
            var (deviceGuid, pin) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;
            // The lambda captures the IO device manager, so the device is looked up when the
            // reference resolves rather than now.
            IODeviceReference reference = new IODeviceReference(deviceGuid, guid => ResolveReference(ioDeviceManager, guid));

            return new DigitalInputValue(reference, pin);
        }
    }
    public class DigitalOutputValueNode : IOValueNode<bool>
    {
        /// <summary>
        /// Same wiring as the input node, but with MAX_DO as the limit.
        /// </summary>
        public DigitalOutputValueNode(int depth, AppManagerWPF manager, Option<DigitalOutputValue> initial) : base(depth, manager, initial.Map<DigitalOutputValue, IODeviceValue<bool>>(x => x), Cyvira.Core.IO.IODevice.MAX_DO, x => x.Value.IOType.HasDigital())
        {
        }

        public override IODeviceValue<bool> IODeviceValue()
        {
            return DigitalOutputValue();
        }
        public DigitalOutputValue DigitalOutputValue()
        {
            var (deviceGuid, pin) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;
            IODeviceReference reference = new IODeviceReference(deviceGuid, guid => ResolveReference(ioDeviceManager, guid));

            return new DigitalOutputValue(reference, pin);
        }
    }
    public class DateConditionNode : ValueNode<bool>
    {
        public override FrameworkElement Element { get { return Date; } }

        private readonly DateSelector Date;

        public DateConditionNode(int depth, Option<DateCondition> initial) : base(depth)
        {
            Date = new DateSelector
            {
                Selected = initial.Map(x => x.Date)
            };
        }

        public override UserValue<bool> UserValue()
        {
            return DateCondition();
        }
        public DateCondition DateCondition()
        {
            // An empty selection throws instead of falling back to some default date.
            if (!Date.Selected.HasValue(out DateTime date))
                throw new Exception("Must select Date.");

            return new DateCondition(date);
        }
    }
    public class ConstantConditionNode : ValueNode<bool>
    {
        public override FrameworkElement Element { get { return Value; } }

        private readonly ComboBox Value;

        public ConstantConditionNode(int depth, Option<ConstantCondition> initial) : base(depth)
        {
            Value = NodeManager.HintComboBox("Value");
            Value.MinWidth = 75;

            Value.SetItemsSource(new Named<bool>[]
            {
                true.Named("True"),
                false.Named("False")
            });
            // A new node starts at True; an existing condition restores its stored value.
            Value.SelectedValue = initial.Match(() => true, x => x.ConstantValue);
        }

        public override UserValue<bool> UserValue()
        {
            return ConstantCondition();
        }
        public ConstantCondition ConstantCondition()
        {
            bool value;
            // Only a selected bool passes; null or any other value throws.
            if (Value.SelectedValue is bool value_)
                value = value_;
            else throw new Exception("Must select Value.");

            return new ConstantCondition(value);
        }
    }
}
