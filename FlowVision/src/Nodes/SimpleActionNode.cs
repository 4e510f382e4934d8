/*
 * Wraps a fixed UserAction as an action node with no visible editor: each Element access yields a
 * new collapsed element, and UserAction returns the stored action.
 */
using System.Windows;
using Cyvira.Core.Actions;

namespace FlowVision.Views.Nodes
{
    public class SimpleActionNode : ActionNode
    {
        public override FrameworkElement Element => new FrameworkElement { Visibility = Visibility.Collapsed };

        private readonly UserAction _UserAction;

        public SimpleActionNode(int depth, UserAction action) : base(depth)
        {
            _UserAction = action;
        }

        public override UserAction UserAction() => _UserAction;
    }
}
