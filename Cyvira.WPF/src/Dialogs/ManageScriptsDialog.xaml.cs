/*
 * Shows the script manager's scripts in a list and lets the user add, delete or edit them. Connect
 * must be called once, on the UI thread. It subscribes the list to the manager's stream of script
 * changes, and that subscription ends when the window closes. Deleting or adding only calls the
 * manager, and the list refreshes through that stream. Adding creates an empty script and then
 * opens its editor.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using Cyvira.Core.Actions;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
  public partial class ManageScriptsDialog : Window
  {
    /// <summary>
    /// Set by the first Connect call so that a second call throws.
    /// </summary>
    private bool Connected;
    /// <summary>
    /// This is bound as the list's ItemsSource. Each entry pairs a script with its name.
    /// </summary>
    private readonly ObservableCollection<Named<Unique<Script>>> ScriptItems = new ObservableCollection<Named<Unique<Script>>>();

    public ManageScriptsDialog() { InitializeComponent(); }

    /// <summary>
    /// addCondition is checked after the name passes validation and before anything is added. It
    /// defaults to always true.
    /// </summary>
    public void Connect(AppManagerWPF manager, Func<bool>? addCondition = null) {
      addCondition ??= () => true;
      // Throws when Connect is called from a thread other than the window's dispatcher thread.
      Dispatcher.VerifyAccess();
      if (Connected) throw new InvalidOperationException("UI already connected.");
      Connected = true;
      // Delete and Edit stay hidden until the selection handler sees a selected script.
      Delete.Visibility = Visibility.Hidden;
      Edit.Visibility = Visibility.Hidden;
      // Emissions are moved to the UI thread before each script list is mapped to named items and
      // passed to Populate.
      manager.ScriptManager.ScriptsChanges.ObserveOnWPF().Subscribe(scripts => {
        ScriptItems.Populate(scripts.Select(x => x.Named(x.Value.Name)));
      }).DisposeOnWindowClose(this);
      Scripts.ItemsSource = ScriptItems;
      Scripts.SelectionChanged += (sender, e) => {
        // SelectedItem is null when nothing is selected, so both buttons are hidden again.
        if (Scripts.SelectedItem is Named<Unique<Script>>) {
          Delete.Visibility = Visibility.Visible;
          Edit.Visibility = Visibility.Visible;
        } else {
          Delete.Visibility = Visibility.Hidden;
          Edit.Visibility = Visibility.Hidden;
        }
      };
      Delete.ClickWait(async () => {
        try {
          if (!(Scripts.SelectedItem is Named<Unique<Script>> script)) {
            manager.MessageManager.ShowOK("Must select Script.");
            return;
          }
          // The delete stops here unless the user answers Yes.
          if (!manager.MessageManager.ShowYesNo("Deleting a Script will stop and remove any windows displaying it. Continue?").Yes) return;
          await manager.ScriptManager.Remove(script.Value.ID);
        } catch (Exception e) { manager.MessageManager.ShowOK(e.CombinedMessage("Failed to delete Script.")); }
      });
      Scripts.MouseDoubleClick += (sender, e) => ShowEditor();
      Edit.Click += (sender, e) => ShowEditor();
      Add.ClickWait(async () => {
        try {
          var name = ScriptName.Text;
          if (string.IsNullOrWhiteSpace(name)) {
            manager.MessageManager.ShowOK("Name cannot be empty.");
            return;
          }
          if (!addCondition()) return;
          var script = new Script(name, ImmutableList<UserAction>.Empty);
          var unique = await manager.ScriptManager.Add(script);
          // The name box is cleared only after Add succeeds. On an exception the typed name stays.
          ScriptName.Clear();
          // The predicate recognizes an open editor already showing this script, compared by its
          // Unique value.
          WPFUtil.ShowUniqueChildWindow<EditScriptDialog>(x => x.Connect(manager, unique), x => x.Script.HasValue(out var y) && (y == unique), false, (85, 85));
        } catch (Exception e) { manager.MessageManager.ShowOK(e.CombinedMessage("Failed to add/update script.")); }
      });
      // Double-click and the Edit button share this function. It does nothing when no script is
      // selected.
      void ShowEditor() {
        if (Scripts.SelectedItem is Named<Unique<Script>> item) {
          try {
            // The finally block restores the cursor even if opening the editor throws. That
            // exception is not caught here.
            Mouse.OverrideCursor = Cursors.Wait;
            WPFUtil.ShowUniqueChildWindow<EditScriptDialog>(x => x.Connect(manager, item.Value), x => x.Script.HasValue(out var y) && (y == item.Value), false, (85, 85));
          } finally { Mouse.OverrideCursor = null; }
        }
      }
    }
  }
}
