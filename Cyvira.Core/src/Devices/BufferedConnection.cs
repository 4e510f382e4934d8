/*
 * Turns the text fragments ReadCurrent returns into whole lines. ReadLineCore polls it on a
 * background task and gathers fragments until NewLine appears, then returns the text before it.
 * Anything after NewLine is kept in Extra for the next call.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Cyvira.Core.Devices
{
    public abstract class BufferedConnection : Connection
    {
        /// <summary>
        /// Holds the text left over after the last NewLine found.
        /// </summary>
        private string Extra = "";

        protected abstract string ReadCurrent();

        protected override async Task<(string line, TimeSpan readStartPause, TimeSpan initialResponse)> ReadLineCore()
        {
            return await Task.Run(() =>
            {
                StringBuilder buffer = new StringBuilder(64);
                TimeSpan timeToStart = TimeSpan.Zero;

                bool first = true;
                bool pullFirst = true;
                var timeSinceLastResponse = Stopwatch.StartNew();
                var watch = Stopwatch.StartNew();

                while (true)
                {
                    var line = ReadCurrent();

                    if (first)
                    {
                        // The leftover is added only on the first pass. If it already holds a full
                        // line, that line is returned at once.
                        line = Extra + line;
                        Extra = "";
                        first = false;
                    }

                    if (string.IsNullOrEmpty(line))
                    {
                        // The timeout runs from the last non-empty fragment, not from the start,
                        // so a slow but steady reply does not time out.
                        if (timeSinceLastResponse.Elapsed > TimeoutWithOverride)
                        {
                            throw new System.TimeoutException(buffer.Length > 0
                                ? $"Response from {Name} timed out with buffer ({buffer})."
                                : $"No response from {Name}.");
                        }

                        continue;
                    }

                    timeSinceLastResponse.Restart();
                    var now = watch.Elapsed;

                    if (pullFirst)
                    {
                        // timeToStart is when the first non-empty fragment arrived; timeToEnd is
                        // when the NewLine was seen.
                        timeToStart = now;
                        pullFirst = false;
                    }

                    buffer.Append(line);
                    var text = buffer.ToString();
                    var index = text.IndexOf(NewLine);

                    if (index > -1)
                    {
                        var timeToEnd = now;
                        // For example, with NewLine "\r\n" and a buffer of "OK\r\nNE", this
                        // returns "OK" and keeps "NE" for the next read.
                        Extra = text.Substring(index + NewLine.Length, text.Length - (index + NewLine.Length));
                        return (text.Substring(0, index), timeToStart, timeToEnd);
                    }
                }
            });
        }
    }
}
