/*
 * Holds a fixed device reference as a leaf value. Evaluation returns the stored reference at once
 * through Task.FromResult, without touching the device.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class ConstantDeviceValue : LeafUserValue<DeviceReference>
{
    public DeviceReference ConstantValue { get; }
    public override object Structure => ConstantValue;

    public ConstantDeviceValue(DeviceReference constantValue)
    {
        ConstantValue = constantValue;
    }

    protected override async Task<DeviceReference> GetValueCore() =>
        await Task.FromResult(ConstantValue);
}
