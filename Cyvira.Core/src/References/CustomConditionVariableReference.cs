/*
 * A CustomConditionVariable reference by Guid, resolved on each call through the supplied lookup.
 * A failed Require names it "User Condition Variable".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomConditionVariableReference : Reference<CustomConditionVariable>
{
    protected override string Name => "User Condition Variable";

    public CustomConditionVariableReference(
        Guid id,
        Func<Guid, Option<CustomConditionVariable>> resolve
    ) : base(id, resolve)
    {
    }
}
