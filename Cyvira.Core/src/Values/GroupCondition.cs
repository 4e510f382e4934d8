/*
 * Combines a non-empty list of boolean child values with Or, And or Xor. Children are evaluated
 * one by one in list order. Each operator stops as soon as its result is settled, so later
 * children are not read after that point. The constructor rejects an empty list, so EmptyRoot
 * supplies a minimal group instead.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class GroupCondition : UserValue<bool>
{
    /// <summary>
    /// Holds a single constant false joined with Or, so it evaluates to false. This is the smallest
    /// group the constructor accepts.
    /// </summary>
    public static readonly GroupCondition EmptyRoot = new GroupCondition(
        new UserValue<bool>[] { new ConstantCondition(false) }.ToImmutableList(),
        BooleanOperator.Or
    );

    public ImmutableList<UserValue<bool>> Conditions { get; }
    public BooleanOperator BooleanOperator { get; }

    /// <summary>
    /// Conditions.Structural() wraps the list so the group's structure reflects its children
    /// together with the operator.
    /// </summary>
    public override object Structure => (Conditions.Structural(), BooleanOperator);

    public GroupCondition(ImmutableList<UserValue<bool>> conditions, BooleanOperator booleanOperator)
    {
        // An empty list is rejected with an exception, so every group has at least one child to
        // evaluate.
        if (!conditions.Any())
        {
            throw new Exception("Must have at least one condition.");
        }
        Conditions = conditions;
        BooleanOperator = booleanOperator;
    }

    public override ImmutableList<UserValue> GetChildren() =>
        Conditions.Cast<UserValue>().ToImmutableList();

    protected override async Task<bool> GetValueCore() =>
        BooleanOperator switch
        {
            BooleanOperator.Or => await Or(),
            BooleanOperator.And => await And(),
            BooleanOperator.Xor => await Xor(),
            _ => throw new Exception($"Unexpected boolean operator ({BooleanOperator}).")
        };

    /// <summary>
    /// Stops at the first true child and returns true. It returns false only after every child has
    /// been read as false.
    /// </summary>
    private async Task<bool> Or()
    {
        foreach (var condition in Conditions)
        {
            if (await condition.GetValue())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops at the first false child and returns false. It returns true only after every child has
    /// been read as true.
    /// </summary>
    private async Task<bool> And()
    {
        foreach (var condition in Conditions)
        {
            if (!await condition.GetValue())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when exactly one child is true, which is not parity. It stops at a second true:
    /// [false, true, true] returns false at the third child, while [false, true, false] returns
    /// true after reading all three.
    /// </summary>
    private async Task<bool> Xor()
    {
        var foundTrue = false;
        foreach (var condition in Conditions)
        {
            if (await condition.GetValue())
            {
                if (foundTrue)
                {
                    return false;
                }
                else
                {
                    foundTrue = true;
                }
            }
        }

        return foundTrue;
    }
}
