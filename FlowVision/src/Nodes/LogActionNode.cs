/*
 * Edits a log action. One combo box picks a log and another picks Start, Stop or Write Single
 * Entry. LogAction combines the two into a LogAction whose reference looks the log up by ID
 * through the log manager. The log list is rebuilt on the WPF thread whenever the log manager
 * reports changes, and the subscription is disposed when the element's window closes.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Linq;
using Cyvira.Core.Logs;
using System.Reactive.Disposables;
using Cyvira.Core.IO;

namespace FlowVision.Views.Nodes {
    public class LogActionNode : ActionNode {
        protected readonly AppManagerFV Manager;

        protected readonly StackPanel Panel;

        protected readonly ComboBox Log;

        protected readonly ComboBox Action;

        public override System.Windows.FrameworkElement Element {
            get => this.Panel;
        }

        public LogActionNode(int depth, AppManagerFV manager, Option<LogAction> initial) : base(depth) {
            this.Manager = manager;
            this.Panel = new StackPanel() {
                Orientation = Orientation.Horizontal,
            };

            this.Log = NodeManagerFV.HintComboBox("Log");
            this.Action = NodeManagerFV.HintComboBox("Action");
            this.Log.MinWidth = 150;
            this.Action.MinWidth = 150;

            this.Action.SetItemsSource(new Named<LogActionType>[] {
                LogActionType.Start.Named("Start"),
                LogActionType.Stop.Named("Stop"),
                LogActionType.WriteSingleEntry.Named("Write Single Entry"),
            });
            initial.IfSome(x => {
                this.Action.SelectedValue = x.Type;
            });

            var logManager = this.Manager.LogManager;
            // The flag applies the initial log selection only on the first emission, so later list
            // refreshes do not re-apply it over the user's choice.
            var first = true;
            logManager.LogsChanges.ObserveOnWPF().Subscribe(logs => {
                // Each item pairs a log's ID with its name, so SelectedValue is the Guid that
                // LogAction expects.
                this.Log.SetItemsSource(logs.Select(log => log.ID.Named(log.Value.Name)));

                if (first) {
                    initial.IfSome(x => { this.Log.SelectedValue = x.Log.ID; });
                    first = false;
                }
            }).DisposeOnWindowClose(this.Element);

            this.Panel.Children.Add(this.Log);
            this.Panel.Children.Add(this.Action.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override UserAction UserAction() {
            return this.LogAction();
        }

        public LogAction LogAction() {
            Guid logId;
            if (this.Log.SelectedValue is Guid selectedLogId) {
                logId = selectedLogId;
            } else {
                throw new Exception("Must select Device.");
            }

            LogActionType action;
            // Both selections must be present. If either is missing, an exception is thrown before
            // any LogAction is built.
            if (this.Action.SelectedValue is LogActionType action_v) {
                action = action_v;
            } else {
                throw new Exception("Must select Action.");
            }

            var logManager = this.Manager.LogManager;
            // The reference keeps the ID and resolves it on demand through logManager.Find,
            // mapping a found entry to its Value.
            return new LogAction(
                new LogReference(
                    logId,
                    id => logManager.Find(id).Map(x => x.Value)
                ),
                action
            );
        }
    }
}
