/*
 * Base for loop progress reports. It carries the zero-based pass index, which is also the
 * structure.
 */
namespace Cyvira.Core.Actions
{
    public abstract class LoopActionProgress : ActionProgress
    {
        public int Index { get; }

        public override object Structure => Index;

        public LoopActionProgress(int index)
        {
            Index = index;
        }
    }
}
