/*
 * Evaluates to the boolean value of a referenced custom condition, whose value becomes this node's
 * only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomConditionReferenceValue : UserValue<bool>
{
    public CustomConditionReference CustomCondition { get; }
    public override object Structure => CustomCondition;

    public CustomConditionReferenceValue(CustomConditionReference customCondition)
    {
        CustomCondition = customCondition;
    }

    /// <summary>
    /// An unresolved reference yields an empty child list rather than failing, which lets cycle
    /// detection and tree walks continue.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomCondition.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation has no empty fallback.
    /// </summary>
    protected override async Task<bool> GetValueCore() =>
        await CustomCondition.Require().Value.GetValue();
}
