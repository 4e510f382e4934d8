/*
 * Boolean node that negates one nested condition node and displays that inner node's element as
 * its own.
 */
using System.Windows;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
    public class NotConditionNode : ValueNode<bool>
    {
        private readonly ValueNode<bool> Value;

        public override FrameworkElement Element => Value.Element;

        public NotConditionNode(int depth, AppManagerWPF manager, Option<NotCondition> initial) : base(depth)
        {
            var defaultValue = new TypedOption<UserValue<bool>>(manager.NodeManager.DefaultConditionType);
            // The inner node is one level deeper. With no initial value, it starts as the
            // manager's default condition type. Otherwise it starts from the saved inner
            // condition.
            Value = new ConditionDynamicValueNode(depth + 1, manager, initial.Match(() => defaultValue, x => TypedOption.From(x.InnerCondition)));
        }

        public override UserValue<bool> UserValue() => NotCondition();

        public NotCondition NotCondition() => new NotCondition(Value.UserValue());
    }
}
