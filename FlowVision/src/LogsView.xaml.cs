/*
 * Builds a WPF panel with one tile per log from the log manager's change stream and rebuilds every
 * tile each time that stream emits. Connect must run once, on the UI thread. It wires the
 * manage-logs button and subscribes to the stream, and the subscription is tied to this view
 * through DisposeOnClose. Each tile has a toggle that starts or stops its log after a short pause,
 * the log's name and status, and an edit button that appears on hover. Close pushes a signal to
 * Closed observers and always returns true.
 */
using Cyvira.Core;
using Cyvira.Core.Util;
using System.Reactive;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;

using System.Reactive.Linq;
using System.Reactive.Subjects;
using FlowVision.Model;

using Cyvira.WPF.Util;
using Cyvira.WPF;
using FlowVision.Views.Dialogs;
using MaterialDesignThemes.Wpf;

namespace FlowVision.Views;

public partial class LogsView : IClose
{
    public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

    public LogsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Guards Connect so the click handler and the subscription are never attached twice.
    /// </summary>
    private bool Connected;

    /// <summary>
    /// The Subject is kept private and exposed only through Closed, so outside code can observe
    /// closing but cannot raise it.
    /// </summary>
    private readonly Subject<Unit> _Closed = new();

    public IObservable<Unit> Closed => _Closed.AsObservable();

    public void Connect(AppManagerFV manager)
    {
        // Throws if Connect is called off the dispatcher thread, because Connect attaches handlers
        // to controls.
        Dispatcher.VerifyAccess();

        if (Connected)
        {
            throw new InvalidOperationException("UI already connected.");
        }

        Connected = true;

        EditLogs.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<ManageLogsDialog>(x => x.Connect(manager));

        // Emissions are moved onto the WPF dispatcher before the handler changes Logs.
        manager.LogManager.LogsChanges
            .ObserveOnWPF()
            .Subscribe(logs =>
            {
                // Each emission clears the whole panel and rebuilds it from the new list, so no
                // old tile survives. The handlers attached to old tiles are dropped with them.
                Logs.Children.Clear();
                foreach (var unique in logs)
                {
                    // unique is the entry passed to the edit dialog and used to match it. log is
                    // the object that is started, stopped and displayed.
                    var log = unique.Value;

                    var disabledBackground = (SolidColorBrush)TryFindResource("Background-1");
                    var enabled = (SolidColorBrush)TryFindResource("CyviraSuccess");
                    
                    var border = new Border
                    {
                        Name = "container",
                        MinWidth = 260,
                        Height = 60,
                        Margin = new Thickness(10),
                        Background = log.Enabled ? enabled : disabledBackground
                    };

                    var buttonStyle = (Style)TryFindResource("LockToggleButton");

                    var headerStyle = (Style)TryFindResource("HeaderText");

                    var recordIcon = new PackIcon { Kind = PackIconKind.Record, Height = 32, Width = 32 };
                    var pauseIcon = new PackIcon { Kind = PackIconKind.Pause, Height = 32, Width = 32 };

                    var stackPanel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal
                    };

                    var container = new StackPanel()
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 170
                    };

                    var nameBlock = new TextBlock()
                    {
                        Text = log.Name,
                        FontSize = 16,
                        Margin = new Thickness(0),
                        Style = headerStyle
                    };

                    var statusBlock = new TextBlock()
                    {
                        FontSize = 12,
                        Text = log.Enabled ? "Running" : "Stopped"
                    };

                    var toggleButton = new ToggleButton
                    {
                        Margin = new Thickness(5, 0, 5, 0),
                        Height = 60,
                        Width = 60,
                        Content = pauseIcon,
                        IsChecked = log.Enabled,
                        Style = buttonStyle,
                        ToolTip = "Toggle Log On/Off"
                    };

                    // A style is built for each tile. The edit button is hidden by default, and
                    // the trigger makes it visible while the mouse is over its nearest Border
                    // ancestor, which is this tile's border.
                    var editButtonStyle = new Style()
                    {
                        TargetType = typeof(Button),
                        BasedOn = (Style)FindResource("FlatButton")
                    };

                    editButtonStyle.Setters.Add(new Setter
                    {
                        Property = UIElement.VisibilityProperty,
                        Value = Visibility.Hidden
                    });

                    var trigger = new DataTrigger
                    {
                        Binding = new Binding()
                        {
                            Path = new PropertyPath("IsMouseOver"),
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Border), 1)
                        },
                        Value = true
                    };

                    trigger.Setters.Add(new Setter
                    {
                        Property = UIElement.VisibilityProperty,
                        Value = Visibility.Visible
                    });

                    editButtonStyle.Triggers.Add(trigger);

                    var editButton = new Button
                    {
                        Style = editButtonStyle,
                        Margin = new Thickness(10, 0, 10, 0),
                        Width = 36,
                        Height = 36,
                        Opacity = 0.5,
                        Background = System.Windows.Media.Brushes.Transparent,
                        Content = new PackIcon
                        {
                            Kind = PackIconKind.Pencil,
                            Width = 22,
                            Height = 22,
                        }
                    };

                    // The second lambda matches an EditLogDialogNew whose Log holds this same
                    // entry, compared with ==.
                    editButton.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<EditLogDialogNew>(x => x.Connect(manager, unique), x => x.Log.HasValue(out var c) && c == unique);

                    // The toggle shows the pause icon when unchecked and the record icon when
                    // checked.
                    ToggleButtonAssist.SetOnContent(toggleButton, recordIcon);

                    // A resource reference replaces the brush set in the initializer, so the color
                    // follows later changes to that resource. The choice between the two keys is
                    // made once, when the tile is built; a later change in Enabled only shows
                    // after the next emission rebuilds the tiles.
                    border.SetResourceReference(Border.BackgroundProperty, log.Enabled ? "CyviraSuccess" : "Background-1");
                    editButton.SetResourceReference(Button.ForegroundProperty, "CyviraText");

                    // Both handlers are attached after IsChecked gets its initial value, so
                    // building a tile never starts or stops a log. Each waits 200 ms before acting
                    // and shows any exception in a message box.
                    toggleButton.Checked += async (sender, e) =>
                    {
                        try
                        {
                            await Task.Delay(200);
                            log.Start();
                        }
                        catch (Exception ex)
                        {
                            App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to start log."), "Message");
                        }
                    };

                    toggleButton.Unchecked += async (sender, e) =>
                    {
                        try
                        {
                            await Task.Delay(200);
                            // Stop is awaited, so an exception it raises asynchronously is caught
                            // below. Start above is a plain call, so only its synchronous
                            // exceptions are caught.
                            await log.Stop();
                        }
                        catch (Exception ex)
                        {
                            App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to stop log."), "Message");
                        }
                    };

                    container.Children.Add(nameBlock);
                    container.Children.Add(statusBlock);

                    // The children go left to right in the horizontal panel: toggle, then name and
                    // status, then the edit button.
                    stackPanel.Children.Add(toggleButton); 
                    stackPanel.Children.Add(container);
                    stackPanel.Children.Add(editButton);

                    border.Child = stackPanel;

                    Logs.Children.Add(border);
                }
            })
            .DisposeOnClose(this);
    }

    public bool Close()
    {
        // ForceClose is not read here, so closing is never refused.
        _Closed.OnNext(Unit.Default);
        return true;
    }
}
