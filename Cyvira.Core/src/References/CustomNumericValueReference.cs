/*
 * A CustomNumericValue reference by Guid, resolved on each call through the supplied lookup. A
 * failed Require names it "User Numeric Expression".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomNumericValueReference : Reference<CustomNumericValue>
{
    protected override string Name => "User Numeric Expression";

    public CustomNumericValueReference(
        Guid id,
        Func<Guid, Option<CustomNumericValue>> resolve
    ) : base(id, resolve)
    {
    }
}
