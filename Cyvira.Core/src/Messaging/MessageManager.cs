/*
 * Shows messages through a display delegate supplied to the constructor and casts its result to
 * the OK or Yes/No result type. Keyed messages also carry per-key session state: a counter that
 * counts repeats up to a threshold, then an "ask" state in which the delegate is told to offer a
 * session override. Once a result comes back with SessionOverride set, later calls for that key
 * return a stored result without showing anything. The state dictionary is only touched under
 * Lock, while the delegate itself is called outside it.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Cyvira.Core.Util;

namespace Cyvira.Core.Messaging {
    public class MessageManager {
        private readonly Dictionary<string, SessionState> SessionOverride = new();
        private readonly object Lock = new();

        private readonly MessageManagerShow _Show;

        public MessageManager(MessageManagerShow show) {
            _Show = show;
        }

        public MessageResult Show(MessageType messageType, string message, string caption = "Message") {
            return _Show(
                messageType,
                message,
                caption,
                false
            );
        }

        /// <summary>
        /// The cast throws InvalidCastException if the delegate returns a result of another type.
        /// </summary>
        public OKMessageResult ShowOK(string message, string caption = "Message") => (OKMessageResult)Show(MessageType.OK, message, caption);

        public YesNoMessageResult ShowYesNo(string message, string caption = "Message") => (YesNoMessageResult)Show(MessageType.YesNo, message, caption);

        private abstract class SessionState { }

        private class CountingSessionState : SessionState {
            public int Count { get; }

            public CountingSessionState(int count) {
                Count = count;
            }
        }

        private class AskSessionState : SessionState { }

        private class HideSessionState : SessionState {
            public Func<MessageResult> Result { get; }

            public HideSessionState(Func<MessageResult> result) {
                Result = result;
            }
        }

        public MessageResult ShowSessionOverride(
            string key,
            int threshold,
            MessageType messageType,
            string message,
            string caption = "Message",
            Func<MessageResult>? overrideResult = null
        ) {
            // Trace with threshold 3: the first call stores count 1 and the second stores count 2,
            // both shown without the override offer. On the third call 2+1 is not below 3, so the
            // key switches to the ask state, and it stays there. With a threshold of 1 or less,
            // the first call already asks.
            var sessionState =
                Lock.Lock(() => {
                    if(!SessionOverride.ContainsKey(key))
                        SessionOverride[key] = new CountingSessionState(0);

                    if(SessionOverride[key] is CountingSessionState casted)
                        SessionOverride[key] =
                            casted.Count + 1 < threshold ?
                            new CountingSessionState(casted.Count + 1) :
                            (SessionState)new AskSessionState();

                    return SessionOverride[key];
                });

            // A hidden key returns the stored result and never calls the display delegate.
            if (sessionState is HideSessionState hide) return hide.Result();

            var result = _Show(
                messageType,
                message,
                caption,
                sessionState is AskSessionState
            );

            // Any result with SessionOverride set hides the key from then on, whatever state it
            // was in. The stored result is overrideResult if given, otherwise this same result.
            if (result.SessionOverride)
                lock (Lock)
                    SessionOverride[key] =
                        new HideSessionState(
                            overrideResult ?? (() => result)
                        );

            return result;
        }

        public OKMessageResult ShowSessionOverrideOK(
            string key,
            int threshold,
            string message,
            string caption = "Message",
            Func<OKMessageResult>? overrideResult = null
        ) => (OKMessageResult)ShowSessionOverride(key, threshold, MessageType.OK, message, caption, overrideResult);

        public OKMessageResult ShowSessionOverrideOK(
            string key,
            string message,
            string caption = "Message",
            Func<OKMessageResult>? overrideResult = null
        ) => (OKMessageResult)ShowSessionOverride(key, 3, MessageType.OK, message, caption, overrideResult);

        public YesNoMessageResult ShowSessionOverrideYesNo(string key, int threshold, string message, string caption = "Message", Func<YesNoMessageResult>? overrideResult = null) => (YesNoMessageResult)ShowSessionOverride(key, threshold, MessageType.YesNo, message, caption, overrideResult);

        public YesNoMessageResult ShowSessionOverrideYesNo(string key, string message, string caption = "Message", Func<YesNoMessageResult>? overrideResult = null) => (YesNoMessageResult)ShowSessionOverride(key, 3, MessageType.YesNo, message, caption, overrideResult);
    }

    public abstract class MessageResult : Structural {
        public bool SessionOverride { get; }

        public MessageResult(bool sessionOverride) {
            SessionOverride = sessionOverride;
        }
    }

    public class OKMessageResult : MessageResult {
        /// <summary>
        /// Every OK result has the same Structure; SessionOverride is not part of it.
        /// </summary>
        public override object Structure => Unit.Default;

        public OKMessageResult(bool sessionOverride = false) : base(sessionOverride) { }
    }

    public class YesNoMessageResult : MessageResult {
        public bool Yes { get; }

        /// <summary>
        /// Only the Yes/No answer forms the Structure, not SessionOverride.
        /// </summary>
        public override object Structure => Yes;

        public YesNoMessageResult(bool yes, bool sessionOverride = false) : base(sessionOverride) {
            Yes = yes;
        }
    }
}
