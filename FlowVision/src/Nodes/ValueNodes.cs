/*
 * Builds WPF editors for user-configurable values, where each node exposes an Element to host and
 * a UserValue() method that reads the current control state into a value model. A dynamic node
 * pairs a type selector with a child editor produced by a factory, and swaps that child when the
 * selection changes. The binary math node nests two numeric dynamic nodes one level deeper. IO
 * nodes pick a device from a live, filtered device list plus a channel, and the constant node
 * parses a text box. Values are only read when UserValue() is called, so invalid input surfaces
 * then as an exception.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Model;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FlowVision.Views.Nodes
{
    /// <summary>
    /// Element is the control a parent places in its layout; UserValue builds a value from the
    /// controls each time it is called, and Depth records the nesting level passed in by the
    /// parent.
    /// </summary>
    public abstract class ValueNode<T>
    {
        public abstract FrameworkElement Element { get; }
        public abstract UserValue<T> UserValue();

        public int Depth { get; }

        /// <summary>
        /// DynamicValueNode copies this onto its type selector so the selector lines up with the
        /// child editor; subclasses can override it.
        /// </summary>
        public virtual VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Center;

        public ValueNode(int depth)
        {
            Depth = depth;
        }
    }






    /// <summary>
    /// Shows a combo box of value types followed by an editor for the selected type; the editor is
    /// rebuilt whenever the selection changes.
    /// </summary>
    public abstract class DynamicValueNode<T> : ValueNode<T>
    {
        public static readonly Brush OutlineBrush = Application.Current.TryFindResource("CyviraTextD2") as Brush;

        private readonly Border Border;
        private readonly StackPanel Panel;
        private readonly ComboBox Type;
        /// <summary>
        /// Not readonly because the SelectionChanged handler replaces it; UserValue always reads
        /// whichever child is current.
        /// </summary>
        private ValueNode<T> Parameters;

        public override FrameworkElement Element => Border;

        protected DynamicValueNode(
            int depth,
            AppManagerFV manager,
            ImmutableList<Named<Type>> types,
            TypedOption<UserValue<T>> initial,
            Func<int, TypedOption<UserValue<T>>, ValueNode<T>> valueNode) : base(depth)
        {
            // Each listed type must be UserValue<T> or derive from it; otherwise the constructor
            // throws before any control is built.
            if (!types.Select(x => x.Value).All(typeof(UserValue<T>).IsAssignableFrom))
            {
                throw new Exception("Expected all types to have type UserValue<" + typeof(T).Name + ">.");
            }

            Border = new Border
            {
                BorderBrush = OutlineBrush,
                BorderThickness = new Thickness(1),
            };

            Border.SetResourceReference(Border.BackgroundProperty, "Background-3");

            Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(5),
            };

            Type = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 150,
                Height = 50
            };

            Type.SetItemsSource(types);

            // Picks the first entry whose type is assignable from the initial type, so an initial
            // subtype matches its base entry; if nothing matches, no item is selected but the
            // child editor is still built from initial.
            if (types.TryFind(x => x.Value.IsAssignableFrom(initial.Type)).HasValue(out var selectedType))
            {
                Type.SelectedValue = selectedType.Value;
            }

            Type.SetResourceReference(Control.ForegroundProperty, "CyviraText");

            // The first child receives the full initial option, so an existing value can prefill
            // it.
            Parameters = valueNode(depth, initial);

            Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;

            Border.Child = Panel;
            Panel.Children.Add(Type);
            Panel.Children.Add(Parameters.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));

            // The old child is removed and a new one is built from an option holding only the
            // chosen type, so anything typed into the previous editor is discarded.
            Type.SelectionChanged += (object sender, SelectionChangedEventArgs e) =>
            {
                Panel.Children.Remove(Parameters.Element);
                Parameters = valueNode(depth, new TypedOption<UserValue<T>>((Type)Type.SelectedValue));
                // Index 1 keeps the new editor directly to the right of the combo box, which is
                // always at index 0.
                Panel.Children.Insert(1, Parameters.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
                Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;
            };
        }

        /// <summary>
        /// Exceptions from the child's own validation propagate to the caller unchanged.
        /// </summary>
        public override UserValue<T> UserValue()
        {
            return Parameters.UserValue();
        }
    }




    /// <summary>
    /// Supplies the node manager's numeric type list and its factory, so nested editors are created
    /// through the same manager.
    /// </summary>
    public class NumericDynamicValueNode : DynamicValueNode<double>
    {
        public NumericDynamicValueNode(int depth, AppManagerFV manager, TypedOption<UserValue<double>> initial) 
            : base(depth, manager, manager.NodeManagerFV.AvailableNumericUserValueTypes, initial, manager.NodeManagerFV.From)
        {
        }
    }






    /// <summary>
    /// Holds a fixed value and returns that same instance on every call; its element is hidden, so
    /// nothing is shown for it.
    /// </summary>
    public class SimpleValueNode<T> : ValueNode<T>
    {
        public override FrameworkElement Element { get; } = new FrameworkElement
        {
            Visibility = Visibility.Hidden,
        };

        private readonly UserValue<T> _UserValue;

        public SimpleValueNode(int depth, UserValue<T> value) : base(depth)
        {
            _UserValue = value;
        }

        public override UserValue<T> UserValue()
        {
            return _UserValue;
        }
    }






    /// <summary>
    /// Lets the user pick an IO device and a channel; subclasses turn that selection into a
    /// concrete device value.
    /// </summary>
    public abstract class IOValueNode<T> : ValueNode<T>
    {
        protected readonly AppManagerFV Manager;
        private readonly StackPanel Panel;
        private readonly ComboBox IODevice;
        private readonly ComboBox Channel;

        public abstract IODeviceValue<T> IODeviceValue();

        public override FrameworkElement Element => Panel;

        protected IOValueNode(int depth, AppManagerFV manager, Option<IODeviceValue<T>> initial, int numChannels, Func<Unique<IODevice>, bool> filter = null) : base(depth)
        {
            Manager = manager;

            Panel = new StackPanel { Orientation = Orientation.Horizontal };

            IODevice = NodeManagerFV.HintComboBox("Device");
            Channel = NodeManagerFV.HintComboBox("Channel");

            // Channels are numbered from 1, so numChannels 16 gives items 1 to 16; without an
            // initial value, channel 1 is selected.
            Channel.ItemsSource = Enumerable.Range(1, numChannels).ToImmutableList();
            Channel.SelectedItem = initial.Match(() => 1, x => x.Channel);

            // The flag makes the initial device selection apply only on the first device list
            // emitted; later emissions just refresh the items.
            bool first = true;
            Manager.IODeviceManager.IODevicesChanges
                .Select(xs => xs.Where(filter))
                .ObserveOnWPF()
                .Subscribe(devices =>
                {
                    // Each item pairs the device ID with its display name, so SelectedValue yields
                    // the Guid that Validate checks.
                    IODevice.SetItemsSource(devices.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                    if (first)
                    {
                        initial.IfSome(x => { IODevice.SelectedValue = x.IODevice.ID; });
                        first = false;
                    }
                })
                .DisposeOnWindowClose(Element);

            Panel.Children.Add(IODevice);
            Panel.Children.Add(Channel.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
        }

        /// <summary>
        /// Reads the current selections and throws with a user-facing message if either the device
        /// or the channel is missing.
        /// </summary>
        protected (Guid, int) Validate()
        {
            var (id, channel) = (IODevice.SelectedValue, Channel.SelectedItem);

            Guid _id;
            if (id is Guid)
            {
                _id = (Guid)id;
            }
            else
            {
                throw new Exception("Must select IO Device.");
            }

            int _channel;
            if (channel is int)
            {
                _channel = (int)channel;
            }
            else
            {
                throw new Exception("Must select Channel.");
            }

            return (_id, _channel);
        }

        /// <summary>
        /// Searches the manager's device list at call time and returns an empty option when no
        /// device has that ID.
        /// </summary>
        protected static Option<IODevice> ResolveReference(IODeviceManager ioDeviceManager, Guid id)
        {
            return ioDeviceManager.IODevices.TryFind(unique => unique.ID == id).Map(x => x.Value);
        }

        public override UserValue<T> UserValue()
        {
            return IODeviceValue();
        }
    }

    public class AnalogInputValueNode : IOValueNode<double>
    {
        /// <summary>
        /// Offers 16 input channels and lists only devices whose IO type reports analog support.
        /// </summary>
        public AnalogInputValueNode(int depth, AppManagerFV manager, Option<AnalogInputValue> initial) : base(depth, manager, initial.Map<IODeviceValue<double>>(x => x), 16, x => x.Value.IOType.HasAnalog())
        {
        }

        public override IODeviceValue<double> IODeviceValue()
        {
            return AnalogInputValue();
        }

        public AnalogInputValue AnalogInputValue()
        {
            var (id, channel) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;

            // The reference keeps the ID and a resolver that captures the manager, so the device
            // is looked up when the reference resolves rather than fixed now.
            return new AnalogInputValue(new IODeviceReference(
                id,
                _id => ResolveReference(ioDeviceManager, _id)
                ),
                channel
            );
        }
    }

    public class AnalogOutputValueNode : IOValueNode<double>
    {
        /// <summary>
        /// Offers 4 output channels with the same analog-only device filter as the input node.
        /// </summary>
        public AnalogOutputValueNode(int depth, AppManagerFV manager, Option<AnalogOutputValue> initial) : base(depth, manager, initial.Map<IODeviceValue<double>>(x => x), 4, x => x.Value.IOType.HasAnalog())
        {
        }

        public override IODeviceValue<double> IODeviceValue()
        {
            return AnalogOutputValue();
        }

        public AnalogOutputValue AnalogOutputValue()
        {
            var (id, channel) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;

            // Built the same way as the input value: the device is resolved later by ID through
            // the captured manager.
            return new AnalogOutputValue(new IODeviceReference(
                id,
                _id => ResolveReference(ioDeviceManager, _id)
                ),
                channel
            );
        }
    }






    public class ConstantNumericValueNode : ValueNode<double>
    {
        public static readonly Brush TextColor = Application.Current.TryFindResource("CyviraText") as Brush;

        private readonly TextBox Value;

        public override FrameworkElement Element => Value;


        public ConstantNumericValueNode(int depth, Option<ConstantNumericValue> initial) : base(depth)
        {
            Value = NodeManagerFV.HintTextBox("Value");
            Value.MinWidth = 100;
            // With no initial value the box starts at "0"; otherwise the stored constant is
            // formatted back to text.
            Value.Text = initial.Match(() => "0", x => x.ConstantValue.ToStringFull(0));
            Value.SetResourceReference(Control.ForegroundProperty, "CyviraText");
        }

        public override UserValue<double> UserValue()
        {
            return ConstantNumericValue();
        }

        /// <summary>
        /// Parses the text on every call; text that is not a number throws with the given message
        /// instead of producing a value.
        /// </summary>
        public ConstantNumericValue ConstantNumericValue()
        {
            return new ConstantNumericValue(
                Value.Text.ParseDouble()
                .RequireValue("Value must be a valid number.")
            );
        }
    }






    /// <summary>
    /// Lays out a left operand editor, an operator selector and a right operand editor in one row.
    /// </summary>
    public class BinaryMathValueNode : ValueNode<double>
    {
        private readonly StackPanel Panel;

        private readonly ValueNode<double> Left, Right;

        private readonly ComboBox Operator;

        public override FrameworkElement Element => Panel;

        public BinaryMathValueNode(int depth, AppManagerFV manager, Option<BinaryMathValue> initial) : base(depth)
        {
            // Without an initial value, the left operand uses the manager's default numeric type
            // and the right operand is a constant.
            var defaultLeft = new TypedOption<UserValue<double>>(manager.NodeManager.DefaultNumericValueType);
            var defaultRight = new TypedOption<UserValue<double>>(typeof(ConstantNumericValue));

            Panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };

            // Operands are created at depth + 1 because they nest inside this node.
            Left = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => defaultLeft, x => x.Left.From()));

            Right = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => defaultRight, x => x.Right.From()));

            Operator = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 100,
                Height = 50
            };

            Operator.SetItemsSource(new[] {
                ObjectUtil.Named(BinaryMathOperator.Add, "x + y"),
                ObjectUtil.Named(BinaryMathOperator.Subtract, "x - y"),
                ObjectUtil.Named(BinaryMathOperator.Multiply, "x * y"),
                ObjectUtil.Named(BinaryMathOperator.Divide, "x / y"),
                ObjectUtil.Named(BinaryMathOperator.Modulo, "x mod y"),
                ObjectUtil.Named(BinaryMathOperator.ToThePower, "x to the y power"),
                ObjectUtil.Named(BinaryMathOperator.LogBase, "Log base x of y"),
                ObjectUtil.Named(BinaryMathOperator.Min, "Min(x, y)"),
                ObjectUtil.Named(BinaryMathOperator.Max, "Max(x, y)"),
                ObjectUtil.Named(BinaryMathOperator.Round, "Round x to y places"),
                ObjectUtil.Named(BinaryMathOperator.BankersRound, "Round x to y places (banker's)"),
            });

            // Defaults to addition when no initial value is given.
            Operator.SelectedValue = initial.Match(() => BinaryMathOperator.Add, x => x.MathOperator);

            Panel.Children.Add(Left.Element);
            Panel.Children.Add(Operator.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
            Panel.Children.Add(Right.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
        }

        public override UserValue<double> UserValue()
        {
            return BinaryMathValue();
        }

        /// <summary>
        /// Both operands are read before the operator, so an invalid operand throws before the
        /// operator selection is used.
        /// </summary>
        public BinaryMathValue BinaryMathValue()
        {
            return new BinaryMathValue(
                Left.UserValue(),
                Right.UserValue(),
                (BinaryMathOperator)Operator.SelectedValue
            );
        }
    }
}
