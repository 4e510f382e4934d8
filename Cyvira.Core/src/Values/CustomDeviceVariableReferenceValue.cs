/*
 * Evaluates to the device reference held by a referenced custom device variable, whose value
 * becomes this node's only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class CustomDeviceVariableReferenceValue : UserValue<DeviceReference>
{
    public CustomDeviceVariableReference CustomDeviceVariable { get; }
    public override object Structure => CustomDeviceVariable;

    public CustomDeviceVariableReferenceValue(CustomDeviceVariableReference customDeviceVariable)
    {
        CustomDeviceVariable = customDeviceVariable;
    }

    /// <summary>
    /// An unresolved reference yields an empty child list rather than failing, which lets cycle
    /// detection and tree walks continue.
    /// </summary>
    public override ImmutableList<UserValue> GetChildren() =>
        CustomDeviceVariable.Resolve().Match(
            none: () => ImmutableList<UserValue>.Empty,
            some: x => new UserValue[] { x.Value }.ToImmutableList()
        );

    /// <summary>
    /// Uses Require rather than Resolve, so evaluation has no empty fallback.
    /// </summary>
    protected override async Task<DeviceReference> GetValueCore() =>
        await CustomDeviceVariable.Require().Value.GetValue();
}
