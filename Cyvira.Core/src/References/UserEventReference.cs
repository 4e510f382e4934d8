/*
 * A UserEvent reference by Guid, resolved through the given lookup. Its failure message calls it
 * an "Event". Update keeps the lookup and swaps the ID.
 */
using System;
using Cyvira.Core.UserEvents;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class UserEventReference : Reference<UserEvent>
{
    protected override string Name => "Event";

    public UserEventReference(Guid id, Func<Guid, Option<UserEvent>> resolve) : base(id, resolve)
    {
    }

    public UserEventReference Update(Guid id) => new(id, _Resolve);
}
