/*
 * A window for editing a Script's name and action list, then writing the changes back to the
 * Script object it was given. Connect must be called once, on the UI thread. It stores the script
 * and notes whether the script was recursive or held a Tare action. It starts a background
 * snapshot of the devices that device actions already reference, builds one node per action and
 * wires the buttons. Apply rebuilds the actions from those nodes and warns only about risks the
 * edit newly introduced. It offers to turn off EEPROM saving on newly referenced devices, and
 * Delete removes the script through the script manager after a confirmation.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Devices;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvira.WPF.Views.Dialogs
{
    public partial class EditScriptDialog : Window
    {
        /// <summary>
        /// Set by the first Connect call and never cleared here, so Connect can run only once per
        /// dialog instance; a second call throws.
        /// </summary>
        private bool Connected;

        // Model
        public Option<Unique<Script>> Script => this._Script.Value;
        /// <summary>
        /// Holds None until Connect stores the script being edited, and is exposed through Script.
        /// </summary>
        private readonly Locked<Option<Unique<Script>>> _Script = LockedUtil.Locked(Option<Unique<Script>>.None);

        /// <summary>
        /// Snapshot of the devices the script referenced before editing. It stays None until the
        /// background task in Connect finishes, and also stays None if that task fails.
        /// </summary>
        private readonly Locked<Option<ImmutableList<IDevice>>> ExistingDevices = LockedUtil.Locked(Option<ImmutableList<IDevice>>.None);

        public EditScriptDialog()
        {
            this.InitializeComponent();
        }

        public void Connect(AppManagerWPF manager, Unique<Script> unique)
        {
            // VerifyAccess throws when called off the dispatcher thread, which keeps the Connected
            // check and all control setup on the UI thread.
            this.Dispatcher.VerifyAccess();
            if (this.Connected) throw new InvalidOperationException("UI already connected.");
            this.Connected = true;

            this._Script.Value = unique;
            Script script = unique.Value;

            // These flags capture the state before editing, so Apply warns only when the edit
            // introduces recursion or a Tare action. Tare is searched through each action's whole
            // tree, while recursion is tested on each top-level action.
            bool wasRecursive = script.Actions.Any(x => NodeManager.IsRecursive(x));
            bool hadTare = script.Actions.SelectMany(x => x.GetActionTreeDFS(out _)).Any(x => x is TareAction);

            // The task is not awaited, so the dialog becomes usable before the device snapshot
            // exists.
            _ = Task.Run(async () =>
            {
                try
                {
                    Locked<Option<ImmutableList<IDevice>>> existing = this.ExistingDevices;

                    // Only top-level DeviceAction entries are examined, without walking into
                    // nested actions; their device references are resolved concurrently.
                    Option<IDevice>[] options = await Task.WhenAll(script.Actions
                        .OfType<DeviceAction>()
                        .Select(async x => (await x.Device.GetValue()).Resolve()));
                    // Unresolved devices drop out through Somes, and Distinct collapses several
                    // actions that target the same device into one entry.
                    existing.Value = options.Somes().Distinct().ToImmutableList();
                }
                catch (Exception e)
                {
                    // On failure ExistingDevices stays None, which Apply treats as an empty
                    // snapshot.
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to check for existing devices."), "Message");
                }
            });

            this.ScriptName.Text = script.Name;

            // This list is shared by the initial load, the Add Action handler and Apply, so Apply
            // sees whatever nodes exist when it is clicked.
            var nodes = new List<ActionNode>();
            foreach (var item in script.Actions)
            {
                // Each existing action is handed to the node manager together with the shared list
                // and the Actions panel.
                manager.NodeManager.AddActionNode(
                    1,
                    nodes,
                    this.Actions,
                    TypedOption.From(item),
                    Option<int>.None);
            }

            this.AddAction.Click += (object _sender, RoutedEventArgs _e) =>
            {
                // New rows start from the node manager's default action type rather than from an
                // existing action.
                manager.NodeManager.AddActionNode(
                    1,
                    nodes,
                    this.Actions,
                    new TypedOption<UserAction>(manager.NodeManager.DefaultActionType),
                    Option<int>.None);
            };

            this.Cancel.Click += (object _sender, RoutedEventArgs _e) =>
            {
                this.Close();
            };

            this.Delete.ClickWait(async () =>
            {
                try
                {
                    // Answering No returns early and leaves the dialog open.
                    if (!manager.MessageManager.ShowYesNo("Deleting a Script will stop and remove any windows displaying it. Continue?", "Confirm").Yes) return;
                    await manager.ScriptManager.Remove(unique.ID);
                    // Close runs only after Remove completes, so a failure keeps the dialog open
                    // and shows the error.
                    this.Close();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to delete Script."), "Message");
                }
            });

            this.Apply.ClickWait(async () =>
            {
                try
                {
                    string name = this.ScriptName.Text;
                    // A blank or whitespace-only name stops Apply before anything is written to
                    // the script.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                        return;
                    }

                    ImmutableList<UserAction> actions = nodes
                        .Select(x => x.UserAction())
                        .ToImmutableList();
                    // These assignments change the caller's Script object directly, so the edits
                    // stay in place even if a later step throws and the dialog stays open.
                    script.Name = name;
                    script.Actions = actions;

                    // For example, a script that was already recursive gets no warning here, while
                    // one that becomes recursive does. The warning never blocks the apply.
                    if (!wasRecursive && actions.Any(x => NodeManager.IsRecursive(x)))
                    {
                        manager.MessageManager.ShowOK("Recursion has been detected in the specified expression." + Environment.NewLine +
                            "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine, "WARNING");
                    }

                    if (!hadTare && actions
                        .SelectMany(x => x.GetActionTreeDFS(out _))
                        .Any(x => x is TareAction))
                    {
                        manager.MessageManager.ShowOK("This Script contains one or more Tare actions which always cause a write to EEPROM." + Environment.NewLine +
                            $"If a Script performs Tares too quickly, EEPROM burnout may occur. Proceed with caution.", "WARNING");
                    }

                    // Resolves devices again, now from the edited actions and still only at top
                    // level.
                    Option<IDevice>[] options = await Task.WhenAll(script.Actions
                        .OfType<DeviceAction>()
                        .Select(async x => (await x.Device.GetValue()).Resolve()));

                    // Only Cyvira devices (the ones with EEPROM settings) missing from the pre-edit
                    // snapshot are kept; an empty snapshot means all are kept.
                    IEnumerable<IDevice> devices = options.Somes().Distinct()
                        .Where(x => x.Type == DeviceType.Cyvira)
                        .Where(x => !(this.ExistingDevices.Value.Or(() => ImmutableList<IDevice>.Empty).Contains(x)))
                        .ToImmutableList();

                    (IDevice, bool)[] conflicts = await Task.WhenAll(
                        devices.Select(async device =>
                        {
                            // The gas setting is read only when setpoint saving is off, so a
                            // device counts as conflicting if either setting is on.
                            bool saveEnabled = await ((Device)device).EEPROM.ReadSaveSetpoint.Run();
                            if (!saveEnabled) saveEnabled = await ((Device)device).EEPROM.ReadSaveGas.Run();

                            return (device, saveEnabled);
                        }));

                    // The prompt appears only when at least one device has a save setting on.
                    // Answering No still closes the dialog with the edits kept.
                    if (conflicts.Any(x => x.Item2) && manager.MessageManager.ShowYesNo(
                        "The following devices are currently configured to save their setpoint/gas values to EEPROM:" + Environment.NewLine +
                        string.Join(Environment.NewLine, conflicts.Where(x => x.Item2).Select(x => x.Item1.NameOrDefault)) + Environment.NewLine +
                        "If a Script writes these values too quickly, EEPROM burnout may occur. It is recommend to disable these settings when using Scripts." + Environment.NewLine +
                        "Would you like to disable these settings now? (this can also be done from each Device's Advanced Settings window).", "WARNING").Yes)
                    {
                        // Devices are handled one at a time, and both settings are turned off even
                        // if only one of them was on.
                        foreach (IDevice device in conflicts.Where(x => x.Item2).Select(x => x.Item1))
                        {
                            await ((Device)device).EEPROM.WriteReadSaveSetpoint(false);
                            await ((Device)device).EEPROM.WriteReadSaveGas(false);
                        }
                    }

                    // Reached only after the warnings and any EEPROM writes have completed.
                    this.Close();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to apply changes."), "Message");
                }
            });
        }
    }
}
