/*
 * Holds notifications, each with an urgency, a message and named resolution callbacks; Resolve
 * runs the callback with a given name. NotificationManager keeps unkeyed notifications in a list
 * and keyed ones in a dictionary. Every push or dismiss changes these under a lock and then
 * publishes one combined immutable list, with unkeyed items first and then keyed ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Messaging {
    public class Notification : Structural {
        public Urgency Urgency { get; }

        public string Message { get; }

        public ImmutableList<(string, Func<Notification, Task>)> Resolutions { get; }

        /// <summary>
        /// Resolutions are left out of the Structure; only urgency and message are part of it.
        /// </summary>
        public override object Structure => (Urgency, Message);

        public Notification(Urgency urgency, string message, params (string, Func<Notification, Task>)[] resolutions) {
            Urgency = urgency;
            Message = message;
            Resolutions = resolutions.ToImmutableList();
        }

        public async Task Resolve(string key) {
            // An unknown key throws; a found callback receives this notification and its task is
            // awaited.
            await Resolutions.ValueByKey(key).Match(
                () => throw new Exception($"Resolution with key ({key}) not found."),
                resolution => resolution(this)
            );
        }
    }
    
    public class NotificationManager : IChange {
        // Changes

        private readonly Signal<ImmutableList<Notification>> _Notifications = ImmutableList<Notification>.Empty.Signal();
        public Changes Changes => new Changes().With(NotificationsChanges);

        public ImmutableList<Notification> Notifications => _Notifications.Value;
        public IObservable<ImmutableList<Notification>> NotificationsChanges => _Notifications.Values;
        
        private readonly List<Notification> UnkeyedNotifications = new();
        private readonly Dictionary<string, Notification> KeyedNotifications = new();
        private readonly object Lock = new();

        public void Push(Notification notification) => LockThenPublish(() => {
            UnkeyedNotifications.Add(notification);
        });

        public void Dismiss(Notification notification) => LockThenPublish(() => {
            // This removes at most one matching entry. An absent notification changes nothing, but
            // a snapshot is still published.
            UnkeyedNotifications.Remove(notification);
        });

        public void PushByKey(string key, Notification notification) => LockThenPublish(() => {
            // Pushing under an existing key replaces the earlier notification for that key.
            KeyedNotifications[key] = notification;
        });

        public void DismissByKey(string key) => LockThenPublish(() => {
            // Dismissing an unknown key changes nothing, but it still republishes.
            KeyedNotifications.Remove(key);
        });

        /// <summary>
        /// The snapshot is built while the lock is held, so no concurrent mutation can run
        /// during the Concat. Publishing happens outside the lock, so subscribers cannot
        /// deadlock against it.
        /// </summary>
        private void LockThenPublish(Action body) {
            ImmutableList<Notification> snapshot;
            lock(Lock) {
                body();
                snapshot = Enumerable.Concat(
                    UnkeyedNotifications,
                    KeyedNotifications.Values
                ).ToImmutableList();
            }

            // Every call publishes, even when the body left the collections unchanged.
            _Notifications.Value = snapshot;
        }
    }
}
