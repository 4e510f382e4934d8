/*
 * Starts external processes: Launch hands a path or URL to the operating system shell, and
 * PowerShell runs a script file on a pool thread, collects its standard output and error, and
 * turns a timeout or nonzero exit code into an exception carrying the collected error text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyvira.Core.Util
{
    public static class ProcessUtil
    {
        public static Process Launch(string pathOrURL)
        {
            // UseShellExecute lets the shell pick the handler, so documents and URLs open in their
            // associated application.
            return Process.Start(new ProcessStartInfo(pathOrURL) { UseShellExecute = true });
        }

        public static async Task<string> PowerShell(string scriptPath, params string[] arguments)
        {
            return await Task.Run(() =>
            {
                var processStartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    FileName = "powershell.exe",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };

                // Each ArgumentList entry is passed as a separate argument, so paths with spaces
                // need no manual quoting.
                processStartInfo.ArgumentList.Add("-NonInteractive");
                processStartInfo.ArgumentList.Add("-ExecutionPolicy");
                processStartInfo.ArgumentList.Add("Bypass");
                processStartInfo.ArgumentList.Add("-File");
                processStartInfo.ArgumentList.Add(scriptPath);
                foreach (var argument in arguments) processStartInfo.ArgumentList.Add(argument);

                using (var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true })
                {
                    var output = new StringBuilder();
                    var error = new StringBuilder();

                    // Each received line gets a newline appended; the null Data at end of stream
                    // adds one final empty line.
                    process.OutputDataReceived += (sender, e) => output.Append(e.Data + Environment.NewLine);
                    process.ErrorDataReceived += (sender, e) => error.Append(e.Data + Environment.NewLine);

                    process.Start();

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    var finished = process.WaitForExit(10000);
                    // After the timed wait succeeds, the parameterless wait also lets the
                    // asynchronous output and error handlers finish, so both buffers are complete.
                    if (finished) process.WaitForExit();

                    process.CancelOutputRead();
                    process.CancelErrorRead();

                    // The script gets 10 seconds; on timeout only the error text collected so far
                    // is reported.
                    if (!finished) throw new TimeoutException("PowerShell script timed-out with existing output:" + Environment.NewLine + error);

                    if (process.ExitCode != 0) throw new Exception("PowerShell script failed:" + Environment.NewLine + error);

                    return output.ToString();
                }
            });
        }

        public static string CurrentAppPath()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        internal static string Quote(string x)
        {
            return $"\"{x}\"";
        }
    }
}
