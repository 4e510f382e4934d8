/*
 * Leaf numeric value that evaluates to the double given to its constructor, at once and without
 * side effects.
 */
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class ConstantNumericValue : LeafUserValue<double>
{
    public double ConstantValue { get; }
    public override object Structure => ConstantValue;

    public ConstantNumericValue(double constantValue)
    {
        ConstantValue = constantValue;
    }

    protected override async Task<double> GetValueCore() =>
        await Task.FromResult(ConstantValue);
}
