/*
 * Manages user events as unique items through the base manager; its BeforeRemove override awaits
 * the event's Stop, so polling ends before removal.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.UserEvents
{
    public class UserEventManager : UniqueChangingItemManager<UserEvent>
    {
        public ImmutableList<Unique<UserEvent>> UserEvents => Items;
        public IObservable<ImmutableList<Unique<UserEvent>>> UserEventsChanges => ItemsChanges;
        protected override string Name => "User Event";
        protected override async Task BeforeRemove(Unique<UserEvent> item) => await item.Value.Stop();
    }
}
