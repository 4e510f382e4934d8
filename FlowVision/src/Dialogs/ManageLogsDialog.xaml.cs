/*
 * WPF window that lists the application's logs by name and lets the user add, edit or delete them.
 * Connect must be called after construction; it binds the list to a collection refreshed on the UI
 * thread from the log manager's change stream, disposes that subscription when the window closes,
 * and wires the buttons. Editing and adding both open an editor window keyed on the log.
 */
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Cyvira.Core.Logs;
using FlowVision.Model;

namespace FlowVision.Views.Dialogs
{
    public partial class ManageLogsDialog : Window
    {
        /// <summary>
        /// Refilled from each change notification, pairing every log with its own Name for display.
        /// </summary>
        private readonly ObservableCollection<Named<Unique<Log>>> LogItems = new ObservableCollection<Named<Unique<Log>>>();
        public ManageLogsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists the logs; Add makes a CSV log like the Toolbox does, Edit and Delete act on the
        /// selected one.
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            Logs.DisplayMemberPath = nameof(Named<Unique<Log>>.Name);
            Logs.ItemsSource = LogItems;
            manager.LogManager.LogsChanges.ObserveOnWPF()
                .Subscribe(logs => LogItems.Populate(logs.Select(x => x.Named(x.Value.Name))))
                .DisposeOnWindowClose(this);

            Logs.SelectionChanged += (sender, e) =>
            {
                // Edit and Delete are hidden while nothing is selected, so their handlers can cast
                // SelectedItem directly.
                Edit.Visibility = Delete.Visibility = Logs.SelectedItem == null ? Visibility.Hidden : Visibility.Visible;
            };
            Edit.Click += (sender, e) =>
            {
                var unique = ((Named<Unique<Log>>)Logs.SelectedItem).Value;
                // The second lambda matches an already open editor for this same log.
                WPFUtil.ShowUniqueChildWindow<EditLogDialogNew>(x => x.Connect(manager, unique), x => x.Log.HasValue(out var c) && c == unique);
            };
            Delete.ClickWait(async () =>
            {
                var unique = ((Named<Unique<Log>>)Logs.SelectedItem).Value;
                if (manager.MessageManager.ShowYesNo("Deleting a Log will stop it and cause any existing Scripts or Events that use it to produce errors. Continue?", "Confirm").Yes)
                {
                    await manager.LogManager.Remove(unique.ID);
                }
            });
            Add.ClickWait(async () =>
            {
                var name = LogName.Text;
                // Rejects blank names and exact, case-sensitive matches of an existing log's name.
                if (string.IsNullOrWhiteSpace(name) || manager.LogManager.Logs.Any(x => x.Value.Name == name))
                {
                    manager.MessageManager.ShowOK("Name must be non-empty and not used by another Log.", "Message");
                    return;
                }
                // One-second interval and no entries; the file sits in My Documents, so "Temps"
                // becomes Temps.csv there.
                var log = new CSVLog(name, TimeSpan.FromSeconds(1), ImmutableList<LogEntry>.Empty, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name + ".csv"), Option<TimeSpan>.None);
                // Registered under a fresh Guid; the returned Unique is what the editor is
                // connected to.
                var unique = await manager.LogManager.Add(new Unique<Log>(Guid.NewGuid(), log));
                LogName.Clear();
                WPFUtil.ShowUniqueChildWindow<EditLogDialogNew>(x => x.Connect(manager, unique), x => x.Log.HasValue(out var c) && c == unique);
            });
        }
    }
}
