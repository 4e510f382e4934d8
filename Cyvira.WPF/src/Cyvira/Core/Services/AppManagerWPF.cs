/*
 * Adds WPF-side services to the shared application manager. The constructor sets up message boxes,
 * the node manager and hex-string storage for colors in JSON. Failing operations are turned into
 * notifications with Retry and Dismiss actions. A newer release, when found, is offered through an
 * Update action. A new instance is started by writing a shortcut into a folder the user picks and
 * launching it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvira.Core;
using Cyvira.Core.Messaging;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Dialogs;
using Cyvira.WPF.Views.Nodes;
using Microsoft.Win32;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace Cyvira.Core.Services
{
    public abstract class AppManagerWPF : AppManagerCore
    {
        public MessageManager MessageManager { get; }
        public virtual NodeManager NodeManager { get; }

        public AppManagerWPF()
        {
            // Message prompts are routed through the custom WPF message box instead of the stock
            // one.
            this.MessageManager = new MessageManager(CustomMessageBox.Show);
            this.NodeManager = new NodeManager(this);

            // Colors are stored in JSON as hex strings and parsed back with HexColor when read.
            this.JSONService.MapType<Color, string>(color => color.ToHex(), str => str.HexColor());
        }

        public Task NotifyRetryDismiss(Action<bool> operation, Urgency urgency, string message)
        {
            // Adapts a synchronous operation to the async overload so both share one retry flow.
            return NotifyRetryDismiss(isRetry => TaskUtil.From(() => operation(isRetry)), urgency, message);
        }
        /// <summary>
        /// The operation receives false on the first attempt and true when the user presses Retry.
        /// The first failure is reported as a notification rather than thrown.
        /// </summary>
        public async Task NotifyRetryDismiss(Func<bool, Task> operation, Urgency urgency, string message)
        {

            try
            {
                await operation(false);
            }
            catch (Exception exc)
            {
                this.Notify(new
                Notification(
                    urgency,
                    exc.CombinedMessage(message),
                    ("Retry", async notification =>
                        {
                            try
                            {
                                // A failed retry does not raise a new notification. It shows a
                                // message box, and the original notification stays in place.
                                await operation(true);
                                await this.DismissNotification(notification);
                                this.NotificationManager.Push(new Notification(Urgency.Info, "Settings loaded successfully."));
                            }
                            catch (Exception exc) { this.MessageManager.ShowOK("Retry failed: " + exc.Message, "Message"); }
                        }
                    ),
                    ("Dismiss",
                        DismissNotification
                    )
                ));
            }
        }
        public void Notify(Notification notification, Option<string> notificationKey = default)
        {
            // With a key, the notification goes through PushByKey; without one, it is pushed as a
            // new entry.
            if (notificationKey.HasValue(out var key)) NotificationManager.PushByKey(key, notification);
            else NotificationManager.Push(notification);
        }
        protected async Task DismissNotification(Notification notification)
        {
            await TaskUtil.From(() => this.NotificationManager.Dismiss(notification));
        }

        protected void NotifyLatestVersion(string releasesURL, Action closeNoConfirm)
        {
            // Without a connection the release check is skipped and nothing is shown.
            if (!InternetConnectionStatus.IsConnected()) return;

            if (CheckLatestVersion($"{releasesURL}/Latest_Version_Test.txt").HasValue(out var latest))
            {
                // Only a strictly newer version than the entry assembly's produces a notification.
                if (latest.latestVersion > Assembly.GetEntryAssembly()?.GetName().Version)
                {
                    this.NotificationManager.Push(
                        new Notification(Urgency.Info, $"A new version of this software is available: {latest.latestVersion}.",
                            ("Dismiss", DismissNotification),
                            ("Update", async x =>
                            {
                                // Declining the confirmation leaves the notification and the
                                // application untouched.
                                if (!this.MessageManager.ShowYesNo("Close the software and download the update?", "Confirm").Yes) return;

                                ProcessUtil.Launch($"{releasesURL}/{latest.latestVersionURL}");
                                // The download is opened before the app closes, and the close
                                // skips its own confirmation prompt.
                                closeNoConfirm();
                                await Task.CompletedTask;
                            })
                    ));
                }
            }
        }

        public async Task NewAppInstance(string appName)
        {
            try
            {
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select Location for New Instance",
                    RootFolder = Environment.SpecialFolder.Desktop,
                    AutoUpgradeEnabled = true,
                    ShowNewFolderButton = true,
                    UseDescriptionForTitle = true
                };

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {

                    var lnkPath = Path.Combine(dialog.SelectedPath, appName + ".lnk");
                    var currentExecutablePath = ProcessUtil.CurrentAppPath();
                    var currentDirectory = Path.GetDirectoryName(currentExecutablePath)!;
                    // This path is given to the shortcut as its target argument, so it points the
                    // new instance at a "state" folder inside the chosen folder.
                    var newStatePath = Path.Combine(dialog.SelectedPath, "state");

                    // An existing shortcut with the same name is removed first.
                    if (File.Exists(lnkPath)) File.Delete(lnkPath);

                    // The wait cursor stays on while the PowerShell script runs. The finally block
                    // clears it even if the dialog is cancelled or a step throws.
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    await ProcessUtil.PowerShell(Path.Combine(currentDirectory, "CreateShortcut.ps1"), "-OutputPath", lnkPath, "-LinkTargetPath", currentExecutablePath, "-LinkWorkingDirectory", currentDirectory, "-LinkTargetArguments", newStatePath);
                    ProcessUtil.Launch(lnkPath);
                }
            }
            catch (Exception exc)
            {
                this.MessageManager.ShowOK(exc.CombinedMessage("Failed to launch new instance."), "Message");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
