/*
 * Builds the navigation side panel and routes its clicks and add requests to the rest of the
 * application. SetupNav subscribes to the managers' change streams. Each snapshot becomes
 * NavItems, and the buttons for that category are rebuilt inside the single shared NavButtons
 * list. That list is shown through a collection view filtered by CurrentFilterType and the search
 * text. Row clicks leave through private Subjects exposed as observables. New logs, charts,
 * scripts and variables are named in an in-panel dialog, whose closing handler validates the name
 * and creates the item through the managers. FilteredView stays null until the first refresh has
 * run, so Navigate and the search handler rely on a change stream having already emitted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Logs;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.Views.Dialogs;
using MaterialDesignThemes.Wpf;

namespace FlowVision.Views
{
    /// <summary>
    /// Interaction logic for Toolbox.xaml
    /// </summary>
    public partial class Toolbox : UserControl
    {
        /// <summary>
        /// Each Subject carries one kind of view request from a row click or add action to whoever
        /// subscribes. The host decides what view actually opens.
        /// </summary>
        private readonly Subject<Unique<Device>> _OnViewDevice = new Subject<Unique<Device>>();
        private readonly Subject<Unique<BASISDevice>> _OnViewBASISDevice = new Subject<Unique<BASISDevice>>();
        private readonly Subject<Unique<CODADevice>> _OnViewCODADevice = new Subject<Unique<CODADevice>>();
        private readonly Subject<Option<Connection>> _OnViewTerminal = new Subject<Option<Connection>>();
        private readonly Subject<Unit> _OnViewLogs = new Subject<Unit>();
        private readonly Subject<Unique<Cyvira.Core.Charts.Chart>> _OnViewChart = new Subject<Unique<Cyvira.Core.Charts.Chart>>();
        private readonly Subject<Unique<Cyvira.Core.Scripts.Script>> _OnViewScript = new Subject<Unique<Cyvira.Core.Scripts.Script>>();
        private readonly Subject<Unit> _OnViewVersion = new Subject<Unit>();

        /// <summary>
        /// AsObservable hides the Subject, so subscribers can listen but cannot push values or
        /// complete the stream themselves.
        /// </summary>
        public IObservable<Unique<Device>> OnViewDevice => _OnViewDevice.AsObservable();
        public IObservable<Unique<BASISDevice>> OnViewBASISDevice => _OnViewBASISDevice.AsObservable();
        public IObservable<Unique<CODADevice>> OnViewCODADevice => _OnViewCODADevice.AsObservable();
        public IObservable<Option<Connection>> OnViewTerminal => _OnViewTerminal.AsObservable();
        public IObservable<Unit> OnViewLogs => _OnViewLogs.AsObservable();
        public IObservable<Unique<Cyvira.Core.Charts.Chart>> OnViewChart => _OnViewChart.AsObservable();
        public IObservable<Unique<Cyvira.Core.Scripts.Script>> OnViewScript => _OnViewScript.AsObservable();
        public IObservable<Unit> OnViewVersion => _OnViewVersion.AsObservable();

        public Toolbox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Holds the buttons of every category at once. Each button's Tag is its NavItem, which the
        /// filter and TryForceOnView read back to decide what is shown or clicked.
        /// </summary>
        public IList<Button> NavButtons = null;
        public IList<NavItem> NavItems = null;
        /// <summary>
        /// The category currently shown. ItemFilter uses it to hide other categories, and the add
        /// dialog uses it to decide what kind of item to create.
        /// </summary>
        public NavItemType CurrentFilterType = NavItemType.Devices;
        public ICollectionView FilteredView = null;
        private bool Connected = false;

        /// <summary>
        /// Wires every subscription and UI handler. Each subscription replaces only its own
        /// category's buttons whenever its source emits a new snapshot, so categories refresh
        /// independently of one another.
        /// </summary>
        public void SetupNav(AppManagerFV manager)
        {
            // Cyvira devices are picked by DeviceType, cast to Device and rewrapped under the same
            // ID. The valueType argument lets the refresh replace only Unique<Device> rows. The
            // second lambda of the edit call matches an open dialog by the device it shows.
            manager.DeviceManager.DevicesChanges.ObserveOnWPF()
                .Select(xs => xs.Where(y => y.Value.Type == DeviceType.Cyvira).Select(x => new NavItem(x.Value.NameOrDefault, x.ID, NavItemType.Devices, new Unique<Device>(x.ID, (Device)x.Value))))
                .Subscribe(devices => RefreshSimpleNav(NavItemType.Devices, devices,
                    onEdit: device => WPFUtil.ShowUniqueChildWindow<DeviceAdvancedDialogNew>(x => x.Connect(manager, (Unique<Device>)device.Value), x => x.Device.HasValue(out var d) && d == (Unique<Device>)device.Value),
                    onView: device => _OnViewDevice.OnNext((Unique<Device>)device.Value), valueType: typeof(Unique<Device>)));
            // Same pattern for BASIS devices. The cast to BASISDevice relies on the DeviceType
            // filter just before it.
            manager.DeviceManager.DevicesChanges.ObserveOnWPF()
                .Select(xs => xs.Where(y => y.Value.Type == DeviceType.BASIS).Select(x => new NavItem(x.Value.NameOrDefault, x.ID, NavItemType.Devices, new Unique<BASISDevice>(x.ID, (BASISDevice)x.Value))))
                .Subscribe(basisDevices => RefreshSimpleNav(NavItemType.Devices, basisDevices,
                    onEdit: device => WPFUtil.ShowUniqueChildWindow<BASISDeviceAdvancedDialogNew>(x => x.Connect(manager, (Unique<BASISDevice>)device.Value), x => x.Device.HasValue(out var d) && d == (Unique<BASISDevice>)device.Value),
                    onView: device => _OnViewBASISDevice.OnNext((Unique<BASISDevice>)device.Value), valueType: typeof(Unique<BASISDevice>)));
            // Same pattern for CODA devices. The rows are keyed for replacement by
            // Unique<CODADevice>.
            manager.DeviceManager.DevicesChanges.ObserveOnWPF()
                .Select(xs => xs.Where(y => y.Value.Type == DeviceType.CODA).Select(x => new NavItem(x.Value.NameOrDefault, x.ID, NavItemType.Devices, new Unique<CODADevice>(x.ID, (CODADevice)x.Value))))
                .Subscribe(codaDevices => RefreshSimpleNav(NavItemType.Devices, codaDevices,
                    onEdit: device => WPFUtil.ShowUniqueChildWindow<CODADeviceAdvancedDialogNew>(x => x.Connect(manager, (Unique<CODADevice>)device.Value), x => x.Device.HasValue(out var d) && d == (Unique<CODADevice>)device.Value),
                    onView: device => _OnViewCODADevice.OnNext((Unique<CODADevice>)device.Value), valueType: typeof(Unique<CODADevice>)));
            // Only the three listed connection types become terminal rows. They carry Guid.Empty
            // as their ID and the connection itself as the value. No edit action is passed, so
            // these rows get no cog.
            manager.DeviceManager.ConnectionsChanges.ObserveOnWPF()
                .Select(xs => xs.Where(x => x.GetType() == typeof(ModbusConnection) || x.GetType() == typeof(BlueGigaConnection) || x.GetType() == typeof(USConvertersConnection))
                    .Select(x => new NavItem(x.Name, Guid.Empty, NavItemType.Terminals, x)))
                .Subscribe(connections => RefreshSimpleNav(NavItemType.Terminals, connections, null,
                    onView: connection => _OnViewTerminal.OnNext((Connection)connection.Value)));
            // Clicking a log row emits Unit, so it asks for the logs view in general rather than
            // for the clicked log.
            manager.LogManager.LogsChanges.ObserveOnWPF()
                .Select(xs => xs.Select(x => new NavItem(x.Value.Name, x.ID, NavItemType.Logs, x)))
                .Subscribe(logs => RefreshSimpleNav(NavItemType.Logs, logs,
                    onEdit: log => WPFUtil.ShowUniqueChildWindow<EditLogDialogNew>(x => x.Connect(manager, (Unique<Log>)log.Value), x => x.Log.HasValue(out var c) && c == (Unique<Log>)log.Value),
                    onView: log => _OnViewLogs.OnNext(Unit.Default)));
            // The ShowOnAdd flag on DeviceManager gates auto-opening for newly added logs, charts
            // and scripts. It is read at the moment each addition arrives.
            manager.LogManager.Added.Where(xs => manager.DeviceManager.ShowOnAdd.Value).Subscribe(xs =>
                _OnViewLogs.OnNext(Unit.Default)
            );
            manager.ChartManager.ChartsChanges.ObserveOnWPF()
                .Select(xs => xs.Select(x => new NavItem(x.Value.Name, x.ID, NavItemType.Charts, x)))
                .Subscribe(charts => RefreshSimpleNav(NavItemType.Charts, charts,
                    onEdit: chart => WPFUtil.ShowUniqueChildWindow<EditChartDialogNew>(x => x.Connect(manager, (Unique<Cyvira.Core.Charts.Chart>)chart.Value), x => x.Chart.HasValue(out var c) && c == (Unique<Cyvira.Core.Charts.Chart>)chart.Value),
                    onView: chart => _OnViewChart.OnNext((Unique<Cyvira.Core.Charts.Chart>)chart.Value)));
            // The added chart is passed straight on, so the chart view opens for the item that was
            // just created.
            manager.ChartManager.Added.Where(xs => manager.DeviceManager.ShowOnAdd.Value).Subscribe(chart =>
                _OnViewChart.OnNext(chart)
            );
            // Script editors are opened with the extra arguments false and (85, 85), the same ones
            // used when a new script is created further down.
            manager.ScriptManager.ScriptsChanges.ObserveOnWPF()
                .Select(xs => xs.Select(x => new NavItem(x.Value.Name, x.ID, NavItemType.Scripts, x)))
                .Subscribe(scripts => RefreshSimpleNav(NavItemType.Scripts, scripts,
                    onEdit: script => WPFUtil.ShowUniqueChildWindow<EditScriptDialogNew>(x => x.Connect(manager, (Unique<Cyvira.Core.Scripts.Script>)script.Value), x => x.Script.HasValue(out var c) && c == (Unique<Cyvira.Core.Scripts.Script>)script.Value, false, (85, 85)),
                    onView: script => _OnViewScript.OnNext((Unique<Cyvira.Core.Scripts.Script>)script.Value)));
            manager.ScriptManager.Added.Where(xs => manager.DeviceManager.ShowOnAdd.Value).Subscribe(script =>
                _OnViewScript.OnNext(script)
            );
            // Variables get only an edit action. Their rows have a cog but clicking the row itself
            // does nothing, and the edit call passes no predicate for matching an open dialog.
            manager.CustomValueManager.CustomValuesChanges.ObserveOnWPF()
                .Select(xs => xs.Select(x => new NavItem(x.Value.Name, x.ID, NavItemType.Variables, x)))
                .Subscribe(customValues => RefreshSimpleNav(NavItemType.Variables, customValues,
                    onEdit: customValue => WPFUtil.ShowUniqueChildWindow<EditCustomValueDialogNew>(x => x.Connect(manager, (Unique<CustomValue>)customValue.Value))));

            PanelAddItemButton.Click += (sender, e) => OpenAddItemDialog();

            // Refreshing the view reruns ItemFilter against the new text. The clear button is
            // shown only while there is text to clear.
            SearchBar.TextChanged += (sender, e) =>
            {
                SearchClearButton.Visibility = string.IsNullOrEmpty(SearchBar.Text) ? Visibility.Hidden : Visibility.Visible;
                FilteredView.Refresh();
            };
            SearchClearButton.Click += (sender, e) => SearchBar.Clear();
            // Enter moves keyboard focus from the search box to the first button in the list, if
            // there is one.
            SearchBar.KeyUp += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                    Keyboard.Focus(ItemsView.AllChildren().OfType<Button>().FirstOrDefault());
            };

            // Only an accepting close (parameter true) is intercepted. The close is cancelled
            // first so the dialog stays open while the async validation runs.
            AddItemHost.DialogClosing += async (sender, eventArgs) =>
            {
                if (!Equals(eventArgs.Parameter, true))
                    return;

                eventArgs.Cancel();

                // A false result leaves the dialog open, so the user can correct the name after
                // the message box.
                var closeSucceeded = await AddItemCloseSucceeded();
                if (closeSucceeded)
                {
                    // The real close is posted back to the UI context after a short delay. It
                    // passes false as its parameter, so when this handler sees that closing it
                    // returns early instead of validating again.
                    await Task.Delay(TimeSpan.FromMilliseconds(5)).ContinueWith(
                        t => eventArgs.Session.Close(false),
                        TaskScheduler.FromCurrentSynchronizationContext());
                }
            };

            // Local function, so each subscription can call it with its own actions. Example: a
            // script snapshot with two items removes every Scripts button, then appends two new
            // ones, each with a cog and a click handler.
            void RefreshSimpleNav(NavItemType type, IEnumerable<NavItem> items, Action<NavItem> onEdit = null, Action<NavItem> onView = null, Type valueType = null)
            {
                if (NavButtons == null)
                    NavButtons = new List<Button>();

                var oldButtons = new List<Button>();
                // The three device subscriptions all refresh under the Devices type, so matching
                // on the type alone would let each one wipe out the buttons of the other two. Old
                // buttons are matched by the runtime type of their wrapped value instead.
                if (type == NavItemType.Devices)
                {
                    oldButtons = NavButtons.Where(item => ((NavItem)item.Tag).Value.GetType() == valueType).ToList();
                }
                else
                {
                    // Other categories have a single source each, so matching by NavItemType is
                    // enough.
                    oldButtons = NavButtons.Where(item => ((NavItem)item.Tag).Type == type).ToList();
                }

                // Removal happens before adding, so an empty snapshot simply clears that category
                // from the list.
                foreach (var oldButton in oldButtons)
                    NavButtons.Remove(oldButton);

                foreach (var item in items)
                {
                    // Builds the row button. FindResource throws if "FlatButton" cannot be found
                    // in the resource lookup.
                    var navButton = new Button
                    {
                        Background = Brushes.Transparent,
                        Style = (Style)FindResource("FlatButton"),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Height = 50
                    };

                    // Each edit button gets its own style, hidden by default and shown only while
                    // the mouse is over its row or the row has focus, so the cog appears only on
                    // the row in use.
                    var editButtonStyle = new Style
                    {
                        TargetType = typeof(Button),
                        BasedOn = (Style)FindResource("FlatButton")
                    };
                    // The base setter hides the cog, and the triggers below override it with
                    // Visible.
                    editButtonStyle.Setters.Add(new Setter { Property = VisibilityProperty, Value = Visibility.Hidden });
                    var visibleSetter = new Setter { Property = VisibilityProperty, Value = Visibility.Visible };
                    // The bindings watch the row's nav button, since a hidden button gets no mouse
                    // or focus of its own.
                    var mouseOverTrigger = new DataTrigger { Binding = new Binding("IsMouseOver") { Source = navButton }, Value = true };
                    mouseOverTrigger.Setters.Add(visibleSetter);
                    var focusedTrigger = new DataTrigger { Binding = new Binding("IsFocused") { Source = navButton }, Value = true };
                    mouseOverTrigger.Setters.Add(visibleSetter);
                    focusedTrigger.Setters.Add(visibleSetter);
                    editButtonStyle.Triggers.Add(mouseOverTrigger);
                    editButtonStyle.Triggers.Add(focusedTrigger);

                    // Half opacity keeps the cog visually secondary to the row's text.
                    var editButton = new Button { Style = editButtonStyle, Width = 36, Height = 36 };
                    editButton.Opacity = 0.5;
                    editButton.Background = Brushes.Transparent;
                    editButton.Content = new PackIcon { Kind = PackIconKind.Cog, Width = 22, Height = 22 };

                    // The fixed 200-wide text column keeps the cog at the same horizontal position
                    // on every row.
                    var contentPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 20, 0) };
                    var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Width = 200 };
                    var titlePanel = new StackPanel { Orientation = Orientation.Horizontal };
                    var titleText = new TextBlock
                    {
                        Text = item.Title,
                        Foreground = (SolidColorBrush)FindResource("CyviraText"),
                        FontSize = 15,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Subtitles depend on the wrapped value's type, and an empty result is left
                    // out of the row at the check below.
                    var subtitleText = new TextBlock { Text = GetSubtitle(item), FontSize = 11 };
                    // The resource reference takes the place of the brush assigned above, so the
                    // title colour follows theme changes to "CyviraText" at run time.
                    titleText.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");

                    titlePanel.Children.Add(titleText);
                    textPanel.Children.Add(titlePanel);
                    if (!string.IsNullOrEmpty(subtitleText.Text))
                        textPanel.Children.Add(subtitleText);
                    contentPanel.Children.Add(textPanel);

                    // The cog is added to the row only when an edit action exists, so categories
                    // without one show text only.
                    if (onEdit != null)
                    {
                        editButton.Click += (sender, e) => onEdit(item);
                        contentPanel.Children.Add(editButton);
                    }

                    if (onView != null)
                        navButton.Click += (sender, e) => onView(item);

                    // The Tag must be the NavItem, because ItemFilter and TryForceOnView cast it
                    // back.
                    navButton.Content = contentPanel;
                    navButton.Tag = item;
                    NavButtons.Add(navButton);
                }

                // WPF returns the same default view for the same list instance. NavButtons is only
                // mutated, never replaced after creation, so a Filter set by Navigate survives
                // later refreshes.
                FilteredView = CollectionViewSource.GetDefaultView(NavButtons);
                ItemsView.ItemsSource = FilteredView;
                FilteredView.Refresh();
            }
        }

        /// <summary>
        /// Simulates a row click for the given device so its view opens as if the user had clicked
        /// it. The existence check needs both the wrapped type and the title, and the button then
        /// clicked is the first whose title matches.
        /// </summary>
        public void TryForceOnView(IDevice device)
        {
            if (device.Type == DeviceType.BASIS)
            {
                if (NavButtons.Any(x => x.Tag is NavItem item && item.Value is Unique<BASISDevice> && item.Title == device.NameOrDefault))
                {
                    var button = NavButtons.FirstOrDefault(x => ((NavItem)x.Tag).Title == device.NameOrDefault);
                    // Raising ClickEvent runs the Click handlers attached during the refresh,
                    // which means the onView action for that row.
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }

            if (device.Type == DeviceType.CODA)
            {
                if (NavButtons.Any(x => x.Tag is NavItem item && item.Value is Unique<CODADevice> && item.Title == device.NameOrDefault))
                {
                    var button = NavButtons.FirstOrDefault(x => ((NavItem)x.Tag).Title == device.NameOrDefault);
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }

            if (device.Type == DeviceType.Cyvira)
            {
                if (NavButtons.Any(x => x.Tag is NavItem item && item.Value is Unique<Device> && item.Title == device.NameOrDefault))
                {
                    var button = NavButtons.FirstOrDefault(x => ((NavItem)x.Tag).Title == device.NameOrDefault);
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }
        }

        /// <summary>
        /// Terminals and devices do not use the naming dialog. Terminals emit a request straight
        /// away, and devices open their own add window.
        /// </summary>
        public void OpenAddItemDialog()
        {
            if (CurrentFilterType == NavItemType.Terminals)
            {
                // Emits the default Option<Connection> rather than a particular connection, then
                // closes the left drawer.
                _OnViewTerminal.OnNext(default);
                App.Current.MainWindow.StateManager.CloseLeftDrawer();
            }
            else if (CurrentFilterType == NavItemType.Devices)
            {
                WPFUtil.ShowUniqueChildWindow<AddDeviceNew>(x => x.Connect(App.Current.Manager));
            }
            else
            {
                // The variable type picker applies only when adding variables, so it is collapsed
                // for every other category.
                AddItemVariableType.Visibility = CurrentFilterType == NavItemType.Variables ? Visibility.Visible : Visibility.Collapsed;

                var title = CurrentFilterType.ToString();
                // The singular is formed by dropping the last letter of the enum name and
                // lowercasing it, for example "Charts" gives "chart".
                var name = $"{(!string.IsNullOrEmpty(title) ? title.Substring(0, title.Length - 1).ToLower() : "item")}";
                // With CurrentFilterType Logs the prompt reads "Name this log" and the box starts
                // with "New log".
                AddItemPrompt.Text = $"Name this {name}";
                AddItemTextBox.Text = $"New {name}";
                // Focus and select-all let the user type over the suggested name straight away.
                AddItemHost.IsOpen = true;
                Keyboard.Focus(AddItemTextBox);
                AddItemTextBox.SelectAll();
            }
        }

        public void OpenVersionView()
        {
            _OnViewVersion.OnNext(Unit.Default);
        }

        public void EnsureDialogsClosed()
        {
            AddItemHost.IsOpen = false;
        }

        /// <summary>
        /// Switches the visible category. It closes any open add dialog and clears the search
        /// first, so the new category starts unfiltered by text.
        /// </summary>
        public void Navigate(NavItemType target)
        {
            AddItemHost.IsOpen = false;

            SearchBar.Clear();
            SearchClearButton.Visibility = Visibility.Hidden;
            PanelTitle.Text = target.ToString();

            CurrentFilterType = target;
            // Assigning Filter makes the view re-evaluate its items, so only buttons of the target
            // type remain shown.
            FilteredView.Filter = ItemFilter;
            Keyboard.Focus(SearchBar);
        }

        /// <summary>
        /// Both sides are lowercased, giving a case-insensitive substring match. Example: search
        /// "temp" under Logs keeps a log titled "Temperature Log" and hides every chart.
        /// </summary>
        public bool ItemFilter(object item)
        {
            var button = item as Button;
            var itemTag = (NavItem)button.Tag;

            if (!string.IsNullOrEmpty(SearchBar.Text))
                return (itemTag.Type == CurrentFilterType) && (itemTag.Title.ToLower().Contains(SearchBar.Text.ToLower()));

            return (itemTag.Type == CurrentFilterType);
        }

        /// <summary>
        /// Cyvira and BASIS devices show their device ID and connection name, CODA devices only the
        /// connection name, and variables their kind. Everything else gets an empty subtitle, which
        /// the row then omits.
        /// </summary>
        private static string GetSubtitle(NavItem item)
        {
            switch (item.Value)
            {
                case Unique<Device> device:
                    return device.Value.DeviceID + " - " + device.Value.Connection.Name;
                case Unique<CODADevice> codaDevice:
                    return codaDevice.Value.Connection.Name;
                case Unique<CustomValue> customValue:
                    return GetCustomValueTypeName(customValue.Value);
                case Unique<BASISDevice> basisDevice:
                    return basisDevice.Value.DeviceID + " - " + basisDevice.Value.Connection.Name;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Any CustomValue subclass not listed here throws. Because subtitles are built inside the
        /// refresh, that exception surfaces in the variables subscription.
        /// </summary>
        private static string GetCustomValueTypeName(CustomValue value)
        {
            return value switch
            {
                CustomNumericValue _ => "Numeric Expression",
                CustomCondition _ => "Condition Expression",
                CustomNumericVariable _ => "Numeric Variable",
                CustomConditionVariable _ => "Condition Variable",
                CustomDeviceVariable _ => "Device Variable",
                CustomCODADeviceVariable _ => "CODA Device Variable",
                _ => throw new Exception($"Unexpected CustomValue type ({value.GetType().Name}).")
            };
        }

        /// <summary>
        /// Returns true only after the new item was added and its editor opened. Any false return
        /// or caught exception keeps the naming dialog open.
        /// </summary>
        private async Task<bool> AddItemCloseSucceeded()
        {
            try
            {
                var name = AddItemTextBox.Text;

                // Whitespace-only names are rejected as well as empty ones.
                if (string.IsNullOrWhiteSpace(name))
                {
                    App.MessageManager.ShowOK("Name cannot be empty.", "Message");
                    return false;
                }

                if (CurrentFilterType == NavItemType.Logs)
                {
                    // The duplicate check compares names exactly, so names that differ only in
                    // case are accepted.
                    if (App.Current.Manager.LogManager.Logs.Select(x => x.Value.Name).Contains(name))
                    {
                        App.MessageManager.ShowOK("Log with that name already exists.", "Message");
                        return false;
                    }

                    // New logs are CSV logs with a one-second interval, written to <name>.csv in Documents.
                    var log = new CSVLog(name, TimeSpan.FromSeconds(1), ImmutableList<LogEntry>.Empty, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name + ".csv"), Option<TimeSpan>.None);
                    // Logs get their ID here, while charts and scripts receive their Unique back
                    // from the manager's Add.
                    var unique = new Unique<Log>(Guid.NewGuid(), log);
                    await App.Current.Manager.LogManager.Add(unique);

                    // The editor opens straight away on the new log, matched by its Unique so an
                    // already open editor for it can be found.
                    WPFUtil.ShowUniqueChildWindow<EditLogDialogNew>(x => x.Connect(App.Current.Manager, unique), x => x.Log.HasValue(out var c) && c == unique);
                    return true;
                }
                else if (CurrentFilterType == NavItemType.Charts)
                {
                    if (App.Current.Manager.ChartManager.Charts.Select(x => x.Value.Name).Contains(name))
                    {
                        App.MessageManager.ShowOK("Chart with that name already exists.", "Message");
                        return false;
                    }

                    var chart = new Cyvira.Core.Charts.Chart(name, ImmutableList<Cyvira.Core.Charts.ChartSeries>.Empty);
                    var unique = await App.Current.Manager.ChartManager.Add(chart);

                    WPFUtil.ShowUniqueChildWindow<EditChartDialogNew>(x => x.Connect(App.Current.Manager, unique), x => x.Chart.HasValue(out var c) && c == unique);
                    return true;
                }
                else if (CurrentFilterType == NavItemType.Scripts)
                {
                    if (App.Current.Manager.ScriptManager.Scripts.Select(x => x.Value.Name).Contains(name))
                    {
                        App.MessageManager.ShowOK("Script with that name already exists.", "Message");
                        return false;
                    }

                    var script = new Cyvira.Core.Scripts.Script(name, ImmutableList<Cyvira.Core.Actions.UserAction>.Empty);
                    var unique = await App.Current.Manager.ScriptManager.Add(script);

                    WPFUtil.ShowUniqueChildWindow<EditScriptDialogNew>(x => x.Connect(App.Current.Manager, unique), x => x.Script.HasValue(out var c) && c == unique, false, (85, 85));
                    return true;
                }
                else if (CurrentFilterType == NavItemType.Variables)
                {
                    // The selected value of the type picker must be a Type. With no selection the
                    // user is asked to pick one and the dialog stays open.
                    if (!(AddItemVariableType.SelectedValue is Type type))
                    {
                        App.Current.Manager.MessageManager.ShowOK("Must select Type.", "Message");
                        return false;
                    }

                    if (App.Current.Manager.CustomValueManager.CustomValues.Select(x => x.Value.Name).Contains(name))
                    {
                        App.MessageManager.ShowOK("Variable with that name already exists.", "Message");
                        return false;
                    }

                    // Captured so the device references created below can resolve their target
                    // device later through Find.
                    var deviceManager = App.Current.Manager.DeviceManager;

                    CustomValue customValue;
                    // Each kind starts with a default body: a numeric expression of 2 + 2, a false
                    // condition, a variable holding 0 or false, or a device reference with a fresh
                    // Guid.
                    if (type == typeof(CustomNumericValue))
                        customValue = new CustomNumericValue(name, new Cyvira.Core.Values.BinaryMathValue(new Cyvira.Core.Values.ConstantNumericValue(2), new Cyvira.Core.Values.ConstantNumericValue(2), Cyvira.Core.Values.BinaryMathOperator.Add));
                    else if (type == typeof(CustomCondition))
                        customValue = new CustomCondition(name, new Cyvira.Core.Values.ConstantCondition(false));
                    else if (type == typeof(CustomNumericVariable))
                        customValue = new CustomNumericVariable(name, 0);
                    else if (type == typeof(CustomConditionVariable))
                        customValue = new CustomConditionVariable(name, false);
                    else if (type == typeof(CustomCODADeviceVariable))
                        customValue = new CustomCODADeviceVariable(name, new Cyvira.Core.References.CODADeviceReference(Guid.NewGuid(), x => Option.Map(deviceManager.Find(x), c => (CODADevice)c.Value)));
                    else if (type == typeof(CustomDeviceVariable))
                        customValue = new CustomDeviceVariable(name, new Cyvira.Core.References.DeviceReference(Guid.NewGuid(), x => Option.Map(deviceManager.Find(x), c => c.Value)));
                    else
                        throw new Exception($"Unexpected CustomValue type ({type.Name}).");

                    // Add does not return the wrapped value here, so the Unique is looked up
                    // afterwards by comparing each stored value with the one just added.
                    await App.Current.Manager.CustomValueManager.Add(customValue);
                    var unique = App.Current.Manager.CustomValueManager.CustomValues.FirstOrDefault(x => x.Value == customValue);

                    WPFUtil.ShowUniqueChildWindow<EditCustomValueDialogNew>(x => x.Connect(App.Current.Manager, unique), null, false, (85, 85));
                    return true;
                }

                // Categories without a creation branch, such as Devices or Terminals, report
                // failure.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception from creation is shown in a message box built with
                // CombinedMessage, and false keeps the dialog open.
                App.MessageManager.ShowOK(ex.CombinedMessage("Failed to add Log."), "Message");
                return false;
            }
        }
    }
}
