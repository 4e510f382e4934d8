/*
 * A BASISDevice reference by Guid, resolved through the supplied lookup. Update makes a new
 * reference to another ID with the same lookup.
 */
using System;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class BASISDeviceReference : Reference<BASISDevice>
{
    protected override string Name => "BASIS Device";

    public BASISDeviceReference(Guid id, Func<Guid, Option<BASISDevice>> resolve) : base(id, resolve)
    {
    }

    public BASISDeviceReference Update(Guid id) => new(id, _Resolve);
}
