/*
 * Shows a modal error window with the error text and an optional suggestion. The user can either
 * save the full exception to a text file or simply continue. Both choices close the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Microsoft.Win32;

namespace Cyvira.WPF.Views
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : Window
    {
        /// <summary>
        /// Dispatcher.Invoke runs the window on the UI thread, so callers on other threads block
        /// until it is closed.
        /// </summary>
        public static void Show(string message, Exception exception, string suggestion = "")
        {
            Application.Current.Dispatcher.Invoke(() => new ErrorView(message, exception, suggestion).ShowDialog());
        }

        ErrorView(string message, Exception exception, string suggestion)
        {
            InitializeComponent();

            // make sure the error view actually displays, giving the user an opportunity to save logs
            if (Application.Current?.MainWindow is { IsLoaded: true } f) this.Owner = f;

            this.Message.Text = exception.CombinedMessage(message);
            this.Suggestion.Text = suggestion;

            this.Save.Click += (sender, e) =>
            {
                var now = DateTime.Now;
                // Slashes, colons and spaces in the local date and time are replaced with
                // underscores so the default name is usable as a file name.
                var defaultName = $"{now.ToShortDateString().Replace('/', '_')}_{now.ToShortTimeString().Replace(':', '_').Replace(' ', '_')}";
                var saveFileDialog = new SaveFileDialog
                {
                    AddExtension = true,
                    FileName = "Error_" + defaultName,
                    DefaultExt = ".txt",
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*"
                };

                // The dialog is owned by the main window only while that window is loaded.
                if ((Application.Current?.MainWindow is { IsLoaded: true } mw ? saveFileDialog.ShowDialog(mw) : saveFileDialog.ShowDialog()) == true)
                {
                    // Writes exception.ToString(), which includes the stack trace. Cancelling the
                    // dialog leaves the window open.
                    File.WriteAllText(saveFileDialog.FileName, exception.ToString());
                    this.Close();
                }
            };
            this.Continue.Click += (sender, e) => this.Close();
        }
    }
}
