#pragma warning disable 4014

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cyvira.Core.Messaging;
using Cyvira.Core.Util;
using Cyvira.WPF.Views;
using FlowVision.Model;
using FlowVision.Views;
using NLog;
using NLog.Config;
using SciChart.Charting.Visuals;
using static Cyvira.Core.Util.Option;

namespace FlowVision
{
    public partial class App
    {
        public static App Current => (App)Application.Current;

        /// <summary>
        /// Usable only after Startup has assigned Manager; before that it throws a
        /// NullReferenceException.
        /// </summary>
        public static MessageManager MessageManager => Current.Manager.MessageManager;
        public AppManagerFV Manager { get; private set; }
        /// <summary>
        /// Has the same name as Application.MainWindow, so code that reaches it through an App
        /// reference gets this typed window instead.
        /// </summary>
        public MainWindow MainWindow { get; private set; }
        /// <summary>
        /// Set by -reset and read by the Exit handler to decide whether to launch a fresh process.
        /// </summary>
        public Locked<bool> RestartOnClose { get; } = false.Locked();

        /// <summary>
        /// Guards AlreadyCrashed so that only the first unhandled exception, from any thread, shows
        /// the dialog.
        /// </summary>
        private readonly object CrashLock = new object();
        private bool AlreadyCrashed;

        public App()
        {
            // Passing false keeps the splash open until it is closed with a short fade once the
            // main window is ready.
            var splash = new SplashScreen("splash.png");
            splash.Show(false);
            // Info logging for the catch-all rule is off by default and comes back only with
            // -verboselogs; if there is no such rule, that flag has no effect.
            var rule = LogManager.Configuration.LoggingRules.FirstOrDefault(c => c.LoggerNamePattern == "*");
            rule?.DisableLoggingForLevel(LogLevel.Info);
            // The process ends only when Shutdown is called, as in -reset and ShowException, not
            // when windows close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // ExceptionObject can be a non-Exception object, which makes this null; ShowException
            // replaces a null value.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowException("App Domain", e.ExceptionObject as Exception);
            // This event and the next can both report the same exception; the AlreadyCrashed guard
            // shows it only once.
            Dispatcher.UnhandledException += (sender, e) => ShowException("Dispatcher Dot", e.Exception);
            DispatcherUnhandledException += (sender, e) => ShowException("Dispatcher", e.Exception);
            TaskScheduler.UnobservedTaskException += (sender, e) => ShowException("Task Scheduler", e.Exception);

            // Every new thread parses and formats numbers the same way, so 1.5 is written as "1.5"
            // and never "1,5".
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            SciChartSurface.SetRuntimeLicenseKey("YOUR_SCICHART_LICENSE_KEY");           

            Exit += (sender, e) =>
            {
                // Restart passes the custom state path back as -configpath= so the new process
                // reuses it.
                if(RestartOnClose.Value)
                {
                    if (AppManagerFV.HasCustomStatePath.Value)
                    {
                        // The path is quoted so that spaces survive; the argument parser in
                        // Startup strips the quotes again.
                        Process.Start(ProcessUtil.CurrentAppPath(), "-configpath=\"" + AppManagerFV.StatePath.Value + "\"");
                    }
                    else
                    {
                        Process.Start(ProcessUtil.CurrentAppPath());
                    }
                }
            };
            Startup += (sender, e) =>
            {
                var noAsync = false;
                var noUpdates = false;
                for (var i = 0; i != e.Args.Length; i++)
                {
                    // -OutputPath must match exactly, while -configpath is a case-insensitive
                    // prefix, so -ConfigPath=... is accepted too.
                    if (e.Args[i] == "-OutputPath" || e.Args[i].StartsWith("-configpath", true, CultureInfo.InvariantCulture))
                    {
                       // With '=' only the text after the first '=' (up to any second one) is
                       // kept; without it the whole argument is used as the path.
                       var part = e.Args[i].Contains('=') ? e.Args[i].Split('=')[1] : e.Args[i];
                       // For example -configpath='D:\fv' gives 'D:\fv' and then D:\fv.
                       var path = part.Trim('\'').Trim('"');
                       // If the directory cannot be created, Try yields nothing and the default
                       // state path stays in effect.
                       Try(() => { Directory.CreateDirectory(path); return path; }).IfSome((string customStatePath) => 
                       {
                            AppManagerFV.HasCustomStatePath.Value = true;
                            AppManagerFV.StatePath.Value = customStatePath;
                       });                        
                    }
                    // Arguments are handled in order, so a -configpath given before -reset has
                    // already taken effect.
                    if(e.Args[i] == "-reset")
                    {
                        RestartOnClose.Value = true;
                        // The return skips the remaining arguments and the creation of the manager
                        // and window; Shutdown raises Exit, which restarts the app.
                        Task.Run(AppManagerFV.DeleteAllSettings);                                            
                        Shutdown();
                        return;
                    }
                    if (e.Args[i] == "-noasync")
                        noAsync = true;
                    if (e.Args[i] == "-noupdates")
                        noUpdates = true;
                    if (e.Args[i] == "-verboselogs" && rule != null)
                        rule.EnableLoggingForLevel(LogLevel.Info);
                    if (e.Args[i] == "-exportconfig")
                    {
                        // Export this session's configurations, with a log and crashdump (if there is one) included.
                        var logLoc = Path.Combine(Environment.CurrentDirectory, "core.log");
                        var crashDumpLoc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
                        // The archive sits inside the state folder; its .adf extension keeps it
                        // out of the .json/.xml filter below.
                        var exportLoc = $"{AppManagerFV.StatePath.Value}\\config.adf";
                        try
                        {                            
                            // A -configpath argument must come before -exportconfig to change
                            // which folder is exported.
                            var configFolder = AppManagerFV.StatePath.Value;
                            // Without a state folder there is nothing to export.
                            if (Directory.Exists(configFolder) == false)
                                continue;
                            // ZipArchiveMode.Create throws if the file already exists, so the
                            // previous export is removed first.
                            if (File.Exists(exportLoc))
                                File.Delete(exportLoc);
                            using (var archiveFile = System.IO.Compression.ZipFile.Open(exportLoc, System.IO.Compression.ZipArchiveMode.Create))
                            {
                                // Only top-level files are read; subfolders are not included.
                                foreach (var file in Directory.GetFiles(configFolder))
                                {
                                    var ext = Path.GetExtension(file);
                                    var name = Path.GetFileName(file);
                                    // Configs use Fastest compression, while the log and dump
                                    // below use Optimal.
                                    if (ext == ".json" || ext == ".xml")
                                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archiveFile, file, name, System.IO.Compression.CompressionLevel.Fastest);
                                }
                                if (File.Exists(logLoc))
                                {
                                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archiveFile, logLoc, "core.log", System.IO.Compression.CompressionLevel.Optimal);
                                }
                                if (Directory.Exists(crashDumpLoc))
                                {
                                    if (Directory.GetFiles(crashDumpLoc).Any(x => x.Contains("FlowVision2.0")))
                                    {
                                        var lastCrashWrite = DateTime.MinValue;
                                        var lastCrashFile = string.Empty;
                                        foreach (var crashDumpFile in Directory.GetFiles(crashDumpLoc).Where(x => x.Contains("FlowVision2.0")))
                                        {
                                            var crashDumpInfo = new FileInfo(crashDumpFile);
                                            // The first matching dump is always taken, then
                                            // replaced by any with a later write time, so the
                                            // newest dump wins.
                                            if (lastCrashWrite == DateTime.MinValue || crashDumpInfo.LastWriteTime > lastCrashWrite)
                                            {
                                                lastCrashWrite = crashDumpInfo.LastWriteTime;
                                                lastCrashFile = crashDumpInfo.FullName;
                                            }
                                        }
                                        if (string.IsNullOrEmpty(lastCrashFile))
                                            continue;
                                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archiveFile, lastCrashFile, Path.GetFileName(lastCrashFile), System.IO.Compression.CompressionLevel.Optimal);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // No-op
                        }
                    }
                }
                // A class handler applies to every TextBox in the app, so focusing any of them
                // selects its whole text.
                EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
                Manager = new AppManagerFV(noUpdates);
                MainWindow = new MainWindow();
                // With -noasync the state loads on the UI thread and the window appears only after
                // loading ends.
                if (noAsync)
                {
                    Manager.LoadStateSynchronously();
                    MainWindow.Connect(Manager);
                    splash.Close(TimeSpan.FromMilliseconds(100));
                    MainWindow.Show();
                }
                else
                {
                    // State loads off the UI thread; connecting and showing the window go back
                    // through the dispatcher because WPF objects belong to the UI thread.
                    Task.Run(async () =>
                    {
                        await Manager.LoadState();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            MainWindow.Connect(Manager);
                            splash.Close(TimeSpan.FromMilliseconds(100));
                            MainWindow.Show();
                        });
                    });
                }
            };
        }

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
			// The class handler registers only TextBox, but the cast is checked anyway.
			TextBox tb = sender as TextBox;
			if (tb != null)
            {
				tb.SelectAll();
			}
		}

        private void ShowException(string context, Exception ex)
        {
            // The flag is tested and set under the lock, so exactly one caller goes on to show the
            // dialog.
            lock (CrashLock)
                if (AlreadyCrashed)
                    return;
                else
                    AlreadyCrashed = true;
            var error = ex ?? new Exception("Exception was null.");
            // Invoke marshals to the UI thread, so this also works when called from a pool thread
            // or the AppDomain handler.
            Dispatcher.Invoke(() => ErrorView.Show($"A fatal error has occurred ({context}):{Environment.NewLine + error.Message}", error, ""));
            // Shutdown raises Exit, so a pending RestartOnClose still restarts the app after a
            // crash.
            Dispatcher.Invoke(Shutdown);
        }
    }
}
