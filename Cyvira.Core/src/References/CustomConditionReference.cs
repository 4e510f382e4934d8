/*
 * A CustomCondition reference by Guid, resolved on each call through the supplied lookup. A failed
 * Require names it "User Condition Expression".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomConditionReference : Reference<CustomCondition>
{
    protected override string Name => "User Condition Expression";

    public CustomConditionReference(
        Guid id,
        Func<Guid, Option<CustomCondition>> resolve
    ) : base(id, resolve)
    {
    }
}
