/*
 * Edits one user event through this dialog. Connect must run once on the UI thread. It fills the
 * controls from the event, builds action nodes into two lists and a condition node, and wires the
 * buttons. The Enabled checkbox starts or stops the event as soon as it is toggled. Apply checks
 * the name, trigger mode and rate, writes every field back to the event, and then starts or stops
 * it to match the checkbox. Delete asks for confirmation and removes the event from the manager by
 * its ID.
 */
using Cyvira.Core.Util;
using Cyvira.Core.UserEvents;
using System.Windows;
using Cyvira.Core.Services;
using Cyvira.WPF.Util;
using static Cyvira.Core.Util.ObjectUtil;
using System.Windows.Controls;
using Cyvira.WPF.Views.Nodes;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System;
using System.Threading.Tasks;
using Cyvira.Core.Actions;

namespace Cyvira.WPF.Views.Dialogs
{
    public partial class EditUserEventDialog : Window
    {
        /// <summary>
        /// Stays None until Connect stores the event passed to it.
        /// </summary>
        public Option<Unique<UserEvent>> UserEvent => _UserEvent.Value;
        private readonly Locked<Option<Unique<UserEvent>>> _UserEvent = LockedUtil.Locked(Option<Unique<UserEvent>>.None);

        public EditUserEventDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Makes a second Connect call throw, so subscriptions and click handlers are never wired
        /// twice.
        /// </summary>
        bool Connected = false;
        public void Connect(AppManagerWPF manager, Unique<UserEvent> unique)
        {
            // Throws when called off the dispatcher thread, because the rest of Connect touches
            // controls.
            Dispatcher.VerifyAccess();
            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            _UserEvent.Value = unique;
            var userEvent = unique.Value;

            UserEventName.Text = userEvent.Name;
            
            TriggerMode.SetItemsSource(
                ObjectUtil.Named(Cyvira.Core.UserEvents.TriggerMode.Always, "Always"),
                ObjectUtil.Named(Cyvira.Core.UserEvents.TriggerMode.ConditionChangesOnly, "Condition Changes Only"));
            TriggerMode.SelectedValue = userEvent.TriggerMode;
            
            Rate.TimeSpan = userEvent.Rate;

            // The checkbox follows the event's enabled state. When this changes IsChecked, WPF
            // also raises the Checked or Unchecked handlers below.
            userEvent.EnabledChanges.ObserveOnWPF().Subscribe(enabled =>
            {
                Enabled.IsChecked = enabled;
            }).DisposeOnWindowClose(this);
            Enabled.Checked += (sender, e) => userEvent.Start();
            // Stop is awaited on a thread-pool task, so the UI thread is not held while the loop
            // stops. Failures are reported through MessageManager.
            Enabled.Unchecked += (sender, e) => Task.Run(async () =>
            {
                try
                {
                    await userEvent.Stop();
                }
                catch (Exception x)
                {
                    manager.MessageManager.ShowOK(x.CombinedMessage("Failed to stop Event loop."));
                }
            });

            // Apply rebuilds TrueActions and FalseActions from these node lists in their order.
            // Both the loaded actions and the ones added later reach the event only through the
            // nodes held here.
            var trueActions = new List<ActionNode>();
            var falseActions = new List<ActionNode>();
            foreach (var action in userEvent.TrueActions) manager.NodeManager.AddActionNode(1, trueActions, TrueActions, TypedOption.From<UserAction>(action));
            foreach (var action in userEvent.FalseActions) manager.NodeManager.AddActionNode(1, falseActions, FalseActions, TypedOption.From<UserAction>(action));

            // Apply reads the edited condition back from this node through UserValue.
            var conditionNode = manager.NodeManager.CreateConditionNode(userEvent.Condition, 0);
            Condition.Children.Add(conditionNode.Element);

            // A new action starts as the default action type. The user can then change it in the node.
            AddTrueAction.Click += (sender, e) => manager.NodeManager.AddActionNode(1, trueActions, TrueActions, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType));
            AddFalseAction.Click += (sender, e) => manager.NodeManager.AddActionNode(1, falseActions, FalseActions, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType));

            Cancel.Click += (sender, e) => this.Close();
            Delete.ClickWait(async () =>
            {
                try
                {
                    // Declining leaves the event untouched and keeps the dialog open.
                    if (!manager.MessageManager.ShowYesNo("Deleting an Event will stop and remove any windows displaying it. Continue?", "Confirm").Yes) return;
                    await manager.UserEventManager.Remove(unique.ID);
                    this.Close();
                }
                catch (Exception x)
                {
                    manager.MessageManager.ShowOK(x.CombinedMessage("Failed to delete Event."));
                }
            });
            Apply.ClickWait(async () =>
            {
                try
                {
                    var name = UserEventName.Text;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        manager.MessageManager.ShowOK("Name cannot be empty.");
                        return;
                    }

                    TriggerMode triggerMode;
                    // The pattern fails when nothing is selected, because SelectedValue is then
                    // null.
                    if (TriggerMode.SelectedValue is TriggerMode t) triggerMode = t;
                    else
                    {
                        manager.MessageManager.ShowOK("Must select Trigger Mode.");
                        return;
                    }

                    // An empty option here means no rate was entered.
                    if (!Rate.TimeSpan.HasValue(out var rate))
                    {
                        manager.MessageManager.ShowOK("Must select Rate.");
                        return;
                    }

                    // IsChecked is nullable, and a null (indeterminate) state counts as disabled.
                    var enabled = Enabled.IsChecked.GetValueOrDefault();

                    // Fields are assigned only after all three checks have passed, so a rejected
                    // input leaves the event as it was.
                    userEvent.Name = name;
                    userEvent.TriggerMode = triggerMode;
                    userEvent.Rate = rate;
                    userEvent.TrueActions = trueActions.Select(x => x.UserAction()).ToImmutableList();
                    userEvent.FalseActions = falseActions.Select(x => x.UserAction()).ToImmutableList();
                    userEvent.Condition = conditionNode.UserValue();
                    // The checkbox value read above decides whether the event ends up running.
                    if (enabled) userEvent.Start();
                    else await userEvent.Stop();
                    this.Close();
                }
                catch (Exception x)
                {
                    manager.MessageManager.ShowOK(x.CombinedMessage("Failed to apply changes."));
                }
            });
        }
    }
}
