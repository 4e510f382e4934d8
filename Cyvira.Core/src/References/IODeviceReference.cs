/*
 * An IODevice reference by Guid, resolved through the given lookup. Update keeps that lookup and
 * changes only the ID.
 */
using System;
using Cyvira.Core.IO;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class IODeviceReference : Reference<IODevice>
{
    protected override string Name => "IO Device";

    public IODeviceReference(Guid id, Func<Guid, Option<IODevice>> resolve) : base(id, resolve)
    {
    }

    public IODeviceReference Update(Guid id) => new(id, _Resolve);
}
