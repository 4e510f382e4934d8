/*
 * Leaf boolean value that always evaluates to the bool given to its constructor.
 */
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class ConstantCondition : LeafUserValue<bool>
{
    public bool ConstantValue { get; }
    public override object Structure => ConstantValue;

    public ConstantCondition(bool constantValue)
    {
        ConstantValue = constantValue;
    }

    protected override async Task<bool> GetValueCore() => await Task.FromResult(ConstantValue);
}
