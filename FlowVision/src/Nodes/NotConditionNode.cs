/*
 * Wraps one nested condition editor and yields a condition that negates whatever that inner editor
 * produces.
 */
using System.Windows;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    public class NotConditionNode : ValueNode<bool>
    {
        private readonly ValueNode<bool> Value;

        public NotConditionNode(int depth, AppManagerFV manager, Option<NotCondition> initial) : base(depth)
        {
            // Used only when there is no initial condition, starting the inner editor on the
            // manager's default condition type.
            var defaultValue = new TypedOption<UserValue<bool>>(manager.NodeManager.DefaultConditionType);
            
            Value = new ConditionDynamicValueNode(depth + 1, manager,
                initial.Match(() => defaultValue, x => TypedOption.From(x.InnerCondition)));
        }

        /// <summary>
        /// The inner editor is shown as is; this node adds no control of its own.
        /// </summary>
        public override FrameworkElement Element => Value.Element;

        public override UserValue<bool> UserValue()
        {
            return NotCondition();
        }

        public NotCondition NotCondition()
        {
            return new NotCondition(Value.UserValue());
        }
    }
}
