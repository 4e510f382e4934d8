/*
 * Turns exceptions into readable text and retries failing async work. CombinedMessage joins the
 * messages of the inner-exception chain with a source line. StackTraceHead finds that line by
 * scanning the stack trace for the first frame whose method name starts with a registered root
 * namespace. RegisterRootNamespace adds prefixes to that shared list, which starts with "Cyvira".
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Cyvira.Core.Data.ControlOptimization;
using NLog.Filters;
using Sprache;

namespace Cyvira.Core.Util
{
    public static class ExceptionUtil
    {
        public static void RegisterRootNamespace(string name)
        {
            Lock.Lock(() => RootNamespaces = RootNamespaces.Add(name));
        }
        
        /// <summary>
        /// Replaced as a whole under Lock rather than changed in place, so a reader sees either the
        /// old list or the new one.
        /// </summary>
        private static ImmutableList<string> RootNamespaces = new[] {"Cyvira"}.ToImmutableList();
        private static readonly Object Lock = new Object();

        /// <summary>
        /// Lists the outermost message first, then each InnerException in turn; a null source gives
        /// an empty list.
        /// </summary>
        public static ImmutableList<string> Messages(this Exception source)
        {
            var result = new List<string>();
            while (source != null)
            {
                result.Add(source.Message);
                source = source.InnerException;
            }
            return result.ToImmutableList();
        }

        public static String CombinedMessage(this Exception source, String header = null)
        {
            var result = source.Messages();
            if (header != null) result = result.Insert(0, header);
            // Added after the optional header and all messages, and reads <Unknown> when no frame
            // matches a root namespace.
            result = result.Add("Source: " + StackTraceHead(source.StackTrace ?? "").Or(() => "<Unknown>"));
            return String.Join(Environment.NewLine, result);
        }
        
        internal static Option<String> StackTraceHead(String stackTrace)
        {
            var body = stackTrace.Split(Environment.NewLine);
            // For a frame line such as "at Cyvira.Core.Foo.Run(...)", the characters after the
            // "at" token up to the first '(' form the method path. That path must start with a
            // root namespace, or the line is dropped.
            var parser =
                from header in ParseUtil.VisibleToken(Parse.String("at"))
                from function in Parse.AnyChar.Until(Parse.Char('(')).Select(x => new String(x.ToArray())).Where(x => RootNamespaces.Any(name => x.StartsWith(name)))
                select function;

            var lines = body.Select(line => parser.TryParse(line).ToOption()).Somes();
            if (!lines.Any()) return default;
            return lines.First();
        }

        /// <summary>
        /// Runs body up to attempts times and returns its first success. A rejected exception is
        /// rethrown at once without rollback. An accepted one runs rollback, with rollback's own
        /// errors ignored, and the loop tries again. Rollback also runs after the final failed
        /// attempt.
        /// </summary>
        public static async Task<T> Retry<T>(int attempts,
            Func<Task<T>> body,
            Func<Task> rollback = null,
            Func<Exception, Boolean> filter = null)
        {
            if (filter == null) filter = _ => true;
            if (rollback == null) rollback = () => Task.CompletedTask;

            Exception last = null;
            for (var n = 0; n < attempts; n++)
                try
                {
                    return await body();
                }
                catch (Exception ex)
                {
                    if (!filter(ex)) throw;
                    await rollback().IgnoreErrors();
                    last = ex;
                }

            // Rethrows the last accepted exception and keeps its original stack trace.
            ExceptionDispatchInfo.Capture(last).Throw();
            // Throw() never returns, but the method still needs a throw or return here to compile.
            throw new Exception("Unreachable code was reached!");
        }
    }
}
