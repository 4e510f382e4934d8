// Test fixture: one socat pty pair and one DeviceSimulator process per test class (see /work/notes/simulator-fixture.md).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Cyvira.Core.Tests
{
    public abstract class SimulatorFixture : IDisposable
    {
        static int Count;
        readonly Process Socat;
        readonly Process Simulator;

        public string PortName { get; }

        protected SimulatorFixture(params string[] specs)
        {
            PortName = $"/tmp/ttyFV{Environment.ProcessId}_{Interlocked.Increment(ref Count)}";
            Socat = Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={PortName}s");
            Wait(() => File.Exists(PortName) && File.Exists(PortName + "s"), "socat link " + PortName);
            var baseDir = AppContext.BaseDirectory.TrimEnd('/');
            var dll = Path.GetFullPath(Path.Combine(baseDir, "../../../../../stubs/DeviceSimulator/bin", Path.GetFileName(Path.GetDirectoryName(baseDir)), "net10.0/DeviceSimulator.dll"));
            var listening = new ManualResetEventSlim();
            Simulator = Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{dll}\" {PortName}s {string.Join(" ", specs)}", line =>
            {
                if (line != null && line.StartsWith("listening"))
                    listening.Set();
            });
            Wait(() => listening.IsSet || Simulator.HasExited, "simulator " + dll);
            if (Simulator.HasExited)
                throw new InvalidOperationException("Simulator exited: " + Simulator.StandardError.ReadToEnd());
        }

        static Process Start(string file, string args, Action<string> output = null)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(file, args) { RedirectStandardOutput = output != null, RedirectStandardError = output != null } };
            process.OutputDataReceived += (s, e) => output?.Invoke(e.Data);
            process.Start();
            if (output != null)
                process.BeginOutputReadLine();
            return process;
        }

        static void Wait(Func<bool> done, string what)
        {
            for (var i = 0; i < 200 && !done(); i++)
                Thread.Sleep(50);
            if (!done())
                throw new TimeoutException("No " + what);
        }

        public void Dispose()
        {
            foreach (var process in new[] { Simulator, Socat })
            {
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit();
                process.Dispose();
            }
            File.Delete(PortName);
            File.Delete(PortName + "s");
        }
    }
}
