/*
 * Holds a fixed BASIS device reference as a leaf value. Evaluation returns it at once through
 * Task.FromResult, without any device access or waiting.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class ConstantBASISDeviceValue : LeafUserValue<BASISDeviceReference>
{
    public BASISDeviceReference ConstantValue { get; }
    public override object Structure => ConstantValue;

    public ConstantBASISDeviceValue(BASISDeviceReference constantValue)
    {
        ConstantValue = constantValue;
    }

    protected override async Task<BASISDeviceReference> GetValueCore() =>
        await Task.FromResult(ConstantValue);
}
