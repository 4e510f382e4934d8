// Stand-in for MaterialDesignThemes.Wpf (not served): Snackbar shows its queue's messages one at a time, each with an action button.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly Queue<(object Content, object ActionContent, Action ActionHandler)> _messages = new Queue<(object, object, Action)>();

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            MessageDuration = messageDuration;
        }

        internal TimeSpan MessageDuration { get; }

        internal Snackbar Owner { get; set; }

        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            lock (_messages)
                _messages.Enqueue((content, actionContent, actionHandler));
            Owner?.Dispatcher.BeginInvoke(new Action(Owner.ShowNext));
        }

        internal bool TryDequeue(out (object Content, object ActionContent, Action ActionHandler) message)
        {
            lock (_messages)
                return _messages.TryDequeue(out message);
        }
    }

    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar), new PropertyMetadata(null, MessageQueueChanged));

        private readonly ContentPresenter _message;
        private readonly Button _action;
        private readonly DispatcherTimer _timer;
        private Action _actionHandler;

        public Snackbar()
        {
            _message = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            _action = new Button { Margin = new Thickness(8, 0, 0, 0) };
            _action.Click += (sender, e) =>
            {
                var handler = _actionHandler;
                Hide();
                handler?.Invoke();
            };
            DockPanel.SetDock(_action, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(_action);
            panel.Children.Add(_message);
            var border = new Border { Background = Brushes.DimGray, Padding = new Thickness(12, 6, 12, 6), Child = panel };
            TextElement.SetForeground(border, Brushes.White);
            Content = border;
            _timer = new DispatcherTimer();
            // Hides as soon as the duration elapses, even with the pointer over the bar, whereas
            // the library's message queue pauses the countdown while the mouse is over the
            // snackbar.
            _timer.Tick += (sender, e) => Hide();
            Visibility = Visibility.Collapsed;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private static void MessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            if (e.OldValue is SnackbarMessageQueue oldQueue)
                oldQueue.Owner = null;
            if (e.NewValue is SnackbarMessageQueue newQueue)
            {
                newQueue.Owner = snackbar;
                snackbar.ShowNext();
            }
        }

        internal void ShowNext()
        {
            if (_timer.IsEnabled || MessageQueue == null || !MessageQueue.TryDequeue(out var message))
                return;
            _message.Content = message.Content;
            _action.Content = message.ActionContent;
            _action.Visibility = message.ActionContent == null ? Visibility.Collapsed : Visibility.Visible;
            _actionHandler = message.ActionHandler;
            Visibility = Visibility.Visible;
            _timer.Interval = MessageQueue.MessageDuration;
            _timer.Start();
        }

        private void Hide()
        {
            _timer.Stop();
            _actionHandler = null;
            Visibility = Visibility.Collapsed;
            ShowNext();
        }
    }
}
