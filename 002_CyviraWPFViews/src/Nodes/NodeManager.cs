using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyvira.WPF.Views.Nodes
{
    /// <summary>
    /// Maps value and action types to their editor nodes and builds the editable action rows. The
    /// lists and maps are virtual so an application can add its own node types.
    /// </summary>
    public class NodeManager
    {
        protected readonly AppManagerWPF Manager;

        public Locked<Option<UserAction>> ActionClipboard { get; } = LockedUtil.Locked(Option<UserAction>.None);

        public Locked<Option<UserValue<bool>>> ConditionClipboard { get; } = LockedUtil.Locked(Option<UserValue<bool>>.None);

        public NodeManager(AppManagerWPF manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Nested editors cycle through Background-2, -3 and -4 by depth, read on each call so a
        /// theme change is followed.
        /// </summary>
        public Brush DepthBackground(int depth)
        {
            return Application.Current.TryFindResource($"Background-{2 + depth % 3}") as Brush;
        }

        public virtual Type DefaultConditionType => typeof(ConstantCondition);

        public virtual Type DefaultNumericValueType => typeof(StatisticValue);

        public virtual Type DefaultActionType => typeof(SetpointAction);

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

        public virtual ImmutableList<Named<Type>> AvailableNumericUserValueTypes => new[]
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

        public virtual ImmutableList<Named<Type>> AvailableActionTypes => new[]
        {
            typeof(SetpointAction).Named("Apply Setpoint"),
            typeof(SetGasAction).Named("Change Gas"),
            typeof(TareAction).Named("Tare"),
            typeof(ResetTotalizerAction).Named("Reset Totalizer"),
            typeof(DisplayDataFrameAction).Named("Display Data Frame"),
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

        public virtual ValueNode<bool> From(int depth, TypedOption<UserValue<bool>> value)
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

            throw new Exception($"Unexpected {nameof(UserValue<bool>)} (condition) type ({value.Type.Name}).");
        }

        public virtual ValueNode<double> From(int depth, TypedOption<UserValue<double>> value)
        {
            // The date and time values carry no settings: empty data becomes a new instance.
            if (value.IsType<YearValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new YearValue())); }
            if (value.IsType<MonthValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new MonthValue())); }
            if (value.IsType<DayOfMonthValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new DayOfMonthValue())); }
            if (value.IsType<DayOfWeekValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new DayOfWeekValue())); }
            if (value.IsType<HourValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new HourValue())); }
            if (value.IsType<MinuteValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new MinuteValue())); }
            if (value.IsType<SecondValue>()) { return new SimpleValueNode<double>(depth, value.Data.Or(() => new SecondValue())); }

            if (value.IsType<ConstantNumericValue>()) { return new ConstantNumericValueNode(depth, value.Cast<ConstantNumericValue>().Data); }
            if (value.IsType<BinaryMathValue>()) { return new BinaryMathValueNode(depth, Manager, value.Cast<BinaryMathValue>().Data); }
            if (value.IsType<UnaryMathValue>()) { return new UnaryMathValueNode(depth, Manager, value.Cast<UnaryMathValue>().Data); }
            if (value.IsType<ConditionalValue>()) { return new ConditionalValueNode(depth, Manager, value.Cast<ConditionalValue>().Data); }
            if (value.IsType<CustomNumericValueReferenceValue>()) { return new CustomNumericValueReferenceValueNode(depth, Manager, value.Cast<CustomNumericValueReferenceValue>().Data); }
            if (value.IsType<CustomNumericVariableReferenceValue>()) { return new CustomNumericVariableReferenceValueNode(depth, Manager, value.Cast<CustomNumericVariableReferenceValue>().Data); }

            if (value.IsType<StatisticValue>()) { return new StatisticValueNode(depth, Manager, value.Cast<StatisticValue>().Data); }
            if (value.IsType<PValue>()) { return new SimpleDeviceValueNode<double>(depth, Manager, value.Cast<DeviceValue<double>>().Data, x => new PValue(x)); }
            if (value.IsType<DValue>()) { return new SimpleDeviceValueNode<double>(depth, Manager, value.Cast<DeviceValue<double>>().Data, x => new DValue(x)); }
            if (value.IsType<IValue>()) { return new SimpleDeviceValueNode<double>(depth, Manager, value.Cast<DeviceValue<double>>().Data, x => new IValue(x)); }
            if (value.IsType<STPTempValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Temperature, (device, unit) => new STPTempValue(device, unit)); }
            if (value.IsType<STPPressValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Pressure, (device, unit) => new STPPressValue(device, unit)); }
            if (value.IsType<NTPTempValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Temperature, (device, unit) => new NTPTempValue(device, unit)); }
            if (value.IsType<NTPPressValue>()) { return new STPValueNode(depth, Manager, value.Cast<STPValue>().Data, Category.Pressure, (device, unit) => new NTPPressValue(device, unit)); }
            if (value.IsType<RegisterValue>()) { return new RegisterValueNode(depth, Manager, value.Cast<RegisterValue>().Data); }

            if (value.IsType<AnalogInputValue>()) { return new AnalogInputValueNode(depth, Manager, value.Cast<AnalogInputValue>().Data); }
            if (value.IsType<AnalogOutputValue>()) { return new AnalogOutputValueNode(depth, Manager, value.Cast<AnalogOutputValue>().Data); }

            throw new Exception($"Unexpected {nameof(UserValue<double>)} (numeric) type ({value.Type.Name}).");
        }

        public virtual ActionNode From(int depth, TypedOption<UserAction> action)
        {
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

            if (action.IsType<SetpointAction>()) { return new SetpointActionNode(depth, Manager, action.Cast<SetpointAction>().Data); }
            if (action.IsType<SetGasAction>()) { return new SetGasActionNode(depth, Manager, action.Cast<SetGasAction>().Data); }
            // Tare, data frame display and totalizer reset take only a device.
            if (action.IsType<TareAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new TareAction(x)); }
            if (action.IsType<DisplayDataFrameAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new DisplayDataFrameAction(x)); }
            if (action.IsType<ResetTotalizerAction>()) { return new SimpleDeviceActionNode(depth, Manager, action.Cast<DeviceAction>().Data, x => new ResetTotalizerAction(x)); }

            if (action.IsType<DigitalOutputAction>()) { return new DigitalOutputActionNode(depth, Manager, action.Cast<DigitalOutputAction>().Data); }
            if (action.IsType<AnalogOutputAction>()) { return new AnalogOutputActionNode(depth, Manager, action.Cast<AnalogOutputAction>().Data); }

            throw new Exception($"Unexpected {nameof(UserAction)} type ({action.Type.Name}).");
        }

        /// <summary>
        /// Wraps the action in a DynamicActionNode and inserts it with a row button (remove, add,
        /// move, copy, paste) at insertAtIdx, or at the end. actionNodes and stack stay parallel.
        /// </summary>
        public void AddActionNode(int indent, List<ActionNode> actionNodes, Panel stack, TypedOption<UserAction> init, Option<int> insertAtIdx = default)
        {
            var node = new DynamicActionNode(indent, Manager, init);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var index = insertAtIdx.Or(() => actionNodes.Count);
            actionNodes.Insert(index, node);
            stack.Children.Insert(index, row);

            var button = IconButton(PackIconKind.DragVertical, 35, 40);
            button.VerticalAlignment = VerticalAlignment.Top;
            button.ContextMenu = new ContextMenu();
            MenuItem item(ItemsControl parent, string header, Action click)
            {
                var menuItem = new MenuItem { Header = header };
                if (click != null)
                {
                    menuItem.Click += (sender, e) => click();
                }
                parent.Items.Add(menuItem);
                return menuItem;
            }
            void move(int to)
            {
                actionNodes.Remove(node);
                actionNodes.Insert(to, node);
                stack.Children.Remove(row);
                stack.Children.Insert(to, row);
            }
            void remove()
            {
                actionNodes.Remove(node);
                stack.Children.Remove(row);
            }
            // Replaces a loop or conditional by one of its child lists, at the same position.
            void removeKeep<T>(Func<T, ImmutableList<ActionNode>> children) where T : ActionNode
            {
                if (!(node.CurrentNode is T current))
                {
                    return;
                }
                var kept = children(current);
                try
                {
                    foreach (var child in kept) { child.UserAction(); }
                }
                catch (Exception ex)
                {
                    Manager.MessageManager.ShowOK(ex.CombinedMessage("Items must be valid before this operation can be performed."), "Message");
                    return;
                }
                var at = actionNodes.IndexOf(node);
                remove();
                foreach (var (child, i) in kept.WithIndices())
                {
                    AddActionNode(indent, actionNodes, stack, TypedOption.From(child.UserAction()), at + i);
                }
            }

            var menu = button.ContextMenu;
            item(menu, "Remove", remove);
            var removeKeepItems = item(menu, "Remove (keep items)", () => removeKeep<LoopActionNode>(x => x.CurrentChildren));
            var removeKeepTrue = item(menu, "Remove (keep If True items)", () => removeKeep<ConditionalActionNode>(x => x.CurrentTrueChildren));
            var removeKeepFalse = item(menu, "Remove (keep If False items)", () => removeKeep<ConditionalActionNode>(x => x.CurrentFalseChildren));
            var add = item(menu, "Add", null);
            item(add, "Before", () => AddActionNode(indent, actionNodes, stack, new TypedOption<UserAction>(DefaultActionType), actionNodes.IndexOf(node)));
            item(add, "After", () => AddActionNode(indent, actionNodes, stack, new TypedOption<UserAction>(DefaultActionType), actionNodes.IndexOf(node) + 1));
            var moveMenu = item(menu, "Move", null);
            var up = item(moveMenu, "Up", () => move(actionNodes.IndexOf(node) - 1));
            var down = item(moveMenu, "Down", () => move(actionNodes.IndexOf(node) + 1));
            var top = item(moveMenu, "To Top", () => move(0));
            var bottom = item(moveMenu, "To Bottom", () => move(actionNodes.Count - 1));
            item(menu, "Copy", () =>
            {
                try
                {
                    ActionClipboard.Value = node.UserAction();
                }
                catch (Exception ex)
                {
                    Manager.MessageManager.ShowOK(ex.CombinedMessage("Item must be valid to copy."), "Message");
                }
            });
            var paste = item(menu, "Paste", () =>
            {
                if (ActionClipboard.Value.HasValue(out var action))
                {
                    AddActionNode(indent, actionNodes, stack, TypedOption.From(action), actionNodes.IndexOf(node) + 1);
                }
            });

            // Entries are shown on each open from the node's current position, type and the clipboard.
            button.Click += (sender, e) =>
            {
                var i = actionNodes.IndexOf(node);
                Visibility show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
                removeKeepItems.Visibility = show(node.CurrentNode is LoopActionNode);
                removeKeepTrue.Visibility = show(node.CurrentNode is ConditionalActionNode);
                removeKeepFalse.Visibility = show(node.CurrentNode is ConditionalActionNode);
                up.Visibility = top.Visibility = show(i > 0);
                down.Visibility = bottom.Visibility = show(i < actionNodes.Count - 1);
                paste.Visibility = show(ActionClipboard.Value.HasValue(out _));
                menu.IsOpen = true;
            };

            row.Children.Add(button.Also(x => x.Margin = new Thickness(0, 7, 0, 0)));
            row.Children.Add(node.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        /// <summary>
        /// The root condition editor is always a group: a lone condition becomes a one-item And group.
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

        public static TextBox HintTextBox(string hint)
        {
            return new TextBox { VerticalAlignment = VerticalAlignment.Center, Height = 50 }.Also(x =>
            {
                HintAssist.SetHint(x, hint);
                x.SetResourceReference(Control.ForegroundProperty, "CyviraText");
            });
        }

        public static ComboBox HintComboBox(string hint)
        {
            return new ComboBox { VerticalAlignment = VerticalAlignment.Center, Height = 50 }.Also(x =>
            {
                HintAssist.SetHint(x, hint);
                x.SetResourceReference(Control.ForegroundProperty, "CyviraText");
            });
        }

        public static Button IconButton(PackIconKind icon, double iconSize, double size)
        {
            return new Button
            {
                Content = new PackIcon { Kind = icon, Width = iconSize, Height = iconSize },
                MinWidth = size,
                Width = size,
                Height = size,
                Padding = new Thickness(0),
            };
        }

        public static bool IsRecursive(UserValue value)
        {
            value.GetTreeDFS(out var circular);
            return circular;
        }

        public static bool IsRecursive(UserAction action)
        {
            action.GetValueTreesDFS(out var circular);
            return circular;
        }
    }
}
