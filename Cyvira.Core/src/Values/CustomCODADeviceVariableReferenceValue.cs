/*
 * Evaluates a CODA device reference through a custom CODA device variable. The variable's own
 * value is its only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomCODADeviceVariableReferenceValue : UserValue<CODADeviceReference>
{
    public CustomCODADeviceVariableReference CustomCODADeviceVariable { get; }
    public override object Structure => CustomCODADeviceVariable;

    public CustomCODADeviceVariableReferenceValue(CustomCODADeviceVariableReference customDeviceVariable)
    {
        CustomCODADeviceVariable = customDeviceVariable;
    }

    /// <summary>
    /// Uses Resolve, so an unresolved variable yields no children instead of failing. This keeps
    /// tree walks working over partly broken references.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomCODADeviceVariable.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation, unlike the child listing, has no empty
    /// fallback.
    /// </summary>
    protected override async Task<CODADeviceReference> GetValueCore() =>
        await CustomCODADeviceVariable.Require().Value.GetValue();
}
