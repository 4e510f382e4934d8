/*
 * Shows a modal message box that fades in and out, with either an OK button or Yes/No buttons plus
 * an optional session-override checkbox, and returns the chosen answer. The static Show builds the
 * window on the UI dispatcher, shows it as a dialog and reads Result once it closes. Each button
 * stores a result, then starts the private fade-out Close, the only code that lets the window
 * really close.
 */
using Cyvira.Core.Messaging;
using Cyvira.Core.Util;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
  public partial class CustomMessageBox : Window
  {
    /// <summary>
    /// Stays false until the fade-out finishes, so the Closing handler cancels every other close
    /// attempt, such as the title bar button.
    /// </summary>
    private bool AllowClose = false;

    private readonly Locked<Option<MessageResult>> _Result = LockedUtil.Locked(Option<MessageResult>.None);
    public Option<MessageResult> Result => _Result.Value;

    public static MessageResult Show(MessageType messageType, string message, string caption = "Message", bool sessionOverride = false)
    {
      // Runs on the application's UI dispatcher so any thread can call Show; the caller blocks
      // until the dialog closes and its result is read.
      return Application.Current.Dispatcher.Invoke<MessageResult>(() =>
      {
        var Window = new CustomMessageBox(messageType, message, caption, sessionOverride);
        WPFUtil.ShowDialogActive(Window);
        return Window.Result.RequireValue("Custom Message Box did not set Result before closing.");
      });
    }

    private CustomMessageBox(MessageType messageType, string message, string caption, bool sessionOverride)
    {
      InitializeComponent();
            
      var OpenAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250), FillBehavior.Stop);
      this.BeginAnimation(OpacityProperty, OpenAnim);

      if (messageType == MessageType.OK)
      {
        OKPanel.Visibility = Visibility.Visible;
        YesNoPanel.Visibility = Visibility.Collapsed;
        OK.Focus();
      }
      else if (messageType == MessageType.YesNo)
      {
        OKPanel.Visibility = Visibility.Collapsed;
        YesNoPanel.Visibility = Visibility.Visible;
        No.Focus();

        SessionOverrideMessage.Content = "Don't ask again for this session";
      }
      else { throw new Exception($"Unexpected Message Type ({messageType})."); }

      Message.Text = message;
      this.Title = caption;
      TitleTB.Text = caption;

      SessionOverridePanel.Visibility = sessionOverride ? Visibility.Visible : Visibility.Collapsed;

      OK.Click += new RoutedEventHandler(
        delegate (object sender, RoutedEventArgs e)
        {
          // An indeterminate (null) checkbox counts as unchecked; the result is stored before the
          // fade begins, so it is set by the time the dialog returns.
          _Result.Value = new OKMessageResult(SessionOverride.IsChecked ?? false);
          Close();
        });

      No.Click += new RoutedEventHandler(
        delegate (object sender, RoutedEventArgs e)
        {
          _Result.Value = new YesNoMessageResult(false, SessionOverride.IsChecked ?? false);
          Close();
        });

      Yes.Click += new RoutedEventHandler(
        delegate (object sender, RoutedEventArgs e)
        {
          _Result.Value = new YesNoMessageResult(true, SessionOverride.IsChecked ?? false);
          Close();
        });

      this.Closing += new CancelEventHandler(
         delegate (object sender, CancelEventArgs e)
         {
           if (!AllowClose)
           {
             e.Cancel = true;
             return;
           }
         });
    }

    private async void Close()
    {
      var CloseAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250), FillBehavior.Stop);
      this.BeginAnimation(OpacityProperty, CloseAnim);

      // 251 ms is one millisecond past the 250 ms fade, so the window closes only after the
      // animation has run.
      await Task.Delay(251);
      AllowClose = true;
      base.Close();
    }
  }
}
