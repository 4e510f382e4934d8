/*
 * A MixModule reference by Guid, resolved on demand through the given lookup. Update keeps that
 * lookup and swaps only the ID.
 */
using System;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class MixModuleReference : Reference<MixModule>
{
    protected override string Name => "MixModule";

    public MixModuleReference(Guid id, Func<Guid, Option<MixModule>> resolve) : base(id, resolve)
    {
    }

    public MixModuleReference Update(Guid id) => new(id, _Resolve);
}
