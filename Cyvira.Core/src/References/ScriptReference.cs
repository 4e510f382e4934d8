/*
 * A Script reference by Guid, resolved through the given lookup. Update makes a new reference to
 * another ID with the same lookup.
 */
using System;
using Cyvira.Core.Scripts;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class ScriptReference : Reference<Script>
{
    protected override string Name => "Script";

    public ScriptReference(Guid id, Func<Guid, Option<Script>> resolve) : base(id, resolve)
    {
    }

    public ScriptReference Update(Guid id) => new(id, _Resolve);
}
