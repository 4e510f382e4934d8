/*
 * Holds the application's user preferences as observable values. Each setting lives in a readonly
 * Signal, its property reads and writes that signal's Value, and a matching *Changes property
 * exposes the same signal's Values stream so other code can react to edits. The constructor seeds
 * every signal from an optional argument or a built-in fallback. The Changes aggregate bundles
 * most of these streams into one object for IChange consumers.
 */
using System;
using System.Drawing;
using System.Windows;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using NLog;

namespace FlowVision.Model {
    public class Settings: IChange {
        /// <summary>
        /// The signals are assigned once in the constructor and never replaced. A stream taken from
        /// a *Changes property therefore always belongs to the same signal that the matching setter
        /// writes to.
        /// </summary>
        private readonly Signal<RectangleF> _WindowBounds;
        private readonly Signal<WindowMode> _WindowMode;

        private readonly Signal<bool> _ResumeLoggingOnStartup;
        private readonly Signal<bool> _DarkModeEnabled;
        private readonly Signal<bool> _IsMenuCompact;
        private readonly Signal<bool> _IsPollingControlVisible;
        private readonly Signal<bool> _IsExtendedCharactersEnabled;
        private readonly Signal<bool> _EnableSerialLog;
        private readonly Signal<bool> _CheckForUpdates;
        private readonly Signal<string> _MostRecentCOMPort;

        /// <summary>
        /// A new Changes aggregate is built on every read from eight of the ten streams.
        /// IsPollingControlVisibleChanges and MostRecentCOMPortChanges are not included in it, so
        /// edits to those two settings are not reported through this aggregate.
        /// </summary>
        public Changes Changes => new Changes()
            .With(WindowBoundsChanges)
            .With(WindowModeChanges)
            .With(EnableSerialLogChanges)
            .With(ResumeLoggingOnStartupChanges)
            .With(DarkModeEnabledChanges)
            .With(IsMenuCompactChanges)
            .With(IsExtendedCharactersEnabledChanges)
            .With(CheckForUpdatesChanges);

        public RectangleF WindowBounds {
            get => _WindowBounds.Value;
            set => _WindowBounds.Value = value;
        }

        public IObservable<RectangleF> WindowBoundsChanges => _WindowBounds.Values;

        public WindowMode WindowMode {
            get => _WindowMode.Value;
            set => _WindowMode.Value = value;
        }

        public IObservable<WindowMode> WindowModeChanges => _WindowMode.Values;

        public bool EnableSerialLog {
            get => _EnableSerialLog.Value;
            set => _EnableSerialLog.Value = value;
        }

        public IObservable<bool> ResumeLoggingOnStartupChanges => _ResumeLoggingOnStartup.Values;

        public bool ResumeLoggingOnStartup {
            get => _ResumeLoggingOnStartup.Value;
            set => _ResumeLoggingOnStartup.Value = value;
        }

        public IObservable<bool> DarkModeEnabledChanges => _DarkModeEnabled.Values;

        public bool DarkModeEnabled {
            get => _DarkModeEnabled.Value;
            set => _DarkModeEnabled.Value = value;
        }

        public IObservable<bool> IsMenuCompactChanges => _IsMenuCompact.Values;

        public bool IsMenuCompact {
            get => _IsMenuCompact.Value;
            set => _IsMenuCompact.Value = value;
        }

        public IObservable<bool> IsPollingControlVisibleChanges => _IsPollingControlVisible.Values;

        public bool IsPollingControlVisible {
            get => _IsPollingControlVisible.Value;
            set => _IsPollingControlVisible.Value = value;
        }

        public IObservable<bool> IsExtendedCharactersEnabledChanges => _IsExtendedCharactersEnabled.Values;

        public bool IsExtendedCharactersEnabled {
            get => _IsExtendedCharactersEnabled.Value;
            set => _IsExtendedCharactersEnabled.Value = value;
        }

        public IObservable<bool> EnableSerialLogChanges => _EnableSerialLog.Values;

        public IObservable<bool> CheckForUpdatesChanges => _CheckForUpdates.Values;

        public bool CheckForUpdates {
            get => _CheckForUpdates.Value;
            set => _CheckForUpdates.Value = value;
        }

        public IObservable<string> MostRecentCOMPortChanges => _MostRecentCOMPort.Values;

        public string MostRecentCOMPort {
            get => _MostRecentCOMPort.Value;
            set => _MostRecentCOMPort.Value = value;
        }

        /// <summary>
        /// Every parameter is optional. Where an Option carries no value, Or substitutes the
        /// fallback given below, and the result is wrapped in a new Signal. The parameter order
        /// differs from the field and property order, so positional callers must follow this list;
        /// for example, the third argument is enableSerialLog, not resumeLoggingOnStartup.
        /// </summary>
        public Settings(Option<RectangleF> windowBounds = default,
                       Option<WindowMode> windowMode = default,
                       Option<bool> enableSerialLog = default,
                       Option<bool> resumeLoggingOnStartup = default,
                       Option<bool> darkModeEnabled = default,
                       Option<bool> isMenuCompact = default,
                       Option<bool> isPollingControlVisible = default,
                       Option<bool> extendedCharactersEnabled = default,
                       Option<bool> checkForUpdates = default,
                       Option<string> mostRecentComPort = default) {
            // DefaultBounds is passed as a method group, so the fallback rectangle depends on the
            // display's work area rather than on a constant.
            _WindowBounds = windowBounds.Or(DefaultBounds).Signal();
            _WindowMode = windowMode.Or(() => WindowMode.Normal).Signal();
            _EnableSerialLog = enableSerialLog.Or(() => false).Signal();
            _ResumeLoggingOnStartup = resumeLoggingOnStartup.Or(() => false).Signal();
            // Dark mode and update checks default to on. Every other boolean defaults to off, and
            // the window mode defaults to Normal.
            _DarkModeEnabled = darkModeEnabled.Or(() => true).Signal();
            _IsMenuCompact = isMenuCompact.Or(() => false).Signal();
            _IsPollingControlVisible = isPollingControlVisible.Or(() => false).Signal();
            _IsExtendedCharactersEnabled = extendedCharactersEnabled.Or(() => false).Signal();
            _CheckForUpdates = checkForUpdates.Or(() => true).Signal();
            // A missing port yields an empty string rather than null.
            _MostRecentCOMPort = mostRecentComPort.Or(() => "").Signal();
        }

        /// <summary>
        /// Builds the fallback window bounds from the primary display's work area. WPF reports that
        /// area as doubles, which are narrowed to float and passed to ShapeUtil.Center together
        /// with the fixed arguments 75 and 80. Center's result becomes the default rectangle.
        /// </summary>
        public static RectangleF DefaultBounds() {
            var workArea = SystemParameters.WorkArea;
            return ShapeUtil.Center(new RectangleF((float) workArea.X,
                                                   (float) workArea.Y,
                                                   (float) workArea.Width,
                                                   (float) workArea.Height),
                                    75d,
                                    80d);
        }
    }
}
