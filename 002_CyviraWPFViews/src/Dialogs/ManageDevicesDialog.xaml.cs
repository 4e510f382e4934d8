using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Cyvira.Core.Shared;
using Cyvira.Core.Timing;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
    public partial class ManageDevicesDialog : Window
    {
        private readonly ObservableCollection<Named<Unique<Device>>> DeviceItems = new ObservableCollection<Named<Unique<Device>>>();
        private bool Connected;

        public ManageDevicesDialog()
        {
            InitializeComponent();
        }

        private void ConnectionItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem x)
            {
                // Each click toggles the item's selection, so several ports can be picked without
                // holding a modifier key.
                x.IsSelected ^= true;
            }
        }

        /// <summary>
        /// Scans every connection against every device ID. Each connection is opened once, all IDs
        /// are probed on it, then it is closed. For example, 2 ports and IDs "1" to "3" give six
        /// probes. Nothing runs until a subscription is made, and every subscription starts its own
        /// scan.
        /// </summary>
        private static IObservable<SearchStatus> SearchDevices(
            ImmutableList<string> deviceIDs,
            ImmutableList<Connection> connections)
        {
            return Observable.Create<SearchStatus>(observer =>
            {
                // Disposing the subscription cancels this token. The scan only checks it before
                // each probe, so a probe already running finishes first.
                var cancel = new CancellationDisposable();

                // The scan runs off the subscribing thread, so a subscriber on the UI thread has
                // to marshal its handlers back itself.
                Task.Run(
                    async () =>
                    {
                        try
                        {
                            var count = 0;

                            foreach (var connection in connections)
                            {
                                try
                                {
                                    // A port that fails to open is reported and skipped, so one
                                    // bad port does not end the scan of the rest.
                                    await connection.EnsureOpen();
                                }
                                catch (Exception e)
                                {
                                    observer.OnNext(new ConnectionErrorStatus(connection, e));
                                    continue;
                                }

                                foreach (var deviceID in deviceIDs)
                                {
                                    if (cancel.Token.IsCancellationRequested)
                                    {
                                        // Cancelling leaves the current connection open and skips
                                        // the completion status. The finally block still calls
                                        // OnCompleted.
                                        return;
                                    }

                                    var device = new Device(
                                        Option<string>.None,
                                        deviceID,
                                        connection,
                                        Option<TimeSpan>.None,
                                        Option<ImmutableList<OptimizationResult>>.None,
                                        Option<ImmutableList<ResponseAnalysisResult>>.None);

                                    // Sent before each probe so the status text can show which ID
                                    // and port is being tried, even when no device answers.
                                    observer.OnNext(new StartSearchStatus(deviceID, connection));

                                    if (await device.Exists())
                                    {
                                        observer.OnNext(new DeviceFoundStatus(device));
                                        ++count;
                                    }
                                }

                                // A failure to close is reported the same way as a failure to
                                // open, and the scan goes on to the next connection.
                                try
                                {
                                    await connection.Close();
                                }
                                catch (Exception e)
                                {
                                    observer.OnNext(new ConnectionErrorStatus(connection, e));
                                }
                            }

                            // The count covers every found device across all connections. It is
                            // zero when nothing answered or when the list of IDs or connections is
                            // empty.
                            observer.OnNext(new SearchCompleteStatus(count));
                        }
                        catch (Exception e)
                        {
                            // Errors go out as a status item rather than through OnError, so a
                            // subscriber always ends on OnCompleted.
                            observer.OnNext(new SearchFailedStatus(e));
                        }
                        finally
                        {
                            observer.OnCompleted();
                        }
                    });

                return cancel;
            });
        }

        // ===============================================================================================================

        private abstract class ConnectionItem : Structural
        {
            public abstract string Name { get; }
        }

        private class SerialPortConnectionItem : ConnectionItem
        {
            public override string Name => Port;

            public string Port { get; }

            /// <summary>
            /// Two items for the same port compare equal, whatever instance holds them.
            /// </summary>
            public override object Structure => Port;

            public SerialPortConnectionItem(string port)
            {
                Port = port;
            }
        }

        private abstract class SearchStatus {}

        private class StartSearchStatus : SearchStatus
        {
            public string DeviceID { get; }
            public Connection Connection { get; }

            public StartSearchStatus(string deviceID, Connection connection)
            {
                DeviceID = deviceID;
                Connection = connection;
            }
        }

        private class ConnectionErrorStatus : SearchStatus
        {
            public Connection Connection { get; }
            public Exception Error { get; }

            public ConnectionErrorStatus(Connection connection, Exception error)
            {
                Connection = connection;
                Error = error;
            }
        }

        private class DeviceFoundStatus : SearchStatus
        {
            public Device Device { get; }

            public DeviceFoundStatus(Device device)
            {
                Device = device;
            }
        }

        private class SearchCompleteStatus : SearchStatus
        {
            public int Count { get; }

            public SearchCompleteStatus(int count)
            {
                Count = count;
            }
        }

        private class SearchFailedStatus : SearchStatus
        {
            public Exception Error { get; }

            public SearchFailedStatus(Exception error)
            {
                Error = error;
            }
        }
    }
}
