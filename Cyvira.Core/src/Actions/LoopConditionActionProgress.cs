/*
 * Reports each condition check together with its result.
 */
namespace Cyvira.Core.Actions
{
    public class LoopConditionActionProgress : LoopActionProgress
    {
        public bool Result { get; }

        /// <summary>
        /// Index is zero-based, so the first check shows "(1)".
        /// </summary>
        public override string Message => $"Loop condition evaluated to {Result} ({Index + 1}).";

        public override object Structure => (base.Structure, Result);

        public LoopConditionActionProgress(int index, bool result)
            : base(index)
        {
            Result = result;
        }
    }
}
