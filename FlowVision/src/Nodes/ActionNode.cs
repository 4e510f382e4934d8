/*
 * Abstract base for editor nodes. Each node exposes a WPF element and builds a UserAction from its
 * current input. Depth records how deeply the node is nested, and the suggested alignment defaults
 * to centred.
 */
namespace FlowVision.Views.Nodes {
    public abstract class ActionNode {
        public virtual System.Windows.VerticalAlignment SuggestedDynamicAlignment {
            get {
                return System.Windows.VerticalAlignment.Center;
            }
        }

        public abstract System.Windows.FrameworkElement Element {
            get;
        }

        public ActionNode(int depth) {
            this.Depth = depth;
        }

        public abstract Cyvira.Core.Actions.UserAction UserAction();

        public int Depth {
            get;
        }
    }
}
