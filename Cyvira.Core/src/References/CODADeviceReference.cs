/*
 * A CODADevice reference by Guid, looked up on demand through the given function. Update keeps
 * that function and swaps only the ID.
 */
using System;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CODADeviceReference : Reference<CODADevice>
{
    protected override string Name => "CODA Device";

    public CODADeviceReference(Guid id, Func<Guid, Option<CODADevice>> resolve) : base(id, resolve)
    {
    }

    public CODADeviceReference Update(Guid id) => new(id, _Resolve);
}
