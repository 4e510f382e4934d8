/*
 * Shows the stored application settings, plus whether a per-user Windows Run registry value
 * exists, as toggle states, then wires each toggle so that later changes are written straight
 * back. Connect must run once, on the UI thread, after construction. It also wires buttons that
 * open a bootloader window, trigger a master reset, open a fixed web page, start another instance
 * and restart the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using FlowVision.Model;
using FlowVision.Views.Dialogs;
using Cyvira.WPF.Util;
using Cyvira.Core.Util;
using Microsoft.Win32;

namespace FlowVision.Views
{
    /// <summary>
    /// Interaction logic for SettingsPanel.xaml
    /// </summary>
    public partial class SettingsPanel : UserControl
    {
        /// <summary>
        /// Set by the first Connect call so that a second call throws instead of attaching every
        /// handler a second time.
        /// </summary>
        private bool Connected;

        public SettingsPanel()
        {
            InitializeComponent();
        }
        public void Connect(AppManagerFV manager)
        {
            // Throws unless the caller is on the thread that owns this control's dispatcher.
            Dispatcher.VerifyAccess();

            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;

            // Opened writable because the login toggle's handlers capture this key to set and
            // delete the value. OpenSubKey returns null when the key is absent, which the check
            // below turns into an exception.
            var startupKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // Name of the value under the Run key. Its presence means run on login, and its data
            // is the application path.
            var appKey = "FlowVision2.0";
            if (startupKey == null)
                throw new Exception("Failed to locate startup registry key.");

            SettingsChangelogText.MouseDown += (sender, e) =>
            {
                App.Current.MainWindow.Toolbox.OpenVersionView();
            };

            // Load settings
            RunOnLoginToggle.IsChecked = startupKey.GetValue(appKey) != null;
            // All initial states are assigned before any Checked or Unchecked handler is attached,
            // so loading does not fire handlers that would write the same values back.
            WriteSerialLogToggle.IsChecked = manager.Settings.EnableSerialLog;
            ResumeLoggingToggle.IsChecked = manager.Settings.ResumeLoggingOnStartup;
            DarkModeToggle.IsChecked = manager.Settings.DarkModeEnabled;
            CompactMenuToggle.IsChecked = manager.Settings.IsMenuCompact;
            ExtendedDeviceIDsToggle.IsChecked = manager.Settings.IsExtendedCharactersEnabled;
            CheckUpdatesToggle.IsChecked = manager.Settings.CheckForUpdates;
            PollingControlToggle.IsChecked = manager.Settings.IsPollingControlVisible;

            // Toggle binds
            RunOnLoginToggle.Checked += (sender, e) => { startupKey.SetValue(appKey, ProcessUtil.CurrentAppPath()); };
            // Passing false makes DeleteValue skip a missing value instead of throwing.
            RunOnLoginToggle.Unchecked += (sender, e) => { startupKey.DeleteValue(appKey, false); };

            WriteSerialLogToggle.Checked += (sender, e) => { manager.Settings.EnableSerialLog = true; };
            WriteSerialLogToggle.Unchecked += (sender, e) => { manager.Settings.EnableSerialLog = false; };

            ResumeLoggingToggle.Checked += (sender, e) => { manager.Settings.ResumeLoggingOnStartup = true; };
            ResumeLoggingToggle.Unchecked += (sender, e) => { manager.Settings.ResumeLoggingOnStartup = false; };

            DarkModeToggle.Checked += (sender, e) => { manager.Settings.DarkModeEnabled = true; };
            DarkModeToggle.Unchecked += (sender, e) => { manager.Settings.DarkModeEnabled = false; };

            ExtendedDeviceIDsToggle.Checked += (sender, e) => { manager.Settings.IsExtendedCharactersEnabled = true; };
            ExtendedDeviceIDsToggle.Unchecked += (sender, e) => { manager.Settings.IsExtendedCharactersEnabled = false; };

            CompactMenuToggle.Checked += (sender, e) => { manager.Settings.IsMenuCompact = true; };
            CompactMenuToggle.Unchecked += (sender, e) => { manager.Settings.IsMenuCompact = false; };

            PollingControlToggle.Checked += (sender, e) => { manager.Settings.IsPollingControlVisible = true; };
            PollingControlToggle.Unchecked += (sender, e) => { manager.Settings.IsPollingControlVisible = false; };

            CheckUpdatesToggle.Checked += (sender, e) => { manager.Settings.CheckForUpdates = true; };
            CheckUpdatesToggle.Unchecked += (sender, e) => { manager.Settings.CheckForUpdates = false; };

            OpenBootloaderButton.Click += delegate
            {
                // The callback connects the bootloader window to this same manager.
                WPFUtil.ShowUniqueChildWindow<Bootloader>((Bootloader x) => { x.Connect(manager); });
            };
            HardResetButton.Click += delegate
            {
                manager.MasterReset();
            };
            Feedback.Click += delegate
            {
                ProcessUtil.Launch("https://www.company.example/about-us/contact-us/");
            };
            NewInstance.Click += async (sender, e) =>
            {
                await manager.NewAppInstance("FlowVision 2.0");
            };
            RestartSoftware.Click += (sender, e) =>
            {
                // The flag is set before Close so that it is already in place when the close runs.
                App.Current.RestartOnClose.Value = true;
                App.Current.MainWindow.Close();
            };
        }
    }
}
