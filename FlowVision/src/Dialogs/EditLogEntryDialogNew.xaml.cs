/*
 * A dialog that creates or edits a single log entry. Connect must run once on the UI thread: it
 * fills the name box and a numeric value editor from the optional existing entry, then wires the
 * buttons. Apply checks or auto-generates the name and pushes a new LogEntry to Result, and Delete
 * signals DeleteResult. Subscribers act on these streams, since only Close and Cancel close the
 * dialog.
 */
namespace FlowVision.Views.Dialogs
{
  using Cyvira.Core.Logs;
  using Cyvira.Core.Util;
  using Cyvira.Core.Values;
  using Cyvira.WPF.Util;
  using FlowVision.Model;
  using Cyvira.WPF.Views.Nodes;
  using System;
  using System.Reactive;
  using System.Reactive.Linq;
  using System.Reactive.Subjects;
  using System.Text.RegularExpressions;

  public partial class EditLogEntryDialogNew
  {
    /// <summary>
    /// Blocks a second Connect call, which would add another value editor and register the button
    /// handlers twice.
    /// </summary>
    private bool Connected;

    public IObservable<LogEntry> Result => _Result.AsObservable();

    public IObservable<Unit> DeleteResult => _DeleteResult.AsObservable();

    public Option<LogEntry> LogEntry => _LogEntry.Value;

    private readonly Subject<LogEntry> _Result = new Subject<LogEntry>();

    private readonly Subject<Unit> _DeleteResult = new Subject<Unit>();

    /// <summary>
    /// Holds the entry passed to Connect, or None when a new entry is being created.
    /// </summary>
    private readonly Locked<Option<LogEntry>> _LogEntry = LockedUtil.Locked(Option<LogEntry>.None);

    public EditLogEntryDialogNew()
    {
      InitializeComponent();
    }

    public void Connect(AppManagerFV manager, Option<LogEntry> logEntry)
    {
      Dispatcher.VerifyAccess();

      if (Connected)
      {
        throw new InvalidOperationException("UI already connected.");
      }

      Connected = true;

      _LogEntry.Value = logEntry;
      logEntry.IfSome(x => LogEntryName.Text = x.Name);

      // A new entry starts with the manager's default numeric value type, and an existing one is
      // seeded from its stored value.
      NumericDynamicValueNode numericNode = new NumericDynamicValueNode(0, manager, logEntry.Match(
        () => new TypedOption<UserValue<double>>(manager.NodeManagerFV.DefaultNumericValueType),
        x => TypedOption.From(x.Value)));
      Value.Children.Add(numericNode.Element);

      CloseButton.Click += (sender, e) => Close();
      Cancel.Click += (sender, e) => Close();
      Delete.Click += (sender, e) => _DeleteResult.OnNext(Unit.Default);

      Apply.ClickWait(async () =>
      {
        try
        {
          string name = LogEntryName.Text;
          // An empty name box means the name is derived from the value, and this flag is kept in
          // the resulting entry.
          bool autoGenerateName = string.IsNullOrEmpty(name);

          var userValue = numericNode.UserValue();

          if (autoGenerateName)
          {
            if (!(await userValue.GenerateName()).HasValue(out string generatedName))
            {
              manager.MessageManager.ShowOK(
                "Failed to auto-generate name; it is likely the expression is too complicated. Please set the name manually.",
                "Message");
              return;
            }
            else
            {
              name = generatedName;
            }
          }

          if (string.IsNullOrWhiteSpace(name))
          {
            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
            return;
          }

          // For example, "temp_1" passes, while "temp 1" and "temp-1" fail.
          if (!Regex.Match(name, @"^\w+$").Success)
          {
            manager.MessageManager.ShowOK("Name can only contain letters, numbers, and underscores.", "Message");
            return;
          }

          // Each successful Apply emits a fresh entry and leaves the dialog open.
          _Result.OnNext(new LogEntry(name, userValue, autoGenerateName));
        }
        catch (Exception ex)
        {
          manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to save changes."), "Message");
        }
      });
    }
  }
}
