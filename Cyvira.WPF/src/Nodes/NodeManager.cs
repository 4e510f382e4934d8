/*
 * Builds the WPF editor nodes for a tree of user conditions, numeric values and actions, and
 * supplies the type lists that the editor's pickers offer. Each From overload tests a typed option
 * against known value or action types in order and builds the matching node class, passing the
 * shared AppManagerWPF to the nodes that need it. AddActionNode lays out one row per action, a
 * menu button beside the node's element, and wires that button's context menu to remove, unwrap,
 * add, move, copy and paste rows. Every row keeps the caller's node list and panel children at
 * matching indices, and all rows made by one instance share one action clipboard. Theme brushes
 * for nesting depths are looked up from application resources, and the base brush is cached until
 * refreshed.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyvira.WPF.Views.Nodes
{
    /// <summary>
    /// Holds the app manager, the cached base brush and the two clipboards; subclasses can change
    /// the offered types, the default types and action node creation through the virtual members.
    /// </summary>
    public class NodeManager
    {
        /// <summary>
        /// Passed into most nodes built by the From overloads and used here to show message boxes
        /// when a row operation cannot go ahead.
        /// </summary>
        protected readonly AppManagerWPF Manager;

        /// <summary>
        /// Cache behind BackgroundBase; it stays null until the first read or until it is set back
        /// to null.
        /// </summary>
        private SolidColorBrush? _backgroundBase = null;

        /// <summary>
        /// Cycles through the brush list by remainder, so depth 0 uses "Background-2", depth 1
        /// "Background-3", depth 2 "Background-4", and depth 4 gives 4 % 3 = 1, back to
        /// "Background-3".
        /// </summary>
        public System.Windows.Media.Brush DepthBackground(int depth)
            => Backgrounds[depth % Backgrounds.Count];

        /// <summary>
        /// Built anew on every read from the application's current resources, so a later resource
        /// change shows up on the next lookup; each entry is the result of an as-cast, so a
        /// resource that is missing or not a SolidColorBrush gives a null entry.
        /// </summary>
        protected virtual ImmutableList<SolidColorBrush> Backgrounds
        {
            get
            {
                return new[] { System.Windows.Application.Current.TryFindResource("Background-2") as System.Windows.Media.SolidColorBrush,
                        System.Windows.Application.Current.TryFindResource("Background-3") as System.Windows.Media.SolidColorBrush,
                        System.Windows.Application.Current.TryFindResource("Background-4") as System.Windows.Media.SolidColorBrush
                       }.ToImmutableList();
            }
        }

        /// <summary>
        /// Lazily filled brush for the outermost level; reading it while the cache is null triggers
        /// RefreshBackgroundBase first.
        /// </summary>
        public SolidColorBrush BackgroundBase
        {
            get
            {
                // A null cache covers both the first read and a caller that cleared the value to
                // force a reload.
                if (null == _backgroundBase)
                {
                    RefreshBackgroundBase();
                }
                return _backgroundBase;
            }

            set
            {
                _backgroundBase = value;
            }
        }

        /// <summary>
        /// Reads "Background-1" again and stores it through the setter, so calling this after a
        /// resource change replaces the cached brush.
        /// </summary>
        public void RefreshBackgroundBase()
        {
            BackgroundBase = System.Windows.Application.Current.TryFindResource("Background-1") as System.Windows.Media.SolidColorBrush;
        }

        /// <summary>
        /// Shared by every row that AddActionNode builds on this instance: Copy stores the built
        /// action here, Paste reads it, and the Paste item is shown only while it holds a value; it
        /// starts empty.
        /// </summary>
        public Locked<Option<UserAction>> ActionClipboard { get; } = LockedUtil.Locked(Option<UserAction>.None);

        /// <summary>
        /// Counterpart of ActionClipboard for a copied condition, wrapped the same way and starting
        /// empty.
        /// </summary>
        public Locked<Option<UserValue<bool>>> ConditionClipboard { get; } = LockedUtil.Locked(Option<UserValue<bool>>.None);

        /// <summary>
        /// Keeps the manager so node construction and message boxes can reach it.
        /// </summary>
        public NodeManager(AppManagerWPF manager)
        {
            this.Manager = manager;
        }


        #region default node types
        /// <summary>
        /// The type of condition that will appear when adding new conditions.
        /// </summary>
        public virtual Type DefaultConditionType => typeof(ConstantCondition);

        /// <summary>
        /// The type of value that will appear when adding new numeric values.
        /// </summary>
        public virtual Type DefaultNumericValueType => typeof(StatisticValue);

        /// <summary>
        /// The type of action that will appear when adding new actions.
        /// </summary>
        public virtual Type DefaultActionType => typeof(SetpointAction);

        #endregion


        #region available node types

        /// <summary>
        /// Pairs each condition type with the label shown to the user; a new list is built on every
        /// read. GroupCondition is not offered here, though From still builds a node for it and
        /// CreateConditionNode wraps conditions in one.
        /// </summary>
        public virtual ImmutableList<Named<Type>> AvailableConditionTypes => new[]
        {
            typeof(NumericComparisonCondition).Named("Comparison"),
            typeof(DateCondition).Named("Date"),
            typeof(NotCondition).Named("Not"),
            typeof(ConstantCondition).Named("Constant"),
            typeof(CustomConditionReferenceValue).Named("User Condition Expression"),
            typeof(CustomConditionVariableReferenceValue).Named("User Condition Variable"),
            typeof(DigitalInputValue).Named("Digital Input"),
            typeof(DigitalOutputValue).Named("Digital Output"),
        }.ToImmutableList();

        /// <summary>
        /// Numeric value types that need no device: date and time parts, constants, math and
        /// conditional values, user expression and variable references, and analog I/O; the labels
        /// state the ranges the date and time values produce.
        /// </summary>
        public virtual ImmutableList<Named<Type>> BaseAvailableNumericUserValueTypes => new[]
        {
            typeof(YearValue).Named("Year"),
            typeof(MonthValue).Named("Month (1 - 12)"),
            typeof(DayOfMonthValue).Named("Day of Month (1 - 31)"),
            typeof(DayOfWeekValue).Named("Day of Week (1 [Mon] - 7 [Sun])"),
            typeof(HourValue).Named("Hour (0 - 23)"),
            typeof(MinuteValue).Named("Minute (0 - 59)"),
            typeof(SecondValue).Named("Second (0.0 - 59.9)"),
            typeof(ConstantNumericValue).Named("Constant"),
            typeof(BinaryMathValue).Named("Binary Math"),
            typeof(UnaryMathValue).Named("Unary Math"),
            typeof(ConditionalValue).Named("Conditional Value"),
            typeof(CustomNumericValueReferenceValue).Named("User Numeric Expression"),
            typeof(CustomNumericVariableReferenceValue).Named("User Numeric Variable"),
            typeof(AnalogInputValue).Named("Analog Input"),
            typeof(AnalogOutputValue).Named("Analog Output"),

        }.ToImmutableList();

        /// <summary>
        /// Action types that need no device; AvailableActionTypes appends these after the log and
        /// device action entries.
        /// </summary>
        public virtual ImmutableList<Named<Type>> BaseAvailableActionTypes => new[]
        {
            typeof(DelayAction).Named("Delay"),
            typeof(ConditionalAction).Named("Conditional Actions"),
            typeof(DisplayNumericValueAction).Named("Display Numeric Value"),
            typeof(DisplayConditionValueAction).Named("Display Condition"),
            typeof(DisplayMessageAction).Named("Display Message"),
            typeof(LoopAction).Named("Loop"),
            typeof(RunScriptAction).Named("Run Script"),
            typeof(ChangeCustomConditionVariableAction).Named("Change Condition Variable"),
            typeof(ChangeCustomNumericVariableAction).Named("Change Numeric Variable"),
            typeof(ChangeCustomDeviceVariableAction).Named("Change Device Variable"),
            typeof(DigitalOutputAction).Named("Digital Output"),
            typeof(AnalogOutputAction).Named("Analog Output"),
        }.ToImmutableList();

        /// <summary>
        /// Device-related numeric types first, then everything from
        /// BaseAvailableNumericUserValueTypes; because the base list is virtual, an override of it
        /// changes this combined list too.
        /// </summary>
        public ImmutableList<Named<Type>> AvailableNumericUserValueTypes => new[]
        {
            typeof(StatisticValue).Named("Device Measurement"),
            typeof(PValue).Named("P Value"),
            typeof(DValue).Named("D Value"),
            typeof(IValue).Named("I Value"),
            typeof(STPTempValue).Named("STP Temperature"),
            typeof(STPPressValue).Named("STP Pressure"),
            typeof(NTPTempValue).Named("NTP Temperature"),
            typeof(NTPPressValue).Named("NTP Pressure"),
            typeof(RegisterValue).Named("Register Value"),
        }
        .Concat(BaseAvailableNumericUserValueTypes)
        .ToImmutableList();




        /// <summary>
        /// Device actions, static so callers can read them without an instance; they sit between
        /// the log action and the base actions in AvailableActionTypes.
        /// </summary>
        public static ImmutableList<Named<Type>> AvailableDeviceActionTypes => new[]
        {
            typeof(SetpointAction).Named("Apply Setpoint"),
            typeof(SetGasAction).Named("Change Gas"),
            typeof(TareAction).Named("Tare"),
            typeof(ResetTotalizerAction).Named("Reset Totalizer"),
            typeof(SetTotalizerBatchAction).Named("Set Totalizer Batch"),
            typeof(DisplayDataFrameAction).Named("Display Data Frame"),
            typeof(SerialCommandAction).Named("Serial Command"),
        }.ToImmutableList();

        /// <summary>
        /// Combined action list in a fixed order: the log action, then the device actions, then the
        /// base actions.
        /// </summary>
        public virtual ImmutableList<Named<Type>> AvailableActionTypes => new[]
        {
            typeof(LogAction).Named("Log Action"),
        }
        .Concat(AvailableDeviceActionTypes)
        .Concat(BaseAvailableActionTypes)
        .ToImmutableList();

        #endregion

        /// <summary>
        /// Tests the option's type against each condition type in turn and returns the node for the
        /// first match; each branch casts the option to that concrete type and hands its Data to
        /// the node. Date and constant conditions are built without the manager, all others receive
        /// it.
        /// </summary>
        public ValueNode<bool> From(int depth, TypedOption<UserValue<bool>> value)
        {
            if (value.IsType<DateCondition>()) { return new DateConditionNode(depth, value.Cast<DateCondition>().Data); }
            if (value.IsType<ConstantCondition>()) { return new ConstantConditionNode(depth, value.Cast<ConstantCondition>().Data); }
            if (value.IsType<NumericComparisonCondition>()) { return new NumericComparisonConditionNode(depth, Manager, value.Cast<NumericComparisonCondition>().Data); }
            if (value.IsType<NotCondition>()) { return new NotConditionNode(depth, Manager, value.Cast<NotCondition>().Data); }
            if (value.IsType<CustomConditionReferenceValue>()) { return new CustomConditionReferenceValueNode(depth, Manager, value.Cast<CustomConditionReferenceValue>().Data); }
            if (value.IsType<CustomConditionVariableReferenceValue>()) { return new CustomConditionVariableReferenceValueNode(depth, Manager, value.Cast<CustomConditionVariableReferenceValue>().Data); }
            if (value.IsType<GroupCondition>()) { return new GroupConditionNode(depth, Manager, value.Cast<GroupCondition>().Data); }
            if (value.IsType<DigitalInputValue>()) { return new DigitalInputValueNode(depth, Manager, value.Cast<DigitalInputValue>().Data); }
            if (value.IsType<DigitalOutputValue>()) { return new DigitalOutputValueNode(depth, Manager, value.Cast<DigitalOutputValue>().Data); }


            // Reached for any condition type not tested above; the message names the carried type
            // so the missing mapping can be found.
            throw new Exception($"Unexpected {nameof(UserValue<bool>)} (condition) type ({value.Type.Name}).");
        }

        /// <summary>
        /// Numeric counterpart of the condition overload: the first matching type test decides the
        /// node, and the order only matters for types that share a base class.
        /// </summary>
        public ValueNode<double> From(int depth, TypedOption<UserValue<double>> value)
        {
            // Date and time parts carry no settings of their own, so the data, or a fresh instance
            // when the option holds none, goes into a plain SimpleValueNode.
            if (value.IsType<YearValue>()) { return SimpleValue(depth, value.Data.Or(() => new YearValue())); }
            if (value.IsType<MonthValue>()) { return SimpleValue(depth, value.Data.Or(() => new MonthValue())); }
            if (value.IsType<DayOfMonthValue>()) { return SimpleValue(depth, value.Data.Or(() => new DayOfMonthValue())); }
            if (value.IsType<DayOfWeekValue>()) { return SimpleValue(depth, value.Data.Or(() => new DayOfWeekValue())); }
            if (value.IsType<HourValue>()) { return SimpleValue(depth, value.Data.Or(() => new HourValue())); }
            if (value.IsType<MinuteValue>()) { return SimpleValue(depth, value.Data.Or(() => new MinuteValue())); }
            if (value.IsType<SecondValue>()) { return SimpleValue(depth, value.Data.Or(() => new SecondValue())); }

            // Self-contained and composite numeric values; all but the constant also receive the
            // manager.
            if (value.IsType<ConstantNumericValue>()) { return new ConstantNumericValueNode(depth, value.Cast<ConstantNumericValue>().Data); }
            if (value.IsType<BinaryMathValue>()) { return new BinaryMathValueNode(depth, Manager, value.Cast<BinaryMathValue>().Data); }
            if (value.IsType<UnaryMathValue>()) { return new UnaryMathValueNode(depth, Manager, value.Cast<UnaryMathValue>().Data); }
            if (value.IsType<ConditionalValue>()) { return new ConditionalValueNode(depth, Manager, value.Cast<ConditionalValue>().Data); }
            if (value.IsType<CustomNumericValueReferenceValue>()) { return new CustomNumericValueReferenceValueNode(depth, Manager, value.Cast<CustomNumericValueReferenceValue>().Data); }
            if (value.IsType<CustomNumericVariableReferenceValue>()) { return new CustomNumericVariableReferenceValueNode(depth, Manager, value.Cast<CustomNumericVariableReferenceValue>().Data); }

            // Device-bound values; the statistic value has its own node, the rest share generic
            // nodes below.
            if (value.IsType<StatisticValue>()) { return new StatisticValueNode(depth, Manager, value.Cast<StatisticValue>().Data); }
            if (value.IsType<PValue>()) { return SimpleDeviceValue(depth, value.Cast<DeviceValue<double>>().Data, x => new PValue(x)); }
            if (value.IsType<DValue>()) { return SimpleDeviceValue(depth, value.Cast<DeviceValue<double>>().Data, x => new DValue(x)); }
            if (value.IsType<IValue>()) { return SimpleDeviceValue(depth, value.Cast<DeviceValue<double>>().Data, x => new IValue(x)); }
            // The four STP and NTP values share STPValueNode; the Category argument picks the unit
            // category (temperature or pressure) and the lambda rebuilds the concrete type from
            // device and unit.
            if (value.IsType<STPTempValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Temperature, (device, unit) => new STPTempValue(device, unit)); }
            if (value.IsType<STPPressValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Pressure, (device, unit) => new STPPressValue(device, unit)); }
            if (value.IsType<NTPTempValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Temperature, (device, unit) => new NTPTempValue(device, unit)); }
            if (value.IsType<NTPPressValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Pressure, (device, unit) => new NTPPressValue(device, unit)); }
            // Register and analog I/O values each have a dedicated node that takes the manager.
            if (value.IsType<RegisterValue>()) { return new RegisterValueNode(depth, Manager, value.Cast<RegisterValue>().Data); }
            if (value.IsType<AnalogInputValue>()) { return new AnalogInputValueNode(depth, Manager, value.Cast<AnalogInputValue>().Data); }
            if (value.IsType<AnalogOutputValue>()) { return new AnalogOutputValueNode(depth, Manager, value.Cast<AnalogOutputValue>().Data); }

            // Reached for any numeric type not tested above.
            throw new Exception($"Unexpected {nameof(UserValue<double>)} (numeric) type ({value.Type.Name}).");
        }

        /// <summary>
        /// Virtual so a subclass can handle extra action types, usually by testing its own and
        /// deferring to this method for the rest.
        /// </summary>
        public virtual ActionNode From(int depth, TypedOption<UserAction> action)
        {
            // Delay and message actions need only their data; the other general actions receive
            // the manager as well.
            if (action.IsType<DelayAction>()) { return new DelayActionNode(depth, action.Cast<DelayAction>().Data); }
            if (action.IsType<ConditionalAction>()) { return new ConditionalActionNode(depth, Manager, action.Cast<ConditionalAction>().Data); }
            if (action.IsType<DisplayNumericValueAction>()) { return new DisplayNumericValueActionNode(depth, Manager, action.Cast<DisplayNumericValueAction>().Data); }
            if (action.IsType<DisplayConditionValueAction>()) { return new DisplayConditionValueActionNode(depth, Manager, action.Cast<DisplayConditionValueAction>().Data); }
            if (action.IsType<DisplayMessageAction>()) { return new DisplayMessageActionNode(depth, action.Cast<DisplayMessageAction>().Data); }
            if (action.IsType<LoopAction>()) { return new LoopActionNode(depth, Manager, action.Cast<LoopAction>().Data); }
            if (action.IsType<RunScriptAction>()) { return new RunScriptActionNode(depth, Manager, action.Cast<RunScriptAction>().Data); }
            if (action.IsType<ChangeCustomConditionVariableAction>()) { return new ChangeCustomConditionVariableActionNode(depth, Manager, action.Cast<ChangeCustomConditionVariableAction>().Data); }
            if (action.IsType<ChangeCustomNumericVariableAction>()) { return new ChangeCustomNumericVariableActionNode(depth, Manager, action.Cast<ChangeCustomNumericVariableAction>().Data); }
            if (action.IsType<ChangeCustomDeviceVariableAction>()) { return new ChangeCustomDeviceVariableActionNode(depth, Manager, action.Cast<ChangeCustomDeviceVariableAction>().Data); }
            if (action.IsType<DigitalOutputAction>()) { return new DigitalOutputActionNode(depth, Manager, action.Cast<DigitalOutputAction>().Data); }
            if (action.IsType<AnalogOutputAction>()) { return new AnalogOutputActionNode(depth, Manager, action.Cast<AnalogOutputAction>().Data); }

            // Device actions; setpoint and gas change have dedicated nodes.
            if (action.IsType<SetpointAction>()) { return new SetpointActionNode(depth, Manager, action.Cast<SetpointAction>().Data); }
            if (action.IsType<SetGasAction>()) { return new SetGasActionNode(depth, Manager, action.Cast<SetGasAction>().Data); }
            // Tare, data frame display and totalizer reset share SimpleDeviceActionNode, cast to
            // the DeviceAction base, with a lambda that rebuilds the concrete action from the
            // chosen device.
            if (action.IsType<TareAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new TareAction(x)); }
            if (action.IsType<DisplayDataFrameAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new DisplayDataFrameAction(x)); }
            if (action.IsType<ResetTotalizerAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new ResetTotalizerAction(x)); }

            if (action.IsType<LoopAction>()) { return new LoopActionNode(depth, Manager, action.Cast<LoopAction>().Data); }

            // Reached for any action type not matched above; the message names the carried type.
            throw new Exception($"Unexpected {nameof(UserAction)} type ({action.Type.Name}).");
        }

        #region for convenience
        /// <summary>
        /// Short form for building a SimpleValueNode with an inferred type argument.
        /// </summary>
        protected static SimpleValueNode<T> SimpleValue<T>(int depth, UserValue<T> value)
        {
            return new SimpleValueNode<T>(depth, value);
        }

        /// <summary>
        /// Short form that adds the manager; the factory turns a device reference back into the
        /// concrete value type.
        /// </summary>
        protected SimpleDeviceValueNode<T> SimpleDeviceValue<T>(int depth, Option<DeviceValue<T>> initial, Func<UserValue<DeviceReference>, UserValue<T>> userValue)
        {
            return new SimpleDeviceValueNode<T>(depth, Manager, initial, userValue);
        }


        /// <summary>
        /// Inserts one editable action row into a list the caller owns: nodes and
        /// nodePanel.Children must hold matching rows at matching indices, because every handler
        /// here finds its row position with nodes.IndexOf(node) and reuses that index on the panel.
        /// The row is a horizontal panel with a menu button and the node's element; its context
        /// menu offers remove, unwrap for loop and conditional actions, add before or after, four
        /// moves, copy and paste. Rows added from the menu recurse into this method with the same
        /// depth, list and panel, so they get menus of their own.
        /// </summary>
        public void AddActionNode(int depth, List<ActionNode> nodes, StackPanel nodePanel, TypedOption<UserAction> action, Option<int> index = default)
        {
            // With no index given the row is appended; for example, with three rows it lands at
            // index 3.
            var index_ = index.Or(() => nodes.Count);
            // DynamicActionNode wraps the action so the user can switch its type in place;
            // CurrentNode below reflects the type showing now.
            var node = new DynamicActionNode(depth, Manager, action);
            // The list insert and the panel insert use the same index so the two collections stay
            // aligned.
            nodes.Insert(index_, node);
            // The row panel gets a 10-unit top margin, separating it from the row above.
            nodePanel.Children.Insert(index_, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            }.Also(panel =>
            {
                // Move/Add button
                var button = new Button().Also(button =>
                {
                    // Fixed 40 by 40 square; MinWidth is set too so a larger minimum from the
                    // button style cannot widen it.
                    button.MinWidth = 40;
                    button.Width = 40;
                    button.Height = 40;
                    button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    button.Padding = new System.Windows.Thickness(0);

                    button.Content = new PackIcon
                    {
                        Kind = PackIconKind.DragVertical,
                        Width = 35,
                        Height = 35,
                    };


                    // show context menu on click
                    button.ContextMenu = new ContextMenu();

                    // The menu items are made once per row; their visibility is set fresh each
                    // time the button is clicked.
                    var removeItem = new MenuItem { Header = "Remove" };
                    var removeKeepItems = new MenuItem { Header = "Remove (keep items)" };
                    var removeKeepTrueItems = new MenuItem { Header = "Remove (keep If True items)" };
                    var removeKeepFalseItems = new MenuItem { Header = "Remove (keep If False items)" };
                    // Add inserts a blank action of DefaultActionType: Before uses the row's
                    // current index, pushing this row down by one, and After uses the index plus
                    // one.
                    var newElement = new MenuItem { Header = "Add" }.Also(add => add.ItemsSource = new[]
                    {
                            new MenuItem { Header = "Before" }.Also(item =>
                            {
                                item.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                                {
                                    // The index is looked up at click time, since moves and
                                    // inserts may have shifted this row since it was built.
                                    AddActionNode(depth, nodes, nodePanel, new TypedOption<UserAction>(DefaultActionType), nodes.IndexOf(node));
                                };
                            }),
                            new MenuItem { Header = "After" }.Also(item =>
                            {
                                item.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                                {
                                    // For the last of three rows, IndexOf gives 2, so the new row
                                    // goes in at 3, at the end.
                                    AddActionNode(depth, nodes, nodePanel, new TypedOption<UserAction>(DefaultActionType), nodes.IndexOf(node) + 1);
                                };
                            })
                        });
                    // Move items are kept in variables because the click handler shows or hides
                    // each one.
                    var moveUp = new MenuItem { Header = "Up" };
                    var moveDown = new MenuItem { Header = "Down" };
                    var moveTop = new MenuItem { Header = "To Top" };
                    var moveBottom = new MenuItem { Header = "To Bottom" };
                    var moveElement = new MenuItem { Header = "Move" }.Also(move => move.ItemsSource = new[]
                    {
                            moveUp,
                            moveDown,
                            moveTop,
                            moveBottom,
                        });
                    // Copy and paste work through ActionClipboard, shared by all rows of this
                    // instance.
                    var copy = new MenuItem { Header = "Copy" };
                    var paste = new MenuItem { Header = "Paste" };

                    // Menu order: the remove variants, Add, Move, then Copy and Paste.
                    button.ContextMenu.Items.Add(removeItem);
                    button.ContextMenu.Items.Add(removeKeepItems);
                    button.ContextMenu.Items.Add(removeKeepTrueItems);
                    button.ContextMenu.Items.Add(removeKeepFalseItems);
                    button.ContextMenu.Items.Add(newElement);
                    button.ContextMenu.Items.Add(moveElement);
                    button.ContextMenu.Items.Add(copy);
                    button.ContextMenu.Items.Add(paste);


                    // Visibility is worked out at click time because both the row's position and
                    // the chosen action type can change after the row is built. With three rows
                    // and this one at index 0, Up and To Top are hidden while Down and To Bottom
                    // are shown; at index 2 it is the reverse.
                    button.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        // Keep items appears only for a loop, and the If True and If False
                        // variants only for a conditional action.
                        removeKeepItems.Visibility = node.CurrentNode is LoopActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        removeKeepTrueItems.Visibility = node.CurrentNode is ConditionalActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        removeKeepFalseItems.Visibility = node.CurrentNode is ConditionalActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveUp.Visibility = (index > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveDown.Visibility = (index < nodes.Count - 1) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveTop.Visibility = (index > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveBottom.Visibility = (index < nodes.Count - 1) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        // Paste is offered only while the clipboard holds an action.
                        paste.Visibility = ActionClipboard.Value.HasValue(out var _) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                        // show options
                        button.ContextMenu.IsOpen = true;
                    };

                    // Drops the row from both collections; its child actions, if any, go with it.
                    removeItem.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        nodes.Remove(node);
                        nodePanel.Children.Remove(panel);
                    };

                    // Unwraps a loop or conditional row: its chosen child actions replace it at
                    // its position and in the same order. For a parent at index 2 with three
                    // children, the parent is removed and the children become rows 2, 3 and 4 at
                    // the parent's depth.
                    void removeAndKeep<T>(Func<T, ImmutableList<ActionNode>> getChildren) where T : ActionNode
                    {
                        // Does nothing when the row's current type is not T, for example after the
                        // user switched a loop to another action.
                        if (node.CurrentNode is T current)
                        {
                            // child nodes to remap into the parent node
                            var newChildren = getChildren(current);
                            // Every child is built first, before anything is changed, so one
                            // invalid child aborts the whole operation and leaves the parent row
                            // as it was.
                            try
                            {
                                // trigger exception for children not in a valid state (cannot compile)
                                foreach (var child in newChildren) { child.UserAction(); }
                            }
                            catch (Exception ex)
                            {
                                Manager.MessageManager.ShowOK(ex.CombinedMessage("Items must be valid before this operation can be performed."), "Message");
                                return;
                            }

                            // Taken before the parent is removed; once it is gone, this index is
                            // where the first child belongs.
                            var index = nodes.IndexOf(node);

                            // remove parent node from panel and node list
                            nodes.Remove(node);
                            // Panel removal mirrors the list removal to keep the two aligned.
                            nodePanel.Children.Remove(panel);

                            // place children into panel and node list
                            foreach (var (child, i) in newChildren.WithIndices())
                            {
                                // disconnect child from its current panel and parent (hacky, but necessary)
                                if (child.Element.Parent is Panel parent) { parent.Children.Remove(child.Element); }
                                // Option.Try gives an empty option if building the child throws;
                                // in that case a blank action of the child's current type, or of
                                // DefaultActionType, is used, otherwise the built action is.
                                var fallbackType = (child is DynamicActionNode dynamic) ? dynamic.CurrentActionType.Or(() => DefaultActionType) : DefaultActionType;
                                var action = Option.Try<UserAction>(child.UserAction).Match(() => new TypedOption<UserAction>(fallbackType), TypedOption.From);

                                // Each child goes through AddActionNode, so it gets a new
                                // DynamicActionNode and a row with its own menu; the old child
                                // node objects are not put into the list.
                                AddActionNode(depth, nodes, nodePanel, action, index + i);
                            }
                        }
                    }

                    // Loop children come from CurrentChildren.
                    removeKeepItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<LoopActionNode>(x => x.CurrentChildren);
                    };

                    // Keeps only the If True branch; the If False children are dropped with the
                    // parent.
                    removeKeepTrueItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<ConditionalActionNode>(x => x.CurrentTrueChildren);
                    };

                    // Keeps only the If False branch; the If True children are dropped with the
                    // parent.
                    removeKeepFalseItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<ConditionalActionNode>(x => x.CurrentFalseChildren);
                    };

                    // Remove then insert one place earlier: a row at index 2 ends up at 1, in the
                    // list and on the panel.
                    moveUp.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index > 0)
                        {
                            nodes.Remove(node);
                            nodes.Insert(index - 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(index - 1, panel);
                        }
                    };

                    // After the removal the list is one shorter, so inserting at index + 1 places
                    // the row one step later; with three rows, index 1 moves to 2, the end.
                    moveDown.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index < nodes.Count - 1)
                        {
                            nodes.Remove(node);
                            nodes.Insert(index + 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(index + 1, panel);
                        }
                    };

                    // The guard makes To Top a no-op for the first row.
                    moveTop.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index > 0)
                        {
                            nodes.Remove(node);
                            nodes.Insert(0, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(0, panel);
                        }
                    };

                    // The count is taken before the removal; with n = 4 and the row at index 1,
                    // the list shrinks to 3 items and inserting at 3 appends it as the last row.
                    moveBottom.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        var n = nodes.Count;
                        if (index < n - 1)
                        {
                            nodes.Remove(node);
                            nodes.Insert(n - 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(n - 1, panel);
                        }
                    };

                    // Building the action throws when the row is not valid; the user then sees a
                    // message and the clipboard keeps its previous content.
                    copy.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                    {
                        try
                        {
                            // The clipboard receives what node.UserAction() returns at the moment
                            // of copying.
                            ActionClipboard.Value = node.UserAction();
                        }
                        catch (Exception ex)
                        {
                            Manager.MessageManager.ShowOK(ex.CombinedMessage("Item must be valid to copy."), "Message");
                        }
                    };

                    // Pastes after this row and leaves the clipboard as it is, so the same action
                    // can be pasted several times.
                    paste.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        if (ActionClipboard.Value.HasValue(out var action))
                        {
                            AddActionNode(depth, nodes, nodePanel, TypedOption.From(action), nodes.IndexOf(node) + 1);
                        }
                    };
                });
                // A 7-unit top margin on the button lines it up with the node element beside it.
                panel.Children.Add(button.Also(button => button.Margin = new System.Windows.Thickness(0, 7, 0, 0)));
                // The node's element sits 10 units to the right of the button.
                panel.Children.Add(node.Element.Also(x => x.Margin = new System.Windows.Thickness(10, 0, 0, 0)));
            }));
        }

        /// <summary>
        /// Same row layout and menu behavior as the StackPanel overload, for a
        /// VirtualizingStackPanel host; the recursive calls inside resolve to this overload because
        /// nodePanel keeps that type.
        /// </summary>
        public void AddActionNode(int depth, List<ActionNode> nodes, VirtualizingStackPanel nodePanel, TypedOption<UserAction> action, Option<int> index = default)
        {
            // An index equal to nodes.Count, as After gives on the last row, also appends.
            var index_ = index.Or(() => nodes.Count);
            var node = new DynamicActionNode(depth, Manager, action);
            nodes.Insert(index_, node);
            // As in the other overload, the row goes into the panel at the same index as the node
            // in the list.
            nodePanel.Children.Insert(index_, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            }.Also(panel =>
            {
                // Move/Add button
                var button = new Button().Also(button =>
                {
                    button.MinWidth = 40;
                    button.Width = 40;
                    button.Height = 40;
                    button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    button.Padding = new System.Windows.Thickness(0);

                    // Drag-handle icon at 35 units inside the 40-unit button.
                    button.Content = new PackIcon
                    {
                        Kind = PackIconKind.DragVertical,
                        Width = 35,
                        Height = 35
                    };

                    // show context menu on click
                    button.ContextMenu = new ContextMenu();

                    var removeItem = new MenuItem { Header = "Remove" };
                    var removeKeepItems = new MenuItem { Header = "Remove (keep items)" };
                    var removeKeepTrueItems = new MenuItem { Header = "Remove (keep If True items)" };
                    var removeKeepFalseItems = new MenuItem { Header = "Remove (keep If False items)" };
                    var newElement = new MenuItem { Header = "Add" }.Also(add => add.ItemsSource = new[]
                    {
                            new MenuItem { Header = "Before" }.Also(item =>
                            {
                                item.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                                {
                                    // With this row at index 0, Before inserts the new action at 0
                                    // and this row moves to 1.
                                    AddActionNode(depth, nodes, nodePanel, new TypedOption<UserAction>(DefaultActionType), nodes.IndexOf(node));
                                };
                            }),
                            new MenuItem { Header = "After" }.Also(item =>
                            {
                                item.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                                {
                                    AddActionNode(depth, nodes, nodePanel, new TypedOption<UserAction>(DefaultActionType), nodes.IndexOf(node) + 1);
                                };
                            })
                        });
                    var moveUp = new MenuItem { Header = "Up" };
                    var moveDown = new MenuItem { Header = "Down" };
                    var moveTop = new MenuItem { Header = "To Top" };
                    var moveBottom = new MenuItem { Header = "To Bottom" };
                    var moveElement = new MenuItem { Header = "Move" }.Also(move => move.ItemsSource = new[]
                    {
                            moveUp,
                            moveDown,
                            moveTop,
                            moveBottom,
                        });
                    var copy = new MenuItem { Header = "Copy" };
                    var paste = new MenuItem { Header = "Paste" };

                    button.ContextMenu.Items.Add(removeItem);
                    button.ContextMenu.Items.Add(removeKeepItems);
                    button.ContextMenu.Items.Add(removeKeepTrueItems);
                    button.ContextMenu.Items.Add(removeKeepFalseItems);
                    button.ContextMenu.Items.Add(newElement);
                    button.ContextMenu.Items.Add(moveElement);
                    button.ContextMenu.Items.Add(copy);
                    button.ContextMenu.Items.Add(paste);


                    // Recomputed on every click, for the same reasons as the StackPanel overload:
                    // type and position may have changed.
                    button.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        removeKeepItems.Visibility = node.CurrentNode is LoopActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        removeKeepTrueItems.Visibility = node.CurrentNode is ConditionalActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        removeKeepFalseItems.Visibility = node.CurrentNode is ConditionalActionNode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveUp.Visibility = (index > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveDown.Visibility = (index < nodes.Count - 1) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveTop.Visibility = (index > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        moveBottom.Visibility = (index < nodes.Count - 1) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        paste.Visibility = ActionClipboard.Value.HasValue(out var _) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                        // show options
                        button.ContextMenu.IsOpen = true;
                    };

                    // Removing the only row leaves both the list and the panel empty; nothing here
                    // adds a replacement.
                    removeItem.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        nodes.Remove(node);
                        nodePanel.Children.Remove(panel);
                    };

                    // Same unwrap steps as the StackPanel overload: validate every child, then
                    // remove the parent and reinsert the children at its index.
                    void removeAndKeep<T>(Func<T, ImmutableList<ActionNode>> getChildren) where T : ActionNode
                    {
                        if (node.CurrentNode is T current)
                        {
                            // child nodes to remap into the parent node
                            var newChildren = getChildren(current);
                            try
                            {
                                // trigger exception for children not in a valid state (cannot compile)
                                foreach (var child in newChildren) { child.UserAction(); }
                            }
                            catch (Exception ex)
                            {
                                Manager.MessageManager.ShowOK(ex.CombinedMessage("Items must be valid before this operation can be performed."), "Message");
                                // Returning here leaves the parent row and all its children
                                // untouched.
                                return;
                            }

                            // Looked up after validation, immediately before the removal that it
                            // depends on.
                            var index = nodes.IndexOf(node);

                            // remove parent node from panel and node list
                            nodes.Remove(node);
                            nodePanel.Children.Remove(panel);

                            // place children into panel and node list
                            foreach (var (child, i) in newChildren.WithIndices())
                            {
                                // disconnect child from its current panel and parent (hacky, but necessary)
                                if (child.Element.Parent is Panel parent) { parent.Children.Remove(child.Element); }
                                // A child that is not a DynamicActionNode falls back to
                                // DefaultActionType directly.
                                var fallbackType = (child is DynamicActionNode dynamic) ? dynamic.CurrentActionType.Or(() => DefaultActionType) : DefaultActionType;
                                var action = Option.Try<UserAction>(child.UserAction).Match(() => new TypedOption<UserAction>(fallbackType), TypedOption.From);

                                // Child rows take this row's depth, since depth is passed along
                                // unchanged.
                                AddActionNode(depth, nodes, nodePanel, action, index + i);
                            }
                        }
                    }

                    removeKeepItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<LoopActionNode>(x => x.CurrentChildren);
                    };

                    removeKeepTrueItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<ConditionalActionNode>(x => x.CurrentTrueChildren);
                    };

                    removeKeepFalseItems.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        removeAndKeep<ConditionalActionNode>(x => x.CurrentFalseChildren);
                    };

                    // The guard keeps a click on the top row from inserting at index -1.
                    moveUp.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index > 0)
                        {
                            nodes.Remove(node);
                            nodes.Insert(index - 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(index - 1, panel);
                        }
                    };

                    // The guard keeps the last row from being moved past the end.
                    moveDown.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index < nodes.Count - 1)
                        {
                            nodes.Remove(node);
                            nodes.Insert(index + 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(index + 1, panel);
                        }
                    };

                    // For a row at index 3, every row from 0 to 2 shifts down by one.
                    moveTop.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        if (index > 0)
                        {
                            nodes.Remove(node);
                            nodes.Insert(0, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(0, panel);
                        }
                    };

                    // The same insert at n - 1 works in the panel, since its child count shrinks
                    // along with the list.
                    moveBottom.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        var index = nodes.IndexOf(node);
                        var n = nodes.Count;
                        if (index < n - 1)
                        {
                            nodes.Remove(node);
                            nodes.Insert(n - 1, node);

                            nodePanel.Children.Remove(panel);
                            nodePanel.Children.Insert(n - 1, panel);
                        }
                    };

                    // Any exception from building the action is caught and shown combined with the
                    // fixed hint text.
                    copy.Click += (object? sender, System.Windows.RoutedEventArgs e) =>
                    {
                        try
                        {
                            ActionClipboard.Value = node.UserAction();
                        }
                        catch (Exception ex)
                        {
                            Manager.MessageManager.ShowOK(ex.CombinedMessage("Item must be valid to copy."), "Message");
                        }
                    };

                    paste.Click += (object sender, System.Windows.RoutedEventArgs e) =>
                    {
                        // Uses the clipboard action read at click time, so a copy made in another
                        // row after this menu was built is still pasted.
                        if (ActionClipboard.Value.HasValue(out var action))
                        {
                            AddActionNode(depth, nodes, nodePanel, TypedOption.From(action), nodes.IndexOf(node) + 1);
                        }
                    };
                });
                panel.Children.Add(button.Also(button => button.Margin = new System.Windows.Thickness(0, 7, 0, 0)));
                panel.Children.Add(node.Element.Also(x => x.Margin = new System.Windows.Thickness(10, 0, 0, 0)));
            }));
        }

        /// <summary>
        /// Always returns a group node as the root. A condition that is not a GroupCondition is
        /// wrapped in a one-item And group, and a group holding fewer than two conditions is
        /// rebuilt with And, keeping its list; for example, an Or group with one condition becomes
        /// an And group with that same condition. Groups of two or more keep their operator.
        /// </summary>
        public ValueNode<bool> CreateConditionNode(UserValue<bool> condition, int depth = 0)
        {
            var group = condition as GroupCondition ?? new GroupCondition(new[] { condition }.ToImmutableList(), BooleanOperator.And);
            if (group.Conditions.Count < 2 && group.BooleanOperator != BooleanOperator.And)
            {
                group = new GroupCondition(group.Conditions, BooleanOperator.And);
            }
            return new GroupConditionNode(depth, Manager, group);
        }

        /// <summary>
        /// Creates a <see cref="TextBox"/> with material hint styling.
        /// </summary>
        /// <param name="hint">The text box's hint.</param>
        /// <returns>The styled <see cref="TextBox"/>.</returns>
        public static TextBox HintTextBox(string hint)
        {
            // Height 50 and centered; the hint comes through HintAssist, and the foreground is a
            // resource reference to "CyviraText", so it follows later changes to that resource.
            return new TextBox
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Height = 50
            }.Also(x => x.SetValue(HintAssist.HintProperty, hint)).Also(x => x.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText"));
        }

        /// <summary>
        /// Same setup as HintTextBox, applied to a ComboBox: centered, height 50, hint through
        /// HintAssist and foreground bound to "CyviraText".
        /// </summary>
        public static ComboBox HintComboBox(string hint)
        {
            return new ComboBox
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Height = 50
            }.Also(x => x.SetValue(HintAssist.HintProperty, hint)).Also(x => x.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText"));
        }

        /// <summary>
        /// Square button of the given size with a centered icon of iconSize and no padding;
        /// MinWidth is set to size as well so a larger minimum from the style cannot widen it.
        /// </summary>
        public static Button IconButton(PackIconKind icon, double iconSize, double size)
        {
            Button button = new Button();
            button.Content = new PackIcon
            {
                Kind = icon,
                Width = iconSize,
                Height = iconSize,
            };
            button.MinWidth = size;
            button.Width = size;
            button.Height = size;
            button.Padding = new System.Windows.Thickness(0);
            return button;
        }
        #endregion

        /// <summary>
        /// Walks the value tree depth first only to learn whether a value refers back into itself;
        /// the tree that is built is thrown away and only the circular flag is returned.
        /// </summary>
        public static bool IsRecursive(UserValue value)
        {
            value.GetTreeDFS(out var circular);
            return circular;
        }

        /// <summary>
        /// Same check for an action, walking the value trees reachable from it and returning only
        /// the circular flag.
        /// </summary>
        public static bool IsRecursive(UserAction action)
        {
            action.GetValueTreesDFS(out var circular);
            return circular;
        }
    }
}
