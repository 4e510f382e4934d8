/*
 * Edits a loop action whose kind is chosen in a combo box: forever, a fixed count, or while a
 * condition holds. Choosing a kind shows only that kind's parameter editor: the count box, the
 * condition editor, or neither. The constructor restores kind, count, condition and child actions
 * from any initial action. Children go through NodeManager.AddActionNode into one list and panel
 * pair, which the add button shares. LoopAction rebuilds the action from the selected kind and
 * requires at least one child.
 */
namespace Cyvira.WPF.Views.Nodes {

    using Cyvira.Core.Actions;
    using Cyvira.Core.Services;
    using Cyvira.Core.Util;
    using Cyvira.Core.Values;
    using Cyvira.WPF.Util;

    using MaterialDesignThemes.Wpf;

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using static Cyvira.Core.Util.EnumerableUtil;
    using static Cyvira.Core.Util.ObjectUtil;
    using static Cyvira.Core.Util.Option;

    public class LoopActionNode : ActionNode {
        private readonly StackPanel Panel;
        private readonly StackPanel ParameterPanel;
        private readonly ComboBox Type;
        private readonly TextBox Count;
        private readonly ValueNode<Boolean> Condition;
        private readonly StackPanel ActionPanel;
        private readonly List<ActionNode> ActionNodes;

        public ImmutableList<ActionNode> CurrentChildren => this.ActionNodes.ToImmutableList();

        public override FrameworkElement Element => this.Panel;

        public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

        public LoopActionNode(Int32 depth, AppManagerWPF manager, Option<LoopAction> initial) : base(depth) {
            this.Panel = new StackPanel();

            this.ParameterPanel = new StackPanel() { Orientation = Orientation.Horizontal };
            this.Type = NodeManager.HintComboBox("Type");
            this.Count = NodeManager.HintTextBox("Count");
            this.Count.Text = "1";
            this.Type.MinWidth = 150;
            this.Count.MinWidth = 100;

            // Only a LoopConditionAction carries a condition; for any other initial kind, or none,
            // the editor starts on constant true.
            this.Condition = manager.NodeManager.CreateConditionNode(initial.Match<LoopAction, UserValue<Boolean>>(() => new ConstantCondition(true), loopAction => loopAction as LoopConditionAction is { } condition ? condition.Condition : new ConstantCondition(true)));

            this.ActionPanel = new StackPanel();
            this.ActionNodes = new List<ActionNode>();

            // This handler is hooked before the initial selection below, so that selection already
            // sets visibility. For example, a new node selects Count, which shows the count box
            // and collapses the condition editor. Selections that are not a Type are ignored.
            this.Type.SelectionChanged += (sender, e) => {
                if (this.Type.SelectedValue is Type type) {
                    this.Count.Visibility = type == typeof(LoopCountAction) ? Visibility.Visible : Visibility.Collapsed;
                    this.Condition.Element.Visibility = type == typeof(LoopConditionAction) ? Visibility.Visible : Visibility.Collapsed;
                }
            };
            // Each item's selected value is the action Type itself, which the visibility handler
            // and LoopAction both compare against.
            this.Type.SetItemsSource(new[] {
                typeof(LoopForeverAction).Named("Forever"),
                typeof(LoopCountAction).Named("Count"),
                typeof(LoopConditionAction).Named("Condition")
            });
            // The runtime type of the initial action picks the item, so it matches only if it is
            // one of the three listed types.
            this.Type.SelectedValue = initial.Match(() => typeof(LoopCountAction), x => x.GetType());

            if (initial.HasValue(out var loop)) {
                // The count is restored only for count loops; for other kinds the box keeps its
                // default text of "1".
                if (loop as LoopCountAction is { } countAction) {
                    this.Count.Text = countAction.Count.ToString();
                }

                foreach (var action in loop.Actions) {
                    manager.NodeManager.AddActionNode(depth + 1, this.ActionNodes, this.ActionPanel, TypedOption.From(action));
                }
            }

            this.ParameterPanel.Children.Add(this.Type);
            this.ParameterPanel.Children.Add(this.Count.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));

            var addButton = NodeManager.IconButton(PackIconKind.ArrowDownBox, 35, 40);
            addButton.HorizontalAlignment = HorizontalAlignment.Left;

            var border = new Border {
                Background = manager.NodeManager.DepthBackground(depth),
                BorderBrush = OutlineBrush,
                BorderThickness = new Thickness(1),
                Child = new StackPanel { Margin = new Thickness(10, 0, 10, 10) }.Also(panel => {
                    panel.Children.Add(this.ActionPanel);
                    panel.Children.Add(addButton.Also(x => x.Margin = new Thickness(0, 10, 0, 0)));
                })
            };

            // New children are one level deeper than this node and start as the manager's default
            // action type.
            addButton.Click += (sender, e) => manager.NodeManager.AddActionNode(depth + 1, this.ActionNodes, this.ActionPanel, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType));

            this.Panel.Children.Add(this.ParameterPanel);
            // The condition editor and the action box share this -125 left margin so that they
            // line up.
            this.Panel.Children.Add(this.Condition.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            this.Panel.Children.Add(border.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserAction UserAction() => this.LoopAction();

        public LoopAction LoopAction() {
            // This guard means t is a non-null Type in every branch below.
            if (!(this.Type.SelectedValue is Type t)) {
                throw new Exception("Must select Type.");
            }
            if (t == typeof(LoopForeverAction)) {
                // Each branch converts the children before its empty check, so an invalid child
                // throws its own error first.
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();
                return actions.Any() ? new LoopForeverAction(actions) : throw new Exception("Must have at least one Action in Loop.");
            }
            if (t == typeof(LoopCountAction)) {
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();
                if (!actions.Any()) {
                    throw new Exception("Must have at least one Action in Loop.");
                }

                // The text is only checked for parsing. For example, "3" gives a LoopCountAction
                // with count 3, while "abc" throws "Must select Count."
                return StringUtil.ParseInt(this.Count.Text).HasValue(out var i) ? (LoopAction)new LoopCountAction(actions, i) : throw new Exception("Must select Count.");
            }
            if (t == typeof(LoopConditionAction)) {
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();
                return actions.Any() ? new LoopConditionAction(actions, this.Condition.UserValue()) : throw new Exception("Must have at least one Action in Loop.");
            }
            // This is reached only if a selected Type is not one of the three handled above.
            throw new Exception($"Unexpected Loop Type ({t.Name}).");
        }

        /// <summary>
        /// The same resource lookup as in ConditionalActionNode, done separately for this class and
        /// with the same null results.
        /// </summary>
        public static readonly Brush OutlineBrush = Application.Current.TryFindResource("CyviraTextD2") as Brush;
    }

}
