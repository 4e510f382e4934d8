/*
 * Edits a loop action. A type combo box chooses Forever, Count or Condition, and the count text
 * box and the condition node are each shown only for their matching type. A bordered panel holds
 * the nested action nodes, along with a plus button that adds more. Nested nodes are created at
 * depth + 1 through NodeManager.AddActionNode, which receives the shared ActionNodes list and
 * ActionPanel. LoopAction reads the selected type and builds the matching loop from every child
 * node's UserAction.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views;
using FlowVision.Model;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Debug = Cyvira.Core.Util.Debug;

namespace FlowVision.Views.Nodes {
    public class LoopActionNode : ActionNode {
        readonly StackPanel Panel;

        readonly StackPanel ParameterPanel;

        readonly ComboBox Type;

        readonly TextBox Count;

        readonly ValueNode<bool> Condition;

        //---

        readonly StackPanel ActionPanel;

        /// <summary>
        /// AddActionNode is given this list together with ActionPanel, and LoopAction converts
        /// every entry to a UserAction for the loop body.
        /// </summary>
        readonly List<ActionNode> ActionNodes;

        //---

        public ImmutableList<ActionNode> CurrentChildren {
            get {
                return this.ActionNodes.ToImmutableList();
            }
        }

        /// <summary>
        /// Resolved once, when the type is initialized. It is null if the resource is missing or is
        /// not a Brush.
        /// </summary>
        public static readonly Brush OutlineBrush = Application.Current.TryFindResource("CyviraTextD2") as Brush;

        public override System.Windows.FrameworkElement Element {
            get => this.Panel;
        }

        /// <summary>
        /// Top alignment lets a parent DynamicActionNode keep its type box level with this node's
        /// first row rather than with the middle of the tall panel.
        /// </summary>
        public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

        public LoopActionNode(int depth, AppManagerFV manager, Option<LoopAction> initial) : base(depth) {
            this.Panel = new StackPanel();
            this.ParameterPanel = new StackPanel() {
                Orientation = Orientation.Horizontal,
            };

            this.Type = NodeManagerFV.HintComboBox("Type");

            this.Count = NodeManagerFV.HintTextBox("Count");
            this.Count.Text = "1";

            this.Type.MinWidth = 150;

            this.Count.MinWidth = 100;

            // The condition node always exists. It is seeded with the initial loop's condition
            // when that loop is a LoopConditionAction, and otherwise with a constant true, so
            // switching the type to Condition has something to show.
            this.Condition = manager.NodeManager.CreateConditionNode(
                initial.Match(
                    () => (UserValue<bool>) new ConstantCondition(true),
                    loopAction => (loopAction as LoopConditionAction)?.Condition ?? (UserValue<bool>) new ConstantCondition(true)
                ),
                0
            );

            this.ActionPanel = new StackPanel();

            this.ActionNodes = new List<ActionNode>();

            // The handler is attached before the items and selection are set below, so the initial
            // selection already applies Count and Condition visibility.
            this.Type.SelectionChanged += delegate (object sender, SelectionChangedEventArgs e) {
                if (this.Type.SelectedValue is Type type) {
                    this.Count.Visibility = type == typeof(LoopCountAction) ? Visibility.Visible : Visibility.Collapsed;
                    this.Condition.Element.Visibility = type == typeof(LoopConditionAction) ? Visibility.Visible : Visibility.Collapsed;
                }
            };

            this.Type.SetItemsSource(new[] {
                typeof(LoopForeverAction).Named("Forever"),
                typeof(LoopCountAction).Named("Count"),
                typeof(LoopConditionAction).Named("Condition"),
            });
            // A new loop defaults to Count, paired with the Count text preset to "1". An existing
            // loop selects its runtime type, which must equal one of the three listed types to
            // match an item.
            this.Type.SelectedValue = initial.Match(() => typeof(LoopCountAction), x => x.GetType());

            initial.IfSome(loopAction => {
                if (loopAction is LoopCountAction countAction) {
                    this.Count.Text = countAction.Count.ToString();
                }

                foreach (var action in loopAction.Actions) {
                    // There is one call per existing child action, in the loop's order, and each
                    // child becomes a node one level deeper than this loop.
                    manager.NodeManager.AddActionNode(depth + 1, this.ActionNodes, this.ActionPanel, TypedOption.From(action), Option.None<int>());
                }
            });

            this.ParameterPanel.Children.Add(this.Type);
            this.ParameterPanel.Children.Add(this.Count.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));

            var addButton = NodeManagerFV.IconButton(PackIconKind.Plus, width: 35, height: 40);
            addButton.HorizontalAlignment = HorizontalAlignment.Left;
            var add = new Border() {
                Background = manager.NodeManager.DepthBackground(depth),
                BorderBrush = OutlineBrush,
                BorderThickness = new Thickness(1),
                Child = new StackPanel() {
                    Margin = new Thickness(10, 0, 10, 10),
                }.Also(
                    panel => panel.Children.Add(ActionPanel),
                    panel => panel.Children.Add(addButton.Also(x => x.Margin = new Thickness(0, 10, 0, 0)))
                ),
            };

            addButton.Click += delegate {
                // Each click adds a node for the manager's default action type, with no existing
                // action, one level deeper than this loop.
                manager.NodeManager.AddActionNode(depth + 1, this.ActionNodes, this.ActionPanel, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType), Option.None<int>());
            };
            this.Panel.Children.Add(this.ParameterPanel);
            this.Panel.Children.Add(this.Condition.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            this.Panel.Children.Add(add.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserAction UserAction() {
            return this.LoopAction();
        }

        public LoopAction LoopAction() {
            var type = this.Type.SelectedValue as Type;
            if (type == null) {
                throw new Exception("Must select Type.");
            }

            if (type == typeof(LoopForeverAction)) {
                // Every loop type needs at least one child. UserAction runs on each child first,
                // so an invalid child's exception surfaces before the empty check.
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();

                if (!actions.Any()) {
                    throw new Exception("Must have at least one Action in Loop.");
                }

                return new LoopForeverAction(actions);
            } else if (type == typeof(LoopCountAction)) {
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();

                if (!actions.Any()) {
                    throw new Exception("Must have at least one Action in Loop.");
                }

                // Throws when ParseInt yields no value. A parsed value such as 0 or a negative
                // number is passed on without further checks.
                if (!this.Count.Text.ParseInt().HasValue(out var value)) {
                    throw new Exception("Must select Count.");
                }

                return new LoopCountAction(actions, value);
            } else if (type == typeof(LoopConditionAction)) {
                var actions = this.ActionNodes.Select(x => x.UserAction()).ToImmutableList();

                if (!actions.Any()) {
                    throw new Exception("Must have at least one Action in Loop.");
                }

                return new LoopConditionAction(actions, this.Condition.UserValue());
            } else {
                throw new Exception($"Unexpected Loop Type ({type.Name}).");
            }
        }
    }
}
