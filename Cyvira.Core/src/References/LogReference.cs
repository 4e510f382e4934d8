/*
 * A Log reference by Guid, resolved through the given lookup. Update makes a new reference with
 * the same lookup.
 */
using System;
using Cyvira.Core.Logs;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class LogReference : Reference<Log>
{
    protected override string Name => "Log";

    public LogReference(Guid id, Func<Guid, Option<Log>> resolve) : base(id, resolve)
    {
    }

    public LogReference Update(Guid id) => new(id, _Resolve);
}
