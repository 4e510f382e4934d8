/*
 * Builds the editor for a group of boolean conditions joined by one operator (OR, AND or XOR),
 * with nested groups placed one depth deeper. The constructor fills a rows panel from the initial
 * group, or from GroupCondition.EmptyRoot when none is given. It creates a GroupConditionNode for
 * each nested group and a ConditionDynamicValueNode for any other condition. Each row pairs a cog
 * button, whose context menu removes, adds, moves, copies or pastes items, with the child's own
 * element. The Conditions list and the rows in ConditionsPanel are kept in the same order, and
 * UserValue reads that order back into a GroupCondition.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using MaterialDesignThemes.Wpf;

namespace Cyvira.WPF.Views.Nodes
{
    public class GroupConditionNode : ValueNode<bool>
    {
        /// <summary>
        /// Looked up once, when the type is first used; it is null if the application has no such
        /// resource or the resource is not a Brush.
        /// </summary>
        public static readonly System.Windows.Media.Brush OutlineBrush = Application.Current.TryFindResource("CyviraTextD2") as System.Windows.Media.Brush;

        public override System.Windows.FrameworkElement Element => Border;

        private readonly Border Border;
        private readonly StackPanel Panel;
        private readonly ComboBox Operator;
        private readonly StackPanel ConditionsPanel;
        /// <summary>
        /// Child nodes in display order. Index i here matches row i of ConditionsPanel, and every
        /// insert, move and removal below updates both together.
        /// </summary>
        private readonly List<ValueNode<bool>> Conditions;
        private readonly StackPanel ButtonPanel;
        private readonly Button Add;
        private readonly Button AddGroup;
        private readonly AppManagerWPF Manager;

        /// <summary>
        /// Depth selects the background shade and is passed one higher to nested groups. An empty
        /// initial falls back to EmptyRoot for the children and to OR for the operator.
        /// </summary>
        public GroupConditionNode(int depth, AppManagerWPF manager, Option<GroupCondition> initial) : base(depth)
        {
            this.Manager = manager;

            Border = new Border
            {
                Background = manager.NodeManager.DepthBackground(depth),
                BorderBrush = OutlineBrush,
                BorderThickness = new Thickness(1),
            };

            Panel = new StackPanel
            {
                Margin = new Thickness(5),
            };

            Operator = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 100,
                Height = 50,
            };
            Operator.SetItemsSource(new[] { ObjectUtil.Named(BooleanOperator.Or, "OR"), ObjectUtil.Named(BooleanOperator.And, "AND"), ObjectUtil.Named(BooleanOperator.Xor, "XOR"), });
            Operator.SelectedValue =
                Option.Match(initial, () => BooleanOperator.Or, x => x.BooleanOperator);

            ConditionsPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            Conditions = new List<ValueNode<bool>>();

            ButtonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            Add = NodeManager.IconButton(PackIconKind.AddCircleOutline, 35, 40);

            AddGroup = new Button
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal }.Also(x =>
                {
                    x.Children.Add(new PackIcon { Kind = PackIconKind.AddCircleOutline, Width = 35, Height = 35 });
                    x.Children.Add(new Label { Content = "Group", FontSize = 20, Margin = new Thickness(5, 0, 10, 0) });
                }),
                Width = Double.NaN,
                Height = 40,
                Padding = new Thickness(0),
            };

            Border.Child = Panel;

            Panel.Children.Add(Operator);
            Panel.Children.Add(ConditionsPanel);
            Panel.Children.Add(ButtonPanel);

            // Existing conditions become child nodes. Nested groups recurse at depth + 1, while
            // other conditions stay at this depth as dynamic value nodes.
            foreach (var (condition, index) in Option.Or(initial, () => Cyvira.Core.Values.GroupCondition.EmptyRoot).Conditions.Select(c =>
            {
                if (c is GroupCondition groupC)
                {
                    return new GroupConditionNode(depth + 1, manager, groupC) as ValueNode<bool>;
                }
                else
                {
                    return new ConditionDynamicValueNode(depth, manager, TypedOption.From(c));
                }

            }).ToImmutableList().WithIndices())
            {
                InsertConditionIntoPanel(condition);
            }

            ButtonPanel.Children.Add(Add);
            ButtonPanel.Children.Add(AddGroup.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));

            // Run once after the initial rows exist, so operator visibility and margins match the
            // starting count.
            UpdatePanel();

            // Both add buttons append at the end and then refresh the layout, since the condition
            // count may cross the two-item threshold checked in UpdatePanel.
            Add.Click += (object sender, RoutedEventArgs e) =>
            {
                InsertConditionIntoPanel(new ConditionDynamicValueNode(depth, manager, new TypedOption<UserValue<bool>>(manager.NodeManager.DefaultConditionType)));
                UpdatePanel();
            };
            AddGroup.Click += (object sender, RoutedEventArgs e) =>
            {
                InsertConditionIntoPanel(new GroupConditionNode(depth + 1, manager, default));
                UpdatePanel();
            };

            // Inserts at index, or appends when index is empty. The node's element is wrapped in a
            // row of cog button plus element, and that row goes in at the same index of
            // ConditionsPanel so both collections stay aligned.
            void InsertConditionIntoPanel(ValueNode<bool> node, Option<int> index = default)
            {
                var i = Option.Or(index, () => Conditions.Count);

                Conditions.Insert(i, node);

                ConditionsPanel.Children.Insert(i, new StackPanel { Orientation = Orientation.Horizontal }.Also(panel =>
                {
                    Button button = new Button().Also(button =>
                    {
                        button.MinWidth = 40;
                        button.Width = 40;
                        button.Height = 40;
                        button.VerticalAlignment = VerticalAlignment.Top;
                        button.Padding = new Thickness(0);
                        button.Content = new PackIcon { Kind = PackIconKind.Cog, Width = 35, Height = 35 };

                        button.ContextMenu = new ContextMenu();

                        var remove = new MenuItem { Header = "Remove" };
                        var removeKeepItems = new MenuItem { Header = "Remove (keep items)" };
                        var add = new MenuItem { Header = "Add" };
                        var addBefore = new MenuItem { Header = "Before" };
                        var addAfter = new MenuItem { Header = "After" };
                        add.ItemsSource = new[] { addBefore, addAfter };
                        var move = new MenuItem { Header = "Move" };
                        var moveUp = new MenuItem { Header = "Up" };
                        var moveDown = new MenuItem { Header = "Down" };
                        var moveTop = new MenuItem { Header = "To Top" };
                        var moveBottom = new MenuItem { Header = "To Bottom" };
                        move.ItemsSource = new[] { moveUp, moveDown, moveTop, moveBottom };
                        var copy = new MenuItem { Header = "Copy" };
                        var paste = new MenuItem { Header = "Paste" };

                        button.ContextMenu.Items.Add(remove);
                        button.ContextMenu.Items.Add(removeKeepItems);
                        button.ContextMenu.Items.Add(add);
                        button.ContextMenu.Items.Add(move);
                        button.ContextMenu.Items.Add(copy);
                        button.ContextMenu.Items.Add(paste);

                        button.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // Menu visibility is worked out each time the menu opens, because the
                            // node's index shifts as siblings are added, moved or removed. The
                            // first row hides Up and To Top, and the last row hides Down and To
                            // Bottom. Remove (keep items) shows only for groups, and Paste only
                            // when the clipboard holds a value.
                            int i = Conditions.IndexOf(node);

                            removeKeepItems.Visibility = node is GroupConditionNode ? Visibility.Visible : Visibility.Collapsed;

                            moveUp.Visibility = i > 0 ? Visibility.Visible : Visibility.Collapsed;
                            moveDown.Visibility = i < Conditions.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
                            moveTop.Visibility = i > 0 ? Visibility.Visible : Visibility.Collapsed;
                            moveBottom.Visibility = i < Conditions.Count - 1 ? Visibility.Visible : Visibility.Collapsed;

                            paste.Visibility = Manager.NodeManager.ConditionClipboard.Value.HasValue(out var p) ? Visibility.Visible : Visibility.Collapsed;

                            button.ContextMenu.IsOpen = true;
                        };

                        remove.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // A group cannot drop its last child, so a lone node is kept and a
                            // message is shown instead.
                            if (Conditions.Count == 1)
                            {
                                manager.MessageManager.ShowOK("Group Conditions must have at least one node.", "Message");
                            }
                            else
                            {
                                Remove(node, panel);
                                UpdatePanel();
                            }
                        };

                        removeKeepItems.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // Dissolves a nested group into this one, and its children take the
                            // group's former position in order. For example, a group at index 2
                            // with three children puts them at 2, 3 and 4.
                            if (node is GroupConditionNode groupConditionNode)
                            {
                                var index = Remove(groupConditionNode, panel);

                                foreach (var (child, childIndex) in groupConditionNode.Conditions.WithIndices())
                                {
                                    // A WPF element can have only one parent panel. Each child's
                                    // element is therefore detached from the nested group's row
                                    // before it is wrapped in a new row here.
                                    if (child.Element.Parent is Panel p) p.Children.Remove(child.Element);

                                    InsertConditionIntoPanel(child, index + childIndex);
                                }

                                UpdatePanel();
                            }
                        };

                        addBefore.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // Inserting at the node's own index pushes the node down one place, so
                            // the new default condition lands before it; After uses index + 1.
                            InsertConditionIntoPanel(new ConditionDynamicValueNode(depth, manager, new TypedOption<UserValue<bool>>(manager.NodeManager.DefaultConditionType)), Conditions.IndexOf(node));
                            UpdatePanel();
                        };
                        addAfter.Click += (object sender, RoutedEventArgs e) =>
                        {
                            InsertConditionIntoPanel(new ConditionDynamicValueNode(depth, manager, new TypedOption<UserValue<bool>>(manager.NodeManager.DefaultConditionType)), Conditions.IndexOf(node) + 1);
                            UpdatePanel();
                        };
                        moveUp.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // Both collections change the same way so rows stay aligned with
                            // Conditions. UpdatePanel then resets which row gets the zero top
                            // margin.
                            int i = Conditions.IndexOf(node);
                            if (i > 0)
                            {
                                Conditions.Remove(node);
                                Conditions.Insert(i - 1, node);

                                ConditionsPanel.Children.Remove(panel);
                                ConditionsPanel.Children.Insert(i - 1, panel);
                            }
                            UpdatePanel();
                        };
                        moveDown.Click += (object sender, RoutedEventArgs e) =>
                        {
                            int i = Conditions.IndexOf(node);
                            if (i < Conditions.Count - 1)
                            {
                                Conditions.Remove(node);
                                Conditions.Insert(i + 1, node);

                                ConditionsPanel.Children.Remove(panel);
                                ConditionsPanel.Children.Insert(i + 1, panel);
                            }
                            UpdatePanel();
                        };
                        moveTop.Click += (object sender, RoutedEventArgs e) =>
                        {
                            int i = Conditions.IndexOf(node);
                            if (i > 0)
                            {
                                Conditions.Remove(node);
                                Conditions.Insert(0, node);

                                ConditionsPanel.Children.Remove(panel);
                                ConditionsPanel.Children.Insert(0, panel);
                            }
                            UpdatePanel();
                        };
                        moveBottom.Click += (object sender, RoutedEventArgs e) =>
                        {
                            // After the removal the list has count - 1 items, so inserting at
                            // count - 1 appends. With 4 items and the node at index 1, it lands at
                            // index 3.
                            int i = Conditions.IndexOf(node);
                            int count = Conditions.Count;
                            if (i < count - 1)
                            {
                                Conditions.Remove(node);
                                Conditions.Insert(count - 1, node);

                                ConditionsPanel.Children.Remove(panel);
                                ConditionsPanel.Children.Insert(count - 1, panel);
                            }
                            UpdatePanel();
                        };
                        copy.Click += (object sender, RoutedEventArgs e) =>
                        {
                            try
                            {
                                // UserValue may throw when the child's input is not valid. The
                                // exception message is then shown and the clipboard is left
                                // unchanged.
                                Manager.NodeManager.ConditionClipboard.Value = node.UserValue();
                            }
                            catch (Exception exception)
                            {
                                Manager.MessageManager.ShowOK(exception.CombinedMessage("Item must be valid to copy."), "Message");
                            }
                        };
                        paste.Click += (object sender, RoutedEventArgs e) =>
                        {
                            if (Manager.NodeManager.ConditionClipboard.Value.HasValue(out var value))
                            {
                                // The pasted node is built from the clipboard value at this depth
                                // and placed right after the row whose menu was used.
                                InsertConditionIntoPanel(Manager.NodeManager.CreateConditionNode(value, depth), Conditions.IndexOf(node) + 1);
                            }
                            UpdatePanel();
                        };
                    });

                    panel.Children.Add(button.Also(x => x.Margin = new Thickness(0, 3, 0, 0)));
                    panel.Children.Add(node.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
                }));
            }

            // Returns the node's index from before removal, so callers can insert replacements at
            // the same place.
            int Remove(ValueNode<bool> node, StackPanel nodePanel)
            {
                int index = Conditions.IndexOf(node);

                ConditionsPanel.Children.Remove(nodePanel);

                Conditions.Remove(node);

                return index;
            }

            // At the root, fewer than two conditions leave nothing to join, so the operator is
            // hidden and the indentation dropped. Nested groups always show their operator. Rows
            // after the first get a 10-unit top gap.
            void UpdatePanel()
            {
                if (depth == 0 && Conditions.Count < 2)
                {
                    Operator.Visibility = Visibility.Collapsed;
                    ConditionsPanel.Margin = new Thickness(0);
                    ButtonPanel.Margin = new Thickness(0, 10, 0, 0);
                }
                else
                {
                    Operator.Visibility = Visibility.Visible;
                    ConditionsPanel.Margin = new Thickness(10, 10, 0, 0);
                    ButtonPanel.Margin = new Thickness(10, 10, 0, 0);
                }

                foreach (var (panel, i) in ConditionsPanel.Children.OfType<FrameworkElement>().WithIndices())
                {
                    if (i == 0)
                    {
                        panel.Margin = new Thickness(0);
                    }
                    else
                    {
                        panel.Margin = new Thickness(0, 10, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Reports this group as a UserValue by way of GroupCondition.
        /// </summary>
        public override UserValue<bool> UserValue() => GroupCondition();

        public GroupCondition GroupCondition()
        {
            // Collects the children's values in row order, recursing into nested groups; any
            // exception from a child's UserValue reaches the caller. The selected operator is cast
            // back to BooleanOperator, the type assigned to SelectedValue in the constructor.
            return new GroupCondition(Conditions.Select(x => x.UserValue()).ToImmutableList(), (BooleanOperator)Operator.SelectedValue);
        }
    }
}
