/*
 * Holds a fixed CODA device reference as a leaf value. Evaluation returns it at once through
 * Task.FromResult, without any device access or waiting.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using Cyvira.Core.References;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class ConstantCODADeviceValue : LeafUserValue<CODADeviceReference>
{
    public CODADeviceReference ConstantValue { get; }
    public override object Structure => ConstantValue;

    public ConstantCODADeviceValue(CODADeviceReference constantValue)
    {
        ConstantValue = constantValue;
    }

    protected override async Task<CODADeviceReference> GetValueCore() =>
        await Task.FromResult(ConstantValue);
}
