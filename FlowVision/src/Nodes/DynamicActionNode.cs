/*
 * Lets the user pick an action type from a combo box and shows a matching parameter node beside
 * it; UserAction is delegated to that node. NodeManager.From builds each parameter node. On every
 * selection change the old element is removed from the horizontal panel and a fresh node for the
 * chosen type replaces it, so parameters already entered are dropped. After each rebuild the type
 * box takes the child's suggested vertical alignment.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Collections.Immutable;
using Cyvira.Core.Util;
using Cyvira.Core.Actions;
using Cyvira.WPF.Util;

using Debug = Cyvira.Core.Util.Debug;
using System.Reactive.Linq;
using Cyvira.WPF.Views;
using Cyvira.Core.Values;
using Cyvira.Core.IO;
using System.Reactive;
using Cyvira.Core.Services;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System.Diagnostics;
using Cyvira.Core.Logs;
using FlowVision.Model;

namespace FlowVision.Views.Nodes {
    public class DynamicActionNode : ActionNode {
        readonly StackPanel Panel;

        readonly ComboBox Type;

        //---

        ActionNode Parameters;

        public ActionNode CurrentNode {
            get {
                return this.Parameters;
            }
        }

        public Option<Type> CurrentActionType {
            get {
                var x = this.Type.SelectedValue as Type;
                if (x == null) {
                    return Option.None<Type>();
                }

                return Option.Some(x);
            }
        }

        public override System.Windows.FrameworkElement Element {
            get => this.Panel;
        }

        public DynamicActionNode(int depth, AppManagerFV manager, Cyvira.Core.Util.TypedOption<UserAction> initial) : base(depth) {
            this.Panel = new StackPanel() {
                Orientation = Orientation.Horizontal,
            };

            this.Type = new ComboBox() {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 150,
                Height = 50,
            };

            this.Type.SetItemsSource(manager.NodeManagerFV.AvailableActionTypes);
            // The initial entry is an available type that the initial action's type is assignable
            // to, so an action of a subclass still selects its base entry. If none matches,
            // SelectedValue is not set here.
            if (manager.NodeManagerFV.AvailableActionTypes.TryFind(x => x.Value.IsAssignableFrom(initial.Type)).HasValue(out var type)) {
                this.Type.SelectedValue = type.Value;
            }
            // The parameter node is built from the initial value itself, not from the matched
            // type, so the parameters of an existing action are kept.
            this.Parameters = manager.NodeManager.From(depth, initial);
            this.Type.VerticalAlignment = this.Parameters.SuggestedDynamicAlignment;

            this.Type.SetResourceReference(Control.ForegroundProperty, "CyviraText");
            this.Panel.Children.Add(this.Type);
            this.Panel.Children.Add(this.Parameters.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));

            this.Type.SelectionChanged += delegate (object sender, SelectionChangedEventArgs e) {
                this.Panel.Children.Remove(this.Parameters.Element);

                // The replacement node gets a TypedOption carrying only the chosen type and no
                // existing action.
                this.Parameters = manager.NodeManager.From(depth, new TypedOption<UserAction>((Type) this.Type.SelectedValue));

                this.Panel.Children.Add(this.Parameters.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));

                this.Type.VerticalAlignment = this.Parameters.SuggestedDynamicAlignment;
            };
        }

        public override UserAction UserAction() {
            return this.Parameters.UserAction();
        }
    }
}
