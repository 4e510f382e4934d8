/*
 * Inverts the result of its single inner boolean value, which is also its only child.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class NotCondition : UserValue<bool>
{
    public UserValue<bool> InnerCondition { get; }

    public override object Structure => InnerCondition;

    public NotCondition(UserValue<bool> innerCondition)
    {
        InnerCondition = innerCondition;
    }

    public override ImmutableList<UserValue> GetChildren() =>
        new UserValue[] { InnerCondition }.ToImmutableList();

    protected override async Task<bool> GetValueCore() => !await InnerCondition.GetValue();
}
