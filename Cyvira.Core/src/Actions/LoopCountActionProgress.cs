/*
 * Reports the current pass of a counted loop.
 */
namespace Cyvira.Core.Actions
{
    public class LoopCountActionProgress : LoopActionProgress
    {
        public int Count { get; }

        /// <summary>
        /// Shows a one-based pass, e.g. index 0 with Count 3 reads "Looping (1 of 3)".
        /// </summary>
        public override string Message => $"Looping ({Index + 1} of {Count})";

        public override object Structure => (base.Structure, Count);

        public LoopCountActionProgress(int index, int count)
            : base(index)
        {
            Count = count;
        }
    }
}
