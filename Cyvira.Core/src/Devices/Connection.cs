/*
 * Base for a line-oriented device link: subclasses supply opening, writing, reading, timeout
 * override and closing, and this class turns those into request/response transactions. Transact
 * sends one line and returns one reply. TransactTable and TransactAuto stream multi-line replies
 * to an observer, ending on an empty line, a timeout or an expected line count. Transactions,
 * EnsureOpen and Close hand their work to the shared Queue. Every read goes through ReadLineInfo,
 * which strips or replaces control characters and publishes the line on OnReadLine, while
 * transaction writes and errors go out on OnWriteLine and OnError. Outside the wireless paths, a
 * per-call timeout override is applied before writing and afterwards reset to the value Timeout
 * had when the call began.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

using NLog;

using Sprache;

namespace Cyvira.Core.Devices {
    public abstract class Connection : StructuralSimilar<Connection>, IChange, IDisposable {

        protected Connection() {
        }

        public abstract Changes Changes { get; }
        public abstract string Name { get; }
        public abstract string NewLine { get; }
        public abstract TimeSpan Timeout { get; }

        protected abstract TimeSpan TimeoutWithOverride { get; set; }

        public abstract Task Update(
            Option<string> newLine = default,
            Option<TimeSpan> timeout = default);

        protected abstract Task EnsureOpenCore();
        /// <summary>
        /// Called with the per-call override before a transaction writes, and again with the saved
        /// Timeout afterward; TransactAuto also calls it mid-read with a derived value.
        /// </summary>
        protected abstract void OverrideTimeout(TimeSpan timeout);
        protected abstract Task WriteLineCore(string line);
        /// <summary>
        /// Besides the raw line, returns two durations that ReadLineInfo copies into LineInfo;
        /// TransactAuto uses the initial-response duration to size its wait for a second line.
        /// </summary>
        protected abstract Task<(string line, TimeSpan readStartPause, TimeSpan initialResponse)> ReadLineCore();
        protected abstract Task CloseCore();

        /// <summary>
        /// A single carriage return; non-wireless Transact and TransactTable append this, not
        /// NewLine, when the command lacks it.
        /// </summary>
        public static readonly string DefaultNewLine = '\r'.ToString();
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(500);
        public static readonly TimeSpan DefaultWirelessTimeout = TimeSpan.FromMilliseconds(900);

        // Device replies can have out of bounds ASCII control characters which are removed, so in case a reply is echoed
        // or copied somewhere, they will pass as empty instead of a strange value which is not actually in the line.
        public static readonly char[] InvalidCharsRemove =
            Enumerable
                .Range(0, 8)
                .Concat(Enumerable.Range(14, 18))
                .Append(127)
                .Select(x => (char)x)
                .ToArray();

        // Whitespace-like control characters are replaced with a space
        public static readonly char[] InvalidCharsToSpace =
            Enumerable
                .Range(8, 5)
                .Select(x => (char)x)
                .ToArray();

        /// <summary>
        /// Backing subjects: outside code only gets the read-only observable views below, so it can
        /// listen but cannot push, except errors through PushOnError.
        /// </summary>
        private readonly Subject<string> _OnWriteLine = new Subject<string>();
        private readonly Subject<LineInfo> _OnReadLine = new Subject<LineInfo>();
        private readonly Subject<Exception> _OnError = new Subject<Exception>();

        public IObservable<string> OnWriteLine => _OnWriteLine.AsObservable();
        public IObservable<LineInfo> OnReadLine => _OnReadLine.AsObservable();
        public IObservable<Exception> OnError => _OnError.AsObservable();

        /// <summary>
        /// Transact, TransactTable, TransactAuto, EnsureOpen and Close hand their work to Run;
        /// WriteLineNoResponse, TransactClear and Dispose call the core methods directly.
        /// </summary>
        protected readonly AsyncQueue Queue = new AsyncQueue();

        public void PushOnError(Exception e) => _OnError.OnNext(e);

        /// <summary>
        /// Two connections yield equal structures whenever NewLine and Timeout match, whatever
        /// their Name or Changes.
        /// </summary>
        public override object Structure => (NewLine, Timeout);

        public void Dispose() {
            // Starts CloseCore and discards the task, so Dispose returns without waiting for the
            // close or observing its exceptions, and it does not go through Queue.
            _ = CloseCore();
        }

        public async Task TransactClear() {
            // Sends two newlines in one write with nothing read back; WriteLineNoResponse does not
            // publish it on OnWriteLine.
            await WriteLineNoResponse(NewLine + NewLine);
        }

        public async Task<string> Transact(string line, Option<TransactSettings> transactSettings = default) {

            return await Queue.Run(async () => {

                // Missing settings act as all options unset: no override, no line limit, trailing
                // newline dropped, non-wireless.
                var settings =
                    transactSettings.Or(() => new TransactSettings(
                        overrideTimeout: default,
                        expectedTableLines: default,
                        retainNewLine: default,
                        isWireless: default));

                // Captured before any override so it can be restored afterward.
                var originalTimeout = Timeout;

                // The wireless path skips EnsureOpenCore and the timeout override, and appends no
                // newline: the line is written as given and one reply is read.
                if (settings.IsWireless.HasValue(out var isWireless) && isWireless) {

                    try {
                        await WriteLine(line);
                        var whole = await ReadLine();
                        return settings.RetainNewLine.HasValue(out var x1) && x1
                            ? whole + NewLine
                            : whole;
                    }
                    catch (Exception ex) {
                        _OnError.OnNext(ex);
                        throw;
                    }
                }

                try {
                    await EnsureOpenCore();
                }
                catch (Exception ex) {
                    _OnError.OnNext(ex);
                    throw;
                }

                try {
                    if (settings.OverrideTimeout.HasValue(out var timeout)) {
                        OverrideTimeout(timeout);
                    }
                }
                catch (Exception ex) {
                    _OnError.OnNext(ex);
                    throw;
                }

                try {
                    // Example: "ID" becomes "ID" plus a carriage return, while a line already
                    // ending in one is sent unchanged; the check uses DefaultNewLine even when
                    // NewLine differs.
                    var actualLine = line.EndsWith(DefaultNewLine) ? line : line + DefaultNewLine;
                    await WriteLine(actualLine);
                }
                catch (Exception ex) {
                    _OnError.OnNext(ex);
                    // The read's finally block does not run when the write fails, so the override
                    // is undone here before rethrowing.
                    if (settings.OverrideTimeout.HasValue(out _)) {
                        OverrideTimeout(originalTimeout);
                    }
                    throw;
                }

                try {
                    // RetainNewLine re-appends NewLine to the cleaned reply; with the default
                    // newline, "OK" becomes "OK" plus a carriage return.
                    return settings.RetainNewLine.HasValue(out var x1) && x1
                        ? await ReadLine() + NewLine
                        : await ReadLine();
                }
                catch (Exception ex) {
                    _OnError.OnNext(ex);
                    throw;
                }
                finally {
                    // Runs on success and on read failure alike.
                    if (settings.OverrideTimeout.HasValue(out _)) {
                        OverrideTimeout(originalTimeout);
                    }
                }

            }, configureAwait: false);
        }

        public IObservable<string> TransactTable(string line, Option<TransactSettings> transactSettings = default) {
            // Nothing is sent until subscription, and each subscription queues and performs its
            // own transaction.
            return Observable.Create<string>(observer => {
                return Queue.Run(async () => {

                    var settings =
                        transactSettings.Or(() => new TransactSettings(
                            overrideTimeout: default,
                            expectedTableLines: default,
                            retainNewLine: default,
                            isWireless: default));

                    var originalTimeout = Timeout;
                    var exception = Option<Exception>.None;

                    if (settings.IsWireless.HasValue(out var isWireless) && isWireless) {

                        try {
                            // Wireless tables are framed with NewLine on both sides of the
                            // command.
                            await WriteLine(NewLine + line + NewLine);
                        }
                        catch (Exception ex) {
                            // Write failures are wrapped, with the original kept as the inner
                            // exception.
                            throw new Exception("Transaction failure.", ex);
                        }
                        var lines = 0;
                        while (true) {
                            try {
                                var l = await ReadLine();

                                // we can receive one more \r or \n on wireless after a table
                                if (string.IsNullOrEmpty(l)) {
                                    break;
                                }

                                observer.OnNext(l);
                                lines++;
                                // Example: with ExpectedTableLines 3 the loop stops right after
                                // the third line, without waiting for a blank line or a timeout.
                                if (settings.ExpectedTableLines.HasValue(out var expected) && lines >= expected) {
                                    break;
                                }
                            }
                            catch (TimeoutException) {
                                // A timeout ends the table normally rather than failing it.
                                break;
                            }
                        }

                        if (lines == 0) {
                            // A marker for OnReadLine listeners only; the observer completes
                            // without receiving any value.
                            _OnReadLine.OnNext(new LineInfo("<empty_table>", TimeSpan.Zero, TimeSpan.Zero));
                        }
                        observer.OnCompleted();
                        return;
                    }

                    try {
                        // Errors from opening, overriding, writing or non-timeout reads are stored
                        // and delivered in finally, after the timeout has been restored.
                        await EnsureOpenCore();

                        if (settings.OverrideTimeout.HasValue(out var timeout)) {
                            OverrideTimeout(timeout);
                        }

                        await WriteLine(line.EndsWith(DefaultNewLine) ? line : line + DefaultNewLine);

                        var lines = 0;
                        while (true) {
                            try {
                                var l = await ReadLine();
                                if (string.IsNullOrEmpty(l)) {
                                    break;
                                }

                                observer.OnNext(l);
                                lines++;
                                if (settings.ExpectedTableLines.HasValue(out var expected) && lines >= expected) {
                                    break;
                                }
                            }
                            catch (TimeoutException) {
                                break;
                            }
                        }

                        if (lines == 0) {
                            _OnReadLine.OnNext(new LineInfo("<empty_table>", TimeSpan.Zero, TimeSpan.Zero));
                        }
                    }
                    catch (Exception ex) {
                        exception = ex;
                    }
                    finally {
                        if (settings.OverrideTimeout.HasValue(out _)) {
                            OverrideTimeout(originalTimeout);
                        }

                        // A stored error goes to both OnError and the subscriber; otherwise the
                        // sequence completes.
                        if (exception.HasValue(out var exc)) {
                            _OnError.OnNext(exc);
                            observer.OnError(exc);
                        }
                        else {
                            observer.OnCompleted();
                        }
                    }
                }, configureAwait: false);
            });
        }

        public async Task<ImmutableList<string>> TransactTableAll(string line, Option<TransactSettings> transactSettings = default) {
            // Collects every streamed line and awaits the single list emitted on completion; a
            // sequence error surfaces as an exception here.
            return await TransactTable(line, transactSettings).ToList().Select(x => x.ToImmutableList());
        }

        public IObservable<string> TransactAuto(string line, Option<TransactSettings> transactSettings = default) {
            return Observable.Create<string>(observer => {
                return Queue.Run(async () => {

                    var settings =
                        transactSettings.Or(() => new TransactSettings(
                            overrideTimeout: default,
                            expectedTableLines: default,
                            retainNewLine: default,
                            isWireless: default));

                    var originalTimeout = Timeout;
                    var exception = Option<Exception>.None;
                    // The timeout to return to after the short second-line wait: the per-call
                    // override if one was given, otherwise the original.
                    var timeoutWithNormalOverride = originalTimeout;

                    try {
                        await EnsureOpenCore();

                        if (settings.OverrideTimeout.HasValue(out var timeout)) {
                            OverrideTimeout(timeout);
                            timeoutWithNormalOverride = timeout;
                        }

                        // Unlike the other transactions, NewLine is appended unconditionally.
                        await WriteLine(line + NewLine);

                        // The first line is required; a timeout here fails the transaction through
                        // the outer catch.
                        var lineInfo = await ReadLineInfo();
                        observer.OnNext(lineInfo.Line);

                        // the end of transmission can not be detected, so the next line is awaited
                        // with a timeout derived from how long the device took for the first response.
                        OverrideTimeout(TimeSpan.FromMilliseconds((lineInfo.InitialResponse.TotalMilliseconds * 1.15) + 10));

                        // Example: a first reply that took 200 ms gives a second-line wait of 200
                        // × 1.15 + 10 = 240 ms; if nothing arrives in that time, the reply counts
                        // as a single line.
                        try {
                            var line2 = await ReadLine();
                            observer.OnNext(line2);
                        }
                        catch (TimeoutException) {
                            // Returning still runs the outer finally, so the observer completes
                            // after one value.
                            return;
                        }
                        finally {
                            // Restores the normal wait for the remaining lines, whether or not the
                            // second read succeeded.
                            OverrideTimeout(timeoutWithNormalOverride);
                        }

                        var lines = 2; // since we already got two

                        // Expected counts of 1 or 2 stop here, since two lines have already been
                        // emitted.
                        if (settings.ExpectedTableLines.HasValue(out var expected) && lines >= expected) {
                            return;
                        }

                        // The remaining lines use the normal timeout and end the same way as
                        // TransactTable: on an empty line, a timeout or the expected count.
                        while (true) {

                            try {
                                var l = await ReadLine();
                                if (string.IsNullOrEmpty(l)) {
                                    break;
                                }

                                observer.OnNext(l);
                                lines++;
                                if (settings.ExpectedTableLines.HasValue(out expected) && lines >= expected) {
                                    break;
                                }
                            }
                            catch (TimeoutException) {
                                break;
                            }
                        }
                    }
                    catch (Exception ex) {
                        exception = ex;
                    }
                    finally {
                        // Without an override, the inner finally has already restored the original
                        // value.
                        if (settings.OverrideTimeout.HasValue(out _)) {
                            OverrideTimeout(originalTimeout);
                        }

                        if (exception.HasValue(out var exc)) {
                            _OnError.OnNext(exc);
                            observer.OnError(exc);
                        }
                        else {
                            observer.OnCompleted();
                        }
                    }
                }, configureAwait: false);
            });
        }

        public async Task<ImmutableList<string>> TransactAutoAll(string line, Option<TransactSettings> transactSettings = default) {
            return await TransactAuto(line, transactSettings).ToList().Select(x => x.ToImmutableList());
        }

        public async Task EnsureOpen() {
            await Queue.Run(async () => {
                await EnsureOpenCore();
            }, configureAwait: false);
        }

        /// <summary>
        /// Only transaction writes pass through here, so only they are published on OnWriteLine.
        /// </summary>
        private async Task WriteLine(string line) {
            await WriteLineCore(line);
            _OnWriteLine.OnNext(line);
        }

        /// <summary>
        /// Writes directly, bypassing both Queue and OnWriteLine.
        /// </summary>
        public async Task WriteLineNoResponse(string line) {
            await WriteLineCore(line);
        }

        protected async Task<LineInfo> ReadLineInfo() {
            // The raw line is cleaned before any caller or listener sees it.
            var (line, readStartPause, initialResponse) = await ReadLineCore();
            var cleaned = new string(line
                .Where(x => !InvalidCharsRemove.Contains(x))
                .Select(x => InvalidCharsToSpace.Contains(x) ? ' ' : x)
                .ToArray());
            // Example: raw "A", tab, "B", then character 1 becomes "A B". Carriage return is in
            // neither set and is kept. The line is published before returning, so listeners also
            // see reads a caller discards, such as the empty line that ends a table.
            var lineInfo = new LineInfo(cleaned, readStartPause, initialResponse);
            _OnReadLine.OnNext(lineInfo);
            return lineInfo;
        }

        private async Task<string> ReadLine() => (await ReadLineInfo()).Line;

        public async Task Close() {
            // Unlike Dispose, this sends CloseCore through the queue and awaits it.
            await Queue.Run(CloseCore, configureAwait: false);
        }
    }
}
