/*
 * Edits an if/else action: a condition editor above two action lists, each with its own panel and
 * add button. The constructor builds the condition, defaulting to constant true. It then rebuilds
 * child nodes from any initial action into the matching list and panel through
 * NodeManager.AddActionNode, and lays everything out. ConditionalAction reads the condition and
 * maps each child node to its UserAction in list order, so that order carries into the built
 * action.
 */
namespace Cyvira.WPF.Views.Nodes {

    using Cyvira.Core.Actions;
    using Cyvira.Core.Services;
    using Cyvira.Core.Util;
    using Cyvira.Core.Values;

    using MaterialDesignThemes.Wpf;

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using static Cyvira.Core.Util.ObjectUtil;
    using static Cyvira.Core.Util.Option;

    public class ConditionalActionNode : ActionNode {
        private readonly StackPanel Panel;
        private readonly ValueNode<Boolean> Condition;
        private readonly StackPanel TrueActionPanel;
        private readonly List<ActionNode> TrueActionNodes = new List<ActionNode>();
        private readonly StackPanel FalseActionPanel;
        private readonly List<ActionNode> FalseActionNodes = new List<ActionNode>();

        /// <summary>
        /// These return snapshot copies, so nodes added to the branches afterwards do not appear in
        /// a list already returned.
        /// </summary>
        public ImmutableList<ActionNode> CurrentTrueChildren => this.TrueActionNodes.ToImmutableList();
        public ImmutableList<ActionNode> CurrentFalseChildren => this.FalseActionNodes.ToImmutableList();

        public override FrameworkElement Element => this.Panel;

        public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

        public ConditionalActionNode(Int32 depth, AppManagerWPF manager, Option<ConditionalAction> initial) : base(depth) {
            this.Panel = new StackPanel();

            this.Condition = manager.NodeManager.CreateConditionNode(initial.Match<ConditionalAction, UserValue<Boolean>>(() => new ConstantCondition(true), x => x.Condition));

            // Builds one branch row: a fixed-width header docked left, and a bordered box holding
            // the branch's action panel with an add button beneath it. The list and panel passed
            // in are the same pair the button appends to.
            Panel CreateActions(List<ActionNode> actionNodes, StackPanel actionPanel, String header) {
                var addButton = NodeManager.IconButton(PackIconKind.ArrowDownBox, 35, 40);
                addButton.HorizontalAlignment = HorizontalAlignment.Left;

                var border = new Border {
                    Background = manager.NodeManager.DepthBackground(depth),
                    BorderBrush = OutlineBrush,
                    BorderThickness = new Thickness(1),
                    Child = new StackPanel { Margin = new Thickness(10, 0, 10, 10) }.Also(panel => {
                        panel.Children.Add(actionPanel);
                        panel.Children.Add(addButton.Also(x => x.Margin = new Thickness(0, 10, 0, 0)));
                    })
                };

                // New children sit one level deeper than this node and start as the manager's
                // default action type. AddActionNode receives both the node list and its panel.
                addButton.Click += (sender, e) => manager.NodeManager.AddActionNode(depth + 1, actionNodes, actionPanel, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType));

                var panel = new DockPanel { LastChildFill = true };
                panel.Children.Add(new Label { Content = header, Width = 85, VerticalAlignment = VerticalAlignment.Top }.Also(x => DockPanel.SetDock(x, Dock.Left)));
                panel.Children.Add(border.Also(x => x.Margin = new Thickness(20, 0, 0, 0)));
                return panel;
            }

            this.TrueActionPanel = new StackPanel();
            this.TrueActionNodes = new List<ActionNode>();

            this.FalseActionPanel = new StackPanel();
            this.FalseActionNodes = new List<ActionNode>();

            // Children are restored only when an initial action exists; a new node starts with
            // both branches empty.
            if (initial.HasValue(out var conditional)) {
                foreach (var action in conditional.TrueActions) {
                    manager.NodeManager.AddActionNode(depth + 1, this.TrueActionNodes, this.TrueActionPanel, TypedOption.From(action));
                }
                foreach (var action in conditional.FalseActions) {
                    manager.NodeManager.AddActionNode(depth + 1, this.FalseActionNodes, this.FalseActionPanel, TypedOption.From(action));
                }
            }

            this.Panel.Children.Add(new FrameworkElement { Height = 45 });
            this.Panel.Children.Add(this.Condition.Element.Also(x => {
                // The condition and both branch rows share this -125 left margin so that they line
                // up with each other.
                x.Margin = new Thickness(-125, 10, 0, 0);
                x.HorizontalAlignment = HorizontalAlignment.Stretch;
            }));
            this.Panel.Children.Add(CreateActions(this.TrueActionNodes, this.TrueActionPanel, "If True:").Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            this.Panel.Children.Add(CreateActions(this.FalseActionNodes, this.FalseActionPanel, "If False:").Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserAction UserAction() => this.ConditionalAction();

        /// <summary>
        /// Every child's UserAction is called here, so any exception a child throws, such as a
        /// missing delay length, propagates out of this call.
        /// </summary>
        public ConditionalAction ConditionalAction() => new ConditionalAction(this.Condition.UserValue(), this.TrueActionNodes.Select(x => x.UserAction()).ToImmutableList(), this.FalseActionNodes.Select(x => x.UserAction()).ToImmutableList());

        /// <summary>
        /// This is read once from Application.Current when the class initialises. TryFindResource
        /// gives null for a missing key and the as-cast gives null for a non-Brush, and a null
        /// BorderBrush draws no outline.
        /// </summary>
        public static readonly Brush OutlineBrush = Application.Current.TryFindResource("CyviraTextD2") as Brush;
    }

}
