/*
 * Editor window for one script. Connect binds a shared manager and a script to the controls,
 * builds one action node per existing action, and wires every button. Connect must run once on the
 * UI thread before the dialog is used. A background task records which devices the script already
 * used, so that Apply can warn only about newly added devices whose EEPROM saves setpoint or gas.
 * Apply writes the name and the node-built action list back into the script object and shows
 * recursion and tare warnings only when those features are newly introduced.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.CODA;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Devices;
using Cyvira.Core.Messaging;
using Cyvira.Core.Scripts;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using FlowVision.Views.Nodes;
using Microsoft.Win32;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditScriptDialogNew.xaml
    /// </summary>
    public partial class EditScriptDialogNew : Window
    {
        /// <summary>
        /// Set by the first Connect call and never reset, so a second call throws instead of wiring
        /// the buttons twice.
        /// </summary>
        private bool Connected;
        public Option<Unique<Script>> Script => _Script.Value;
        /// <summary>
        /// Holds the script passed to Connect; the public Script property reads it.
        /// </summary>
        private readonly Locked<Option<Unique<Script>>> _Script = Option<Unique<Script>>.None.Locked();
        /// <summary>
        /// Stays None until the background device scan finishes; Apply then falls back to an empty
        /// list, so every device counts as new.
        /// </summary>
        private readonly Locked<Option<ImmutableList<IDevice>>> ExistingDevices = Option<ImmutableList<IDevice>>.None.Locked();

        public EditScriptDialogNew()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Precondition: called on the dispatcher thread and only once. VerifyAccess throws on any
        /// other thread, and the Connected check throws on a repeat call.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<Script> unique)
        {
            Dispatcher.VerifyAccess();
            if (Connected)
                throw new InvalidOperationException("UI already connected.");
            Connected = true;

            _Script.Value = unique;
            var script = unique.Value;

            CloseButton.Click += (sender, e) => Close();

            // Snapshots taken before any editing, so Apply warns only when recursion or a tare is
            // newly introduced. For example, a script that already held a TareAction gets no tare
            // warning again.
            var wasRecursive = script.Actions.Any(x => NodeManagerFV.IsRecursive(x));
            var hadTare = script.Actions.SelectMany(x => x.GetActionTreeDFS(out _)).Any(x => x is TareAction);

            // Fire-and-forget: each device action's device is resolved concurrently off the UI
            // thread. Failures are reported through the message manager.
            _ = Task.Run(async () =>
            {
                try
                {
                    var options = await Task.WhenAll(script.Actions.OfType<DeviceAction>().Select(async x => (await x.Device.GetValue()).Resolve()));

                    // Somes keeps only the devices that resolved, and Distinct merges actions
                    // sharing a device. For example, three actions on two devices give two
                    // entries.
                    ExistingDevices.Value = options.Somes().Distinct().ToImmutableList();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to check for existing devices."), "Message");
                }
            });

            ScriptName.Text = script.Name;

            // Shared by the Add, Import and Apply handlers; its order becomes the action order
            // that Apply saves.
            var nodes = new List<ActionNode>();
            foreach (var action in script.Actions)
                manager.NodeManager.AddActionNode(1, nodes, Actions, TypedOption.From(action));

            // New nodes start at depth 1 with the manager's default action type.
            AddAction.Click += (sender, e) => manager.NodeManager.AddActionNode(1, nodes, Actions, new TypedOption<UserAction>(manager.NodeManagerFV.DefaultActionType));

            Cancel.Click += (sender, e) => Close();

            Clone.ClickWait(async () =>
            {
                // Built from the script's current name and actions, so edits still pending in the
                // nodes are not part of the clone.
                var clone = new Script(script.Name + " copy", script.Actions);

                await manager.ScriptManager.Add(clone);

                manager.MessageManager.ShowOK("Script cloned successfully", "Message");
            });

            Import.ClickWait(async () =>
            {
                var od = new OpenFileDialog
                {
                    DefaultExt = ".json",
                    Filter = "JSON files (*.json)|*.json|Contoso legacy scripts (*.als)|*als|All files (*.*)|*.*"
                };

                if (od.ShowDialog(Application.Current.MainWindow) is true)
                {
                    // Imported actions are appended after the existing nodes rather than replacing
                    // them; the script itself changes only on Apply.
                    if (await manager.ImportScript(od.FileName) is Script import)
                    {
                        foreach (var action in import.Actions)
                            manager.NodeManager.AddActionNode(1, nodes, Actions, TypedOption.From(action));
                    }

                    else
                        manager.MessageManager.ShowOK("Invalid script format", "Message");
                }
            });

            Export.ClickWait(async () =>
            {
                // Exports the script as stored, so node edits not yet applied are left out.
                var sd = new SaveFileDialog
                {
                    AddExtension = true,
                    FileName = script.Name,
                    DefaultExt = ".json",
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
                };

                if (sd.ShowDialog(Application.Current.MainWindow) is true)
                    await manager.ExportScript(script, sd.FileName);
            });

            Delete.ClickWait(async () =>
            {
                try
                {
                    // If the user declines, the handler returns and the dialog stays open.
                    if (!manager.MessageManager.ShowYesNo("Deleting a Script will stop and remove any windows displaying it. Continue?", "Confirm").Yes)
                        return;

                    // The dialog closes only after removal succeeds; on failure, the error is
                    // shown and the window remains.
                    await manager.ScriptManager.Remove(unique.ID);
                    Close();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to delete Script."), "Message");
                }
            });
            Apply.ClickWait(async () =>
            {
                try
                {
                    var name = ScriptName.Text;
                    // A blank or whitespace-only name is rejected before anything on the script is
                    // modified.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                        return;
                    }

                    // Converts each node back to an action, keeping the list order.
                    var actions = nodes.Select(x => x.UserAction()).ToImmutableList();

                    //Apply Changes
                    script.Name = name;
                    // The script object is updated here, before the device checks. If a later step
                    // throws, the error is shown and the dialog stays open with the new name and
                    // actions already set.
                    script.Actions = actions;

                    if (!wasRecursive && actions.Any(x => NodeManagerFV.IsRecursive(x)))
                        manager.MessageManager.ShowOK("Recursion has been detected in the specified expression." + Environment.NewLine + "Without careful attention to detail, this may lead to infinite loops, an unresponsive interface, or application crashes." + Environment.NewLine, "WARNING");
                    if (!hadTare && actions.SelectMany(x => x.GetActionTreeDFS(out _)).Any(x => x is TareAction))
                        manager.MessageManager.ShowOK("This Script contains one or more Tare actions which always cause a write to EEPROM." + Environment.NewLine + "If a Script performs Tares too quickly, EEPROM burnout may occur. Proceed with caution.", "WARNING");

                    if (!hadTare && actions.SelectMany(x => x.GetActionTreeDFS(out _)).Any(x => x is CODATareAction))
                        manager.MessageManager.ShowOK("This Script contains one or more Tare actions on a CODA device which will cause a" + Environment.NewLine + "write to EEPROM. CODA devices take at least 10 full seconds to complete the tare" + Environment.NewLine + "process, and performing Tares too quickly may burnout the EEPROM. Proceed with caution.", "WARNING");

                    //Check and warn about EEPROM save mode
                    var options = await Task.WhenAll(script.Actions.OfType<DeviceAction>().Select(async x => (await x.Device.GetValue()).Resolve()));

                    // Devices are resolved again from the just-assigned actions, keeping only
                    // those absent from the pre-edit set. If the background scan has not finished,
                    // the empty fallback treats all of them as new.
                    var newDevices = options.Somes().Distinct().Where(x => !ExistingDevices.Value.Or(() => ImmutableList<IDevice>.Empty).Contains(x)).ToImmutableList();
                    var conflicts = await Task.WhenAll(newDevices.Select(async device =>
                    {
                        // Only Cyvira devices are queried; any other type returns save false and
                        // is never listed or changed.
                        if (device.Type == DeviceType.Cyvira)
                        {
                            var cyviraDevice = (Device)device;

                            var saveSetpoint = await cyviraDevice.EEPROM.ReadSaveSetpoint.Run();
                            // The gas setting is read only when setpoint saving is off, since
                            // either one being enabled is enough to flag the device.
                            var saveEnabled = (saveSetpoint ? true : await cyviraDevice.EEPROM.ReadSaveGas.Run());

                            return (device: cyviraDevice, save: saveEnabled);
                        }
                        return (device: default(Device), save: false);
                    }));

                    //Warn about setpoint and gas saving
                    if (conflicts.Any(x => x.save))
                    {
                        // Names each flagged device on its own line; Yes turns off both settings
                        // for all listed devices.
                        var answer = manager.MessageManager.ShowYesNo("The following devices are currently configured to save their setpoint/gas values to EEPROM:" + Environment.NewLine + string.Join(Environment.NewLine, conflicts.Where(x => x.save).Select(x => x.device.NameOrDefault)) + Environment.NewLine + "If a Script writes these values too quickly, EEPROM burnout may occur. It is recommend to disable these settings when using Scripts." + Environment.NewLine + "Would you like to disable these settings now? (this can also be done from each Device's Advanced Settings window).", "WARNING");

                        if (answer.Yes)
                        {
                            foreach (IDevice device in conflicts.Where(x => x.save).Select(x => x.device))
                            {
                                if (device.Type != DeviceType.Cyvira)
                                    continue;

                                // Both save flags are written false, one device after another, so
                                // a failure partway leaves earlier devices already changed.
                                await ((Device)device).EEPROM.WriteReadSaveSetpoint(false);
                                await ((Device)device).EEPROM.WriteReadSaveGas(false);
                            }
                        }
                    }

                    // Reached only after every warning and EEPROM write has completed without
                    // throwing.
                    Close();
                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to apply changes."), "Message");
                }
            });
        }
    }
}
