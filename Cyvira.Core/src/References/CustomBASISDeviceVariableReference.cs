/*
 * A CustomBASISDeviceVariable reference by Guid, resolved through the supplied lookup. A failed
 * Require names it "User BASIS Device Variable".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomBASISDeviceVariableReference : Reference<CustomBASISDeviceVariable>
{
    protected override string Name => "User BASIS Device Variable";

    public CustomBASISDeviceVariableReference(
        Guid id,
        Func<Guid, Option<CustomBASISDeviceVariable>> resolve
    ) : base(id, resolve)
    {
    }
}
