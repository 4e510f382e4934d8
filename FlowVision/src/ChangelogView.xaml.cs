/*
 * Hosts an update panel that compares the running program's version with a published version and
 * shows the release notes. Connect must run once on the UI thread. It fills in the current
 * version, wires the update button, and starts two background downloads whose completion handlers
 * later fill in the latest version and the notes text. The update button uses the setup path that
 * the version download stores, and Close signals subscribers of Closed.
 */
using System;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvira.Core.Util;
using FlowVision.Model;
using Sprache;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using static Cyvira.Core.Util.LockedUtil;
using static Cyvira.Core.Util.ParseUtil;
using static Sprache.Parse;

namespace FlowVision.Views
{
    /// <summary>
    /// Interaction logic for ChangelogView.xaml
    /// </summary>
    public partial class ChangelogView : UserControl, IClose
    {
        public Locked<bool> ForceClose { get; } = false.Locked();

        /// <summary>
        /// Set by the first Connect call so that a second call throws instead of adding another set
        /// of handlers and downloads.
        /// </summary>
        private bool Connected;
        /// <summary>
        /// Set by the version download's handler from the second non-empty line of the version
        /// file, and appended to the download address when the user confirms an update.
        /// </summary>
        private string LatestSetupPath;

        public ChangelogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Close pushes one value through this subject, and subscribers see it only through the
        /// read-only Closed stream.
        /// </summary>
        private readonly Subject<Unit> _Closed = new Subject<Unit>();
        public IObservable<Unit> Closed => _Closed.AsObservable();

        public void Connect(AppManagerFV manager)
        {
            Dispatcher.VerifyAccess();
            if (Connected)
                throw new InvalidOperationException("UI already connected.");
            Connected = true;

            var outdated = TryFindResource("CyviraError") as Brush;// must be in connect because its not visible before
            var green = TryFindResource("CyviraSuccess") as Brush;

            var CurrentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;


            CurrentVersionTB.Text = CurrentVersion.ToString(3);
            CurrentVersionTB.Foreground = green;

            // The button stays hidden unless the downloaded version proves newer.
            UpdateButton.Visibility = Visibility.Hidden;
            UpdateButton.Click += (sender, e) =>
            {
                var result = manager.MessageManager.ShowYesNo(
                    "Close the software and download the update?", "Confirm");


                // Declining leaves the program open and launches nothing.
                if (!result.Yes)
                    return;

                ProcessUtil.Launch("https://updates.example/downloads/FlowVision2.0/"+LatestSetupPath);

                // The main window closes without its usual confirmation, because the user has
                // already agreed.
                App.Current.MainWindow.CloseNoConfirm();
            };

            #region Changelog

            try
            {
                using (var client = new WebClient())
                {
                    // WebClient raises this event through the synchronization context captured
                    // when the download starts, so the handler can touch controls directly.
                    client.DownloadStringCompleted += (c, e) =>
                    {
                        // A failed or cancelled download leaves the latest-version text and the
                        // hidden button unchanged.
                        if (e.Error != null || e.Cancelled)
                            return;
                        // versions go 3 numbers, format #.#.#, build is third number
                        var parser = PositiveInt.VisibleToken().SelectMany(major =>
                                Parse.Char('.').Then(_ => PositiveInt).VisibleToken(), (major, minor) => new {major, minor})
                            .SelectMany(version =>
                                Parse.Char('.').Then(_ => PositiveInt).VisibleToken(), (version, build) => new Version(version.major, version.minor, build));
                        string[] lines = e.Result.Split(new[] {"\r\n", "\r", "\n"}, StringSplitOptions.RemoveEmptyEntries);// split by each new line and remove empty entries
                        // Empty lines are dropped by the split, so this needs both a version line
                        // and a setup line with text.
                        if (lines.Length < 2) {
                            return;
                        }
                        var parsed = parser.TryParse(lines[0]);// the first line holds the latest version, the second the setup file
                        if (!parsed.WasSuccessful)
                            return;
                        var LatestVersion = parsed.Value;

                         LatestSetupPath = lines[1];

                        LatestVersionTB.Text =  LatestVersion.ToString();

                        // A parsed 2.1.5 has no revision, which counts below 0, so it is not
                        // greater than an assembly version of 2.1.5.0. A parsed 2.2.0 is greater,
                        // so the button appears and the current version turns to the error colour.
                        if (LatestVersion > CurrentVersion)
                        {
                            UpdateButton.Visibility = Visibility.Visible;
                            CurrentVersionTB.Foreground = outdated;
                        }
                        

                    };
                    client.DownloadStringAsync(new Uri("https://updates.example/downloads/FlowVision2.0/Latest_Version.txt"));
                }
            }
            catch (Exception e)
            {
                // Only errors raised while starting the download land here. They are logged and
                // rethrown out of Connect, while download errors arrive through e.Error.
                Console.WriteLine(e);
                throw;
            }

            #endregion

            #region Release

            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadStringCompleted += (c, e) =>
                    {
                        if (e.Error != null || e.Cancelled)
                            return;
                        // The notes file is shown as plain text, without any markdown rendering.
                        Output.Text = e.Result;
                    };
                    client.DownloadStringAsync(new Uri("https://updates.example/downloads/FlowVision2.0/Release_Notes.md"));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            #endregion


        }
        /// <summary>
        /// Always reports that closing may proceed after notifying Closed subscribers.
        /// </summary>
        public bool Close()
        {
            _Closed.OnNext(Unit.Default);
            return true;
        }
    }
}
