/*
 * Evaluates to the boolean held by a referenced custom condition variable, whose value becomes
 * this node's only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomConditionVariableReferenceValue : UserValue<bool>
{
    public CustomConditionVariableReference CustomConditionVariable { get; }
    public override object Structure => CustomConditionVariable;

    public CustomConditionVariableReferenceValue(CustomConditionVariableReference customConditionVariable)
    {
        CustomConditionVariable = customConditionVariable;
    }

    /// <summary>
    /// An unresolved reference yields an empty child list rather than failing, which lets cycle
    /// detection and tree walks continue.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomConditionVariable.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation has no empty fallback.
    /// </summary>
    protected override async Task<bool> GetValueCore() =>
        await CustomConditionVariable.Require().Value.GetValue();
}
