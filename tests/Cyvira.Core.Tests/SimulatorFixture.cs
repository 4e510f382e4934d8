// Test fixture: one socat pty pair and one DeviceSimulator process per test class.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Cyvira.Core.Tests
{
    public abstract class SimulatorFixture : IDisposable
    {
        /// <summary>
        /// Incremented atomically, so each fixture in one process gets its own port name, for
        /// example /tmp/ttyFV4321_1 and then _2.
        /// </summary>
        static int Count;
        readonly Process Socat;
        readonly Process Simulator;

        public string PortName { get; }

        protected SimulatorFixture(params string[] specs)
        {
            PortName = $"/tmp/ttyFV{Environment.ProcessId}_{Interlocked.Increment(ref Count)}";
            // socat joins two ptys: the tests open PortName and the simulator opens PortName +
            // "s".
            Socat = Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={PortName}s");
            Wait(() => File.Exists(PortName) && File.Exists(PortName + "s"), "socat link " + PortName);
            var baseDir = AppContext.BaseDirectory.TrimEnd('/');
            // Goes five levels up from the test output folder and takes the name of its parent
            // folder (the build configuration, such as Debug) to find the simulator's matching
            // build.
            var dll = Path.GetFullPath(Path.Combine(baseDir, "../../../../../stubs/DeviceSimulator/bin", Path.GetFileName(Path.GetDirectoryName(baseDir)), "net10.0/DeviceSimulator.dll"));
            var listening = new ManualResetEventSlim();
            // Uses the dotnet host that runs the tests when DOTNET_HOST_PATH is set, and redirects
            // output so the ready line and errors can be read.
            Simulator = Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{dll}\" {PortName}s {string.Join(" ", specs)}", true);
            // Drained on its own thread: a busy thread pool must not stall the simulator on a full stdout pipe.
            new Thread(() =>
            {
                string line;
                while ((line = Simulator.StandardOutput.ReadLine()) != null)
                    if (line.StartsWith("listening"))
                        listening.Set();
            }) { IsBackground = true }.Start();
            // Ready as soon as the simulator prints a line starting with "listening". If it exits
            // first, its stderr goes into the exception.
            Wait(() => listening.IsSet || Simulator.HasExited, "simulator " + dll);
            if (Simulator.HasExited)
                throw new InvalidOperationException("Simulator exited: " + Simulator.StandardError.ReadToEnd());
        }

        static Process Start(string file, string args, bool redirect = false)
        {
            return Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = redirect, RedirectStandardError = redirect });
        }

        static void Wait(Func<bool> done, string what)
        {
            // Up to 200 checks 50 ms apart (about 10 s), then one last check before giving up with
            // a TimeoutException.
            for (var i = 0; i < 200 && !done(); i++)
                Thread.Sleep(50);
            if (!done())
                throw new TimeoutException("No " + what);
        }

        public void Dispose()
        {
            // The simulator stops before socat; Kill(true) also ends any child processes.
            foreach (var process in new[] { Simulator, Socat })
            {
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit();
                process.Dispose();
            }
            // Removes the two pty links socat created.
            File.Delete(PortName);
            File.Delete(PortName + "s");
        }
    }
}
