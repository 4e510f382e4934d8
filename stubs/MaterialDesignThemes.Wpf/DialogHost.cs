// Stand-in for MaterialDesignThemes.Wpf (not served): DialogHost shows DialogContent over its Content while IsOpen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : RoutedEventArgs
    {
    }

    public class DialogClosingEventArgs : RoutedEventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }

        public object Parameter { get; }

        /// <summary>
        /// IsCancelled is internal in this stub, so closing handlers cannot read it, unlike the
        /// library, where DialogClosingEventArgs exposes IsCancelled publicly.
        /// </summary>
        internal bool IsCancelled { get; private set; }

        public void Cancel() => IsCancelled = true;
    }

    public class DialogSession
    {
        private readonly DialogHost _owner;

        internal DialogSession(DialogHost owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Forwards straight to the host and keeps no ended state, so a stale session can close a
        /// later dialog; in the library, closing a session that has already ended throws
        /// InvalidOperationException.
        /// </summary>
        public void Close(object parameter) => _owner.Close(parameter);
    }

    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand OpenDialogCommand = new RoutedCommand();

        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsOpenChanged));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogOpenedAttachedProperty =
            DependencyProperty.RegisterAttached("DialogOpenedAttached", typeof(DialogOpenedEventHandler), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogClosingAttachedProperty =
            DependencyProperty.RegisterAttached("DialogClosingAttached", typeof(DialogClosingEventHandler), typeof(DialogHost), new PropertyMetadata(null));

        private DialogSession _session;
        private DialogOpenedEventHandler _openedHandler;
        private DialogClosingEventHandler _closingHandler;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public DialogHost()
        {
            CommandBindings.Add(new CommandBinding(OpenDialogCommand, OpenDialogExecuted));
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (sender, e) => Close(e.Parameter), (sender, e) => e.CanExecute = IsOpen));
        }

        public event DialogClosingEventHandler DialogClosing;

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public static void SetDialogOpenedAttached(DependencyObject element, DialogOpenedEventHandler value) => element.SetValue(DialogOpenedAttachedProperty, value);

        public static DialogOpenedEventHandler GetDialogOpenedAttached(DependencyObject element) => (DialogOpenedEventHandler)element.GetValue(DialogOpenedAttachedProperty);

        public static void SetDialogClosingAttached(DependencyObject element, DialogClosingEventHandler value) => element.SetValue(DialogClosingAttachedProperty, value);

        public static DialogClosingEventHandler GetDialogClosingAttached(DependencyObject element) => (DialogClosingEventHandler)element.GetValue(DialogClosingAttachedProperty);

        private void OpenDialogExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source)
            {
                _openedHandler = GetDialogOpenedAttached(source);
                _closingHandler = GetDialogClosingAttached(source);
            }
            if (e.Parameter != null)
                DialogContent = e.Parameter;
            IsOpen = true;
        }

        private static void IsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if ((bool)e.NewValue)
            {
                host._session = new DialogSession(host);
                // The opened handler gets empty args here, while the library's
                // DialogOpenedEventArgs carries the DialogSession of the dialog that opened.
                host._openedHandler?.Invoke(host, new DialogOpenedEventArgs());
            }
            else
            {
                host._session = null;
                host._openedHandler = null;
                host._closingHandler = null;
            }
            CommandManager.InvalidateRequerySuggested();
        }

        internal void Close(object parameter)
        {
            if (!IsOpen)
                return;
            var args = new DialogClosingEventArgs(_session, parameter);
            DialogClosing?.Invoke(this, args);
            _closingHandler?.Invoke(this, args);
            if (!args.IsCancelled)
                IsOpen = false;
        }
    }
}
