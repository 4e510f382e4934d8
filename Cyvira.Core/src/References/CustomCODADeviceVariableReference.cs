/*
 * A CustomCODADeviceVariable reference by Guid, resolved through the supplied lookup. A failed
 * Require names it "User CODA Device Variable".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomCODADeviceVariableReference : Reference<CustomCODADeviceVariable>
{
    protected override string Name => "User CODA Device Variable";

    public CustomCODADeviceVariableReference(
        Guid id,
        Func<Guid, Option<CustomCODADeviceVariable>> resolve
    ) : base(id, resolve)
    {
    }
}
