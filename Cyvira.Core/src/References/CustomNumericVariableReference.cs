/*
 * A CustomNumericVariable reference by Guid, resolved on each call through the supplied lookup. A
 * failed Require names it "User Numeric Variable".
 */
using System;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Util;

namespace Cyvira.Core.References;

public class CustomNumericVariableReference : Reference<CustomNumericVariable>
{
    protected override string Name => "User Numeric Variable";

    public CustomNumericVariableReference(Guid id, Func<Guid, Option<CustomNumericVariable>> resolve) : base(id,
        resolve)
    {
    }
}
