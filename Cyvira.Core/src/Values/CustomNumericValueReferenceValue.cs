/*
 * Evaluates to the number produced by a referenced custom numeric value, whose value becomes this
 * node's only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomNumericValueReferenceValue : UserValue<double>
{
    public CustomNumericValueReference CustomNumericValue { get; }
    public override object Structure => CustomNumericValue;

    public CustomNumericValueReferenceValue(CustomNumericValueReference customNumericValue)
    {
        CustomNumericValue = customNumericValue;
    }

    /// <summary>
    /// An unresolved reference yields an empty child list rather than failing, which lets cycle
    /// detection and tree walks continue.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomNumericValue.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation has no empty fallback.
    /// </summary>
    protected override async Task<double> GetValueCore() =>
        await CustomNumericValue.Require().Value.GetValue();
}
