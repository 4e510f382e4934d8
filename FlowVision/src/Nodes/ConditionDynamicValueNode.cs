/*
 * Specializes the generic dynamic value node for boolean conditions. It passes the base class the
 * depth, the manager, the manager's available condition types, the initial typed value and the
 * manager's From node factory.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Views.Nodes;
using FlowVision;
using FlowVision.Model;

namespace FlowVision.Views.Nodes {
    public class ConditionDynamicValueNode : DynamicValueNode<bool> {
        public ConditionDynamicValueNode(int depth, AppManagerFV manager, TypedOption<UserValue<bool>> initial) : base(
            depth,
            manager,
            manager.NodeManager.AvailableConditionTypes,
            initial,
            manager.NodeManager.From
        ) {
        }
    }
}
