/*
 * Evaluates to the number held by a referenced custom numeric variable, whose value becomes this
 * node's only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomNumericVariableReferenceValue : UserValue<double>
{
    public CustomNumericVariableReference CustomNumericVariable { get; }
    public override object Structure => CustomNumericVariable;

    public CustomNumericVariableReferenceValue(CustomNumericVariableReference customNumericVariable)
    {
        CustomNumericVariable = customNumericVariable;
    }

    /// <summary>
    /// An unresolved reference yields an empty child list rather than failing, which lets cycle
    /// detection and tree walks continue.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomNumericVariable.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation has no empty fallback.
    /// </summary>
    protected override async Task<double> GetValueCore() =>
        await CustomNumericVariable.Require().Value.GetValue();
}
