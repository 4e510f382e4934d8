/*
 * Poll outcomes compare structurally: two successes are equal when they refer to an equal event,
 * and two errors also need equal exceptions.
 */
using System;
using Cyvira.Core.Util;

namespace Cyvira.Core.UserEvents
{
    /// <summary>
    /// Outcome of one poll of a user event.
    /// </summary>
    public abstract class UserEventStatus : Structural
    {
        public UserEvent UserEvent { get; }
        public override object Structure => UserEvent;
        protected UserEventStatus(UserEvent userEvent) => UserEvent = userEvent;
    }

    public class UserEventSuccess : UserEventStatus
    {
        public UserEventSuccess(UserEvent userEvent) : base(userEvent) { }
    }

    public class UserEventError : UserEventStatus
    {
        public Exception Error { get; }
        /// <summary>
        /// Pairing the base structure with Error makes the exception part of equality, and
        /// Exception compares by reference.
        /// </summary>
        public override object Structure => (base.Structure, Error);
        public UserEventError(UserEvent userEvent, Exception error) : base(userEvent) => Error = error;
    }
}
