/*
 * Hosts the application shell: Connect restores the window bounds, wires the side-menu buttons to
 * the left drawer, and turns each Toolbox request stream into a RadDocking pane built by a factory
 * that InitializePane fills. Settings streams drive dark mode, menu font size, the polling toggle
 * and update progress, and removed scripts or charts force their panes closed. OnClosing cancels
 * the first close and SaveAndShutdown checks the views, saves every store, sets Saved and calls
 * Shutdown, whose close then passes. Before Connect, Manager is null and the window closes without
 * saving.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cyvira.Core.Data;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views;
using Cyvira.WPF.Views.Dialogs;
using FlowVision.Model;
using Telerik.Windows.Controls;

namespace FlowVision.Views
{
    /// <summary>
    /// The shell: the side menu opens the Toolbox or the SettingsPanel in the left drawer, and
    /// the views the Toolbox asks for open as panes of the RadDocking. Closing saves the state.
    /// </summary>
    public partial class MainWindow : Window
    {
        private AppManagerFV Manager;
        /// <summary>
        /// Remembers the last drawer target so a second click on the same button closes the drawer.
        /// </summary>
        private NavItemType CurrentNav;
        /// <summary>
        /// Set only by CloseNoConfirm; skips the automation question and the views' CanClose
        /// checks.
        /// </summary>
        private bool NoConfirm;
        /// <summary>
        /// Saving is true from the start of the save until shutdown; Saved becomes true once saving
        /// ends and lets the next close pass.
        /// </summary>
        private bool Saving;
        private bool Saved;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary> The Toolbox closes the left drawer through this. </summary>
        public MainWindow StateManager => this;

        public void Connect(AppManagerFV manager)
        {
            // Throws unless called on the window's UI thread, since everything below touches
            // controls.
            Dispatcher.VerifyAccess();
            Manager = manager;

            var bounds = manager.Settings.WindowBounds;
            Left = bounds.X;
            Top = bounds.Y;
            Width = bounds.Width;
            Height = bounds.Height;
            // Bounds are applied first, so leaving the maximized state returns to the saved normal
            // size.
            if (manager.Settings.WindowMode == WindowMode.Maximized)
            {
                WindowState = WindowState.Maximized;
            }

            Toolbox.SetupNav(manager);
            SettingsPanel.Connect(manager);

            Navigation(DevicesButton, NavItemType.Devices);
            Navigation(TerminalsButton, NavItemType.Terminals);
            Navigation(LogsButton, NavItemType.Logs);
            Navigation(ChartsButton, NavItemType.Charts);
            Navigation(ScriptsButton, NavItemType.Scripts);
            Navigation(VariablesButton, NavItemType.Variables);
            Navigation(SettingsButton, NavItemType.Settings);
            // Each pane request from the dialog's OnView opens a UserEventView pane for that
            // event.
            UserEventsButton.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<ManageUserEventsDialog>(x =>
            {
                x.Connect(manager);
                x.OnView.ObserveOnWPF().Subscribe(unique =>
                    OpenPane(unique.Value.Name, pane => new UserEventView().Also(view => view.Connect(manager, unique, pane))));
            });
            IODevicesButton.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<ManageIODevicesDialog>(x => x.Connect(manager));

            Toolbox.OnViewDevice.ObserveOnWPF().Subscribe(unique =>
                OpenPane(unique.Value.NameOrDefault, pane => new DeviceView().Also(x => x.Connect(manager, pane, unique))));
            Toolbox.OnViewBASISDevice.ObserveOnWPF().Subscribe(unique =>
                OpenPane(unique.Value.NameOrDefault, pane => new BASISDeviceView().Also(x => x.Connect(manager, pane, unique))));
            Toolbox.OnViewCODADevice.ObserveOnWPF().Subscribe(unique =>
                OpenPane(unique.Value.NameOrDefault, pane => new CODADeviceView().Also(x => x.Connect(manager, pane, unique))));
            Toolbox.OnViewTerminal.ObserveOnWPF().Subscribe(connection =>
                OpenPane("Terminal", pane => new TerminalView().Also(x => x.Connect(manager, pane, connection))));
            // Logs and Changelog reuse one pane; the other views open a new pane per request, so
            // viewing the same device twice gives two panes.
            Toolbox.OnViewLogs.ObserveOnWPF().Subscribe(_ =>
                OpenShared<LogsView>("Logs", pane => new LogsView().Also(x => x.Connect(manager))));
            Toolbox.OnViewChart.ObserveOnWPF().Subscribe(unique =>
                OpenPane(unique.Value.Name, pane => new ChartView().Also(x => x.Connect(manager, pane, unique, Option<TimeSpan>.None))));
            Toolbox.OnViewScript.ObserveOnWPF().Subscribe(unique =>
                OpenPane(unique.Value.Name, pane => new ScriptView().Also(x => x.Connect(manager, unique, pane))));
            Toolbox.OnViewVersion.ObserveOnWPF().Subscribe(_ =>
                OpenShared<ChangelogView>("Changelog", pane => new ChangelogView().Also(x => x.Connect(manager))));
            // Matched by ID, so every pane showing the removed script or chart is closed.
            manager.ScriptManager.Removed.ObserveOnWPF().Subscribe(script =>
                ForceClosePanes<ScriptView>(x => x.Script.HasValue(out var shown) && shown.ID == script.ID));
            manager.ChartManager.Removed.ObserveOnWPF().Subscribe(chart =>
                ForceClosePanes<ChartView>(x => x.Chart.HasValue(out var shown) && shown.ID == chart.ID));

            RadDocking.PreviewClose += (sender, e) =>
            {
                // Every closing view is asked, even after one refuses; any refusal sets Handled,
                // which stops the whole close.
                foreach (var view in e.Panes.Select(x => x.Content).OfType<IClose>())
                {
                    if (!view.Close())
                    {
                        e.Handled = true;
                    }
                }
            };

            manager.Settings.DarkModeEnabledChanges.ObserveOnWPF().Subscribe(SetDarkMode);
            manager.Settings.IsMenuCompactChanges.ObserveOnWPF().Subscribe(compact =>
                SideMenu.SetValue(TextElement.FontSizeProperty, compact ? 11d : 14d));
            manager.Settings.IsPollingControlVisibleChanges.ObserveOnWPF().Subscribe(visible =>
                PollingToggle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
            manager.DeviceManager.Polling.Values.ObserveOnWPF().Subscribe(polling => PollingToggle.IsChecked = polling);
            // Clicks write the toggle into polling; the Values subscription above keeps the toggle
            // in step when polling changes elsewhere.
            PollingToggle.Click += (sender, e) => manager.DeviceManager.Polling.Value = PollingToggle.IsChecked == true;
            manager.IsDownloadingUpdateChanged.ObserveOnWPF().Subscribe(downloading =>
                UpdateProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed);
            manager.UpdateProgressChanged.ObserveOnWPF().Subscribe(percent => UpdateProgress.Value = percent);
            // Count of the last notification list; the window opens only when the list grows: 0→1
            // opens, 3→2 does not, 2→3 opens again.
            var notificationCount = 0;
            manager.NotificationManager.NotificationsChanges.ObserveOnWPF().Subscribe(notifications =>
            {
                if (notifications.Count > notificationCount)
                {
                    WPFUtil.ShowUniqueChildWindow<NotificationWindowNew>(x => x.Connect(manager));
                }
                notificationCount = notifications.Count;
            });
        }

        /// <summary>
        /// Fills a pane with its view; a view that can be duplicated opens a sibling pane with a
        /// new view of the same item, and a view that can be closed decides whether its pane may
        /// close (RadDocking.PreviewClose).
        /// </summary>
        public void InitializePane(RadPane pane, Func<RadPane, FrameworkElement> createContent)
        {
            // A tag is added only when missing, so a pane that already has one keeps it;
            // RadDocking layout saving identifies panes by this tag.
            if (RadDocking.GetSerializationTag(pane) == null)
            {
                RadDocking.SetSerializationTag(pane, Guid.NewGuid().ToString());
            }
            var content = createContent(pane);
            pane.Content = content;
            if (content is IDuplicate duplicate)
            {
                // A duplicate request opens another pane with the same header and factory, so it
                // gets a new view of the same item.
                duplicate.OnDuplicate.ObserveOnWPF().Subscribe(_ => OpenPane(pane.Header?.ToString(), createContent));
            }
        }

        public void CloseLeftDrawer()
        {
            Drawer.IsLeftDrawerOpen = false;
            Toolbox.EnsureDialogsClosed();
        }

        /// <summary> Closes without the views' prompts (discard output, running scripts). </summary>
        public void CloseNoConfirm()
        {
            NoConfirm = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // After the save finishes, or when Connect never ran, closing proceeds normally.
            if (Saved || Manager == null)
            {
                return;
            }
            // Every other close is cancelled; while a save is in progress, further close requests
            // start nothing new.
            e.Cancel = true;
            if (!Saving)
            {
                SaveAndShutdown();
            }
        }

        /// <summary>
        /// The process ends only through Shutdown (App sets ShutdownMode.OnExplicitShutdown); App's
        /// Exit handler then restarts when asked. A master reset deletes the state instead of saving it.
        /// </summary>
        private async void SaveAndShutdown()
        {
            // Listed up front so the same views are checked and then closed.
            var views = RadDocking.Panes.Select(x => x.Content).OfType<IClose>().ToList();
            if (!NoConfirm)
            {
                // && binds tighter than ||: closing stops when the user declines stopping
                // automation, or when any view refuses. Either way a pending restart is called off
                // and Saving stays false, so a later close asks again.
                if (Manager.HasAutomation && !Manager.MessageManager.ShowYesNo("Scripts and user events stop when FlowVision closes. Close anyway?", "Confirm").Yes
                    || views.Any(x => !CanClose(x)))
                {
                    App.Current.RestartOnClose.Value = false;
                    return;
                }
            }
            // Once the checks pass, each view is closed with ForceClose set, as in
            // ForceClosePanes.
            foreach (var view in views)
            {
                view.ForceClose.Value = true;
                view.Close();
            }

            Saving = true;
            // RestoreBounds holds the normal-state rectangle even while maximized, so Connect can
            // restore both size and mode.
            Manager.Settings.WindowMode = WindowState == WindowState.Maximized ? WindowMode.Maximized : WindowMode.Normal;
            Manager.Settings.WindowBounds = new System.Drawing.RectangleF((float)RestoreBounds.X, (float)RestoreBounds.Y, (float)RestoreBounds.Width, (float)RestoreBounds.Height);
            try
            {
                // A master reset deletes the stored settings instead of saving anything.
                if (Manager.MasterResetEnabled)
                {
                    await AppManagerFV.DeleteAllSettings();
                }
                else
                {
                    // Saved in sequence; a throw skips the remaining saves and shows one combined
                    // message.
                    await Manager.SaveSettings();
                    await Manager.SaveDevices();
                    await Manager.SaveIODevices();
                    await Manager.SaveLogs();
                    await Manager.SaveCharts();
                    await Manager.SaveScripts();
                    await Manager.SaveCustomValues();
                    await Manager.SaveUserEvents();
                    await Manager.SaveFluidLists();
                    await Manager.SaveDockLayout(RadDocking);
                }
            }
            catch (Exception ex)
            {
                Manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to save the program state."), "Message");
            }
            // Set after the catch, so shutdown happens even when saving failed, and the close that
            // Shutdown causes then passes OnClosing.
            Saved = true;
            Application.Current.Shutdown();
        }

        /// <summary> Asks, without closing, the views that can refuse (running script, output to discard). </summary>
        private static bool CanClose(IClose view) =>
            view switch { ScriptView x => x.CanClose(), TerminalView x => x.CanClose(), UserEventView x => x.CanClose(), _ => true };

        private void Navigation(Button button, NavItemType target)
        {
            button.Click += (sender, e) =>
            {
                // Clicking the active button while the drawer is open closes the drawer.
                if (Drawer.IsLeftDrawerOpen && CurrentNav == target)
                {
                    CloseLeftDrawer();
                    return;
                }
                CurrentNav = target;
                // Settings shows SettingsPanel in the drawer instead of the Toolbox, and the
                // Toolbox is not navigated.
                var settings = target == NavItemType.Settings;
                SettingsPanel.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
                Toolbox.Visibility = settings ? Visibility.Collapsed : Visibility.Visible;
                if (!settings)
                {
                    Toolbox.Navigate(target);
                }
                Drawer.IsLeftDrawerOpen = true;
            };
        }

        private void OpenPane(string header, Func<RadPane, FrameworkElement> createContent)
        {
            // The pane is added to PaneGroup before InitializePane, so the factory receives a pane
            // that is already docked.
            var pane = new RadPane { Header = header };
            PaneGroup.Items.Add(pane);
            InitializePane(pane, createContent);
            pane.IsSelected = true;
            CloseLeftDrawer();
        }

        private void OpenShared<T>(string header, Func<RadPane, FrameworkElement> createContent) where T : FrameworkElement
        {
            // The first pane whose content is a T is selected instead of creating a new one.
            var pane = RadDocking.Panes.FirstOrDefault(x => x.Content is T);
            if (pane != null)
            {
                pane.IsSelected = true;
                CloseLeftDrawer();
                return;
            }
            OpenPane(header, createContent);
        }

        /// <summary> Closes, without the views' prompts, the panes whose view shows a deleted item. </summary>
        private void ForceClosePanes<T>(Func<T, bool> shows) where T : IClose
        {
            // Matches are copied to a list first, so closing panes does not alter the sequence
            // being enumerated.
            foreach (var pane in RadDocking.Panes.Where(x => x.Content is T view && shows(view)).ToList())
            {
                ((T)pane.Content).ForceClose.Value = true;
                pane.Close();
            }
        }

        /// <summary> ThemeDark.xaml (Cyvira.WPF) is merged after Theme.xaml while dark mode is on. </summary>
        private static void SetDarkMode(bool dark)
        {
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var source = new Uri("pack://application:,,,/Cyvira.WPF;component/src/Themes/ThemeDark.xaml");
            // The dictionary is found by Source, so repeated calls with the same value neither add
            // it twice nor fail to remove it.
            var current = dictionaries.FirstOrDefault(x => x.Source == source);
            if (dark && current == null)
            {
                dictionaries.Add(new ResourceDictionary { Source = source });
            }
            else if (!dark && current != null)
            {
                dictionaries.Remove(current);
            }
        }

        private void ClosePane_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject element = (DependencyObject)sender;
            // Walks up the visual tree from the clicked element to its enclosing RadPane; if none
            // is found, nothing closes.
            while (element != null && !(element is RadPane))
            {
                element = VisualTreeHelper.GetParent(element);
            }
            (element as RadPane)?.Close();
        }
    }
}
