/*
 * Lists the user-event manager's events and lets the user add, delete or edit them, or request a
 * view of one. Connect must run once, on the UI thread. It binds the list to the manager's stream
 * of event changes until the window closes, and it toggles Delete and Edit on selection. The View
 * button pushes the selected event into OnView for outside subscribers. New events start with
 * ConditionChangesOnly triggering, a one-second interval, an empty root condition and two empty
 * action lists, and their editor opens immediately.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Input;
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.UserEvents;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
  public partial class ManageUserEventsDialog : Window
  {
    private bool Connected;
    private readonly ObservableCollection<Named<Unique<UserEvent>>> UserEventItems = new ObservableCollection<Named<Unique<UserEvent>>>();
    /// <summary>
    /// Values are pushed in from View.Click on the UI thread. Subscribers receive them only through
    /// the OnTaskPool wrapper exposed as OnView.
    /// </summary>
    private readonly Subject<Unique<UserEvent>> _OnView = new Subject<Unique<UserEvent>>();
    /// <summary> View asks for a UserEventView of the selected Event. </summary>
    public IObservable<Unique<UserEvent>> OnView => _OnView.OnTaskPool();

    public ManageUserEventsDialog() { InitializeComponent(); }

    /// <summary>
    /// addCondition gates Add after name validation and defaults to always true. A second Connect
    /// throws.
    /// </summary>
    public void Connect(AppManagerWPF manager, Func<bool>? addCondition = null) {
      addCondition ??= () => true;
      Dispatcher.VerifyAccess();
      if (Connected) throw new InvalidOperationException("UI already connected.");
      Connected = true;
      Delete.Visibility = Visibility.Hidden;
      Edit.Visibility = Visibility.Hidden;
      // Each emitted event list is mapped on the UI thread to named items for Populate. Deletions
      // and additions show up through this path.
      manager.UserEventManager.UserEventsChanges.ObserveOnWPF().Subscribe(userEvents => {
        UserEventItems.Populate(userEvents.Select(x => x.Named(x.Value.Name)));
      }).DisposeOnWindowClose(this);
      UserEvents.ItemsSource = UserEventItems;
      UserEvents.SelectionChanged += (sender, e) => {
        if (UserEvents.SelectedItem is Named<Unique<UserEvent>>) {
          Delete.Visibility = Visibility.Visible;
          Edit.Visibility = Visibility.Visible;
        } else {
          Delete.Visibility = Visibility.Hidden;
          Edit.Visibility = Visibility.Hidden;
        }
      };
      Delete.ClickWait(async () => {
        try {
          if (!(UserEvents.SelectedItem is Named<Unique<UserEvent>> userEvent)) {
            manager.MessageManager.ShowOK("Must select Event.");
            return;
          }
          if (!manager.MessageManager.ShowYesNo("Delete the selected Event?").Yes) return;
          await manager.UserEventManager.Remove(userEvent.Value.ID);
        } catch (Exception e) { manager.MessageManager.ShowOK(e.CombinedMessage("Failed to delete Event.")); }
      });
      UserEvents.MouseDoubleClick += (sender, e) => ShowEditor();
      Edit.Click += (sender, e) => ShowEditor();
      // Without a selection, View does nothing and shows no message, unlike Delete.
      View.Click += (sender, e) => { if (UserEvents.SelectedItem is Named<Unique<UserEvent>> userEvent) _OnView.OnNext(userEvent.Value); };
      Add.ClickWait(async () => {
        try {
          var name = UserEventName.Text;
          if (string.IsNullOrWhiteSpace(name)) {
            manager.MessageManager.ShowOK("Name cannot be empty.");
            return;
          }
          if (!addCondition()) return;
          // Here the editor opens before the name box is cleared. If opening it throws, the typed
          // name is kept and the failure message appears even though the event was already added.
          var userEvent = new UserEvent(name, TriggerMode.ConditionChangesOnly, TimeSpan.FromSeconds(1), GroupCondition.EmptyRoot,
            ImmutableList<UserAction>.Empty, ImmutableList<UserAction>.Empty);
          var unique = await manager.UserEventManager.Add(userEvent);
          // The predicate reuses an open editor whose UserEvent equals the newly added one.
          WPFUtil.ShowUniqueChildWindow<EditUserEventDialog>(x => x.Connect(manager, unique), x => x.UserEvent.HasValue(out var y) && (y == unique), false, (85, 85));
          UserEventName.Clear();
        } catch (Exception e) { manager.MessageManager.ShowOK(e.CombinedMessage("Failed to add Event.")); }
      });
      void ShowEditor() {
        if (UserEvents.SelectedItem is Named<Unique<UserEvent>> userEvent) {
          try {
            Mouse.OverrideCursor = Cursors.Wait;
            // The wait cursor is reset in finally, and exceptions from opening the editor
            // propagate to the click or double-click handler.
            WPFUtil.ShowUniqueChildWindow<EditUserEventDialog>(x => x.Connect(manager, userEvent.Value), x => x.UserEvent.HasValue(out var y) && y == userEvent.Value, false, (85, 85));
          } finally { Mouse.OverrideCursor = null; }
        }
      }
    }
  }
}
