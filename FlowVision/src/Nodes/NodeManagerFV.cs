/*
 * Builds the editor nodes for typed options that hold user values and actions. It creates nodes
 * for the FlowVision-only types and hands every other action to the base manager. Each overload
 * checks the option's concrete type in turn, then passes the depth, the FlowVision app manager and
 * the cast option's data to the matching node.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;
using System;

namespace FlowVision.Views.Nodes
{
    /// <summary>
    /// The generic node manager plus the editors of the FlowVision-only nodes: log, selected gas,
    /// display gas, totalizer batch and serial command.
    /// </summary>
    public class NodeManagerFV : NodeManager
    {
        /// <summary>
        /// Hides the base field with the derived type, so these nodes receive the FlowVision
        /// manager.
        /// </summary>
        private new readonly AppManagerFV Manager;

        public NodeManagerFV(AppManagerFV manager) : base(manager)
        {
            this.Manager = manager;
        }

        public ValueNode<string> From(int depth, TypedOption<UserValue<string>> value)
        {
            if (value.IsType<SelectedGasValue>()) { return new SelectedGasValueNode(depth, Manager, value.Cast<SelectedGasValue>().Data); }

            // This overload has no base fallback, so any value type other than SelectedGasValue
            // throws.
            throw new Exception($"Unexpected {nameof(UserValue<string>)} (condition) type ({value.Type.Name}).");
        }

        public override ActionNode From(int depth, TypedOption<UserAction> action)
        {
            if (action.IsType<DisplayGasAction>()) { return new DisplayGasActionNode(depth, Manager, action.Cast<DisplayGasAction>().Data); }
            if (action.IsType<SetTotalizerBatchAction>()) { return new SetTotalizerBatchActionNode(depth, Manager, action.Cast<SetTotalizerBatchAction>().Data); }
            if (action.IsType<LogAction>()) { return new LogActionNode(depth, Manager, action.Cast<LogAction>().Data); }
            // The node's initial command text is the action's Command when HasValue yields an
            // action, otherwise an empty string.
            if (action.IsType<SerialCommandAction>()) { return new SerialCommandActionNode(depth, Manager, action.Cast<SerialCommandAction>().Data, action.Cast<SerialCommandAction>().Data.HasValue(out SerialCommandAction c) ? c.Command : ""); }

            // Any action type not matched above is built by the generic manager.
            return base.From(depth, action);
        }
    }
}
