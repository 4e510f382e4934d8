/*
 * A CustomDeviceVariable reference by Guid, resolved on each call through the supplied lookup. A
 * failed Require names it "User Device Variable".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomDeviceVariableReference : Reference<CustomDeviceVariable>
{
    protected override string Name => "User Device Variable";

    public CustomDeviceVariableReference(
        Guid id,
        Func<Guid, Option<CustomDeviceVariable>> resolve
    ) : base(id, resolve)
    {
    }
}
