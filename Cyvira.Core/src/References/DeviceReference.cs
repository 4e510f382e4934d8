/*
 * An IDevice reference by Guid, resolved through the given lookup. Update makes a new reference to
 * another ID with the same lookup.
 */
using System;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class DeviceReference : Reference<IDevice>
{
    protected override string Name => "Device";

    public DeviceReference(Guid id, Func<Guid, Option<IDevice>> resolve) : base(id, resolve)
    {
    }

    public DeviceReference Update(Guid id) => new(id, _Resolve);
}
