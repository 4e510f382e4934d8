/*
 * Base for runnable user actions. Each action exposes child actions and values and runs as a
 * progress session, and this base flattens those children into depth-first lists.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;


namespace Cyvira.Core.Actions
{
    public abstract class UserAction : Structural
    {
        public abstract ImmutableList<UserAction> GetActionChildren();
        public abstract ImmutableList<UserValue> GetValueChildren();

        public abstract ActionSession Run(CancellationToken token);

        /// <summary>
        /// Walks child actions depth-first starting from this action, passing out through hasCycles
        /// whether the walk found a cycle.
        /// </summary>
        public ImmutableList<UserAction> GetActionTreeDFS(out bool hasCycles)
            => EnumerableUtil.TreeDFS(this, x => x.GetActionChildren(), out hasCycles);

        /// <summary>
        /// Gathers the values of every action in the tree and expands each value into its own tree,
        /// concatenated in action order. hasCycles is true if either the action walk or any value
        /// walk found a cycle.
        /// </summary>
        public ImmutableList<UserValue> GetValueTreesDFS(out bool hasCycles)
        {
            var values = GetActionTreeDFS(out var actionCycles)
                .SelectMany(action => action.GetValueChildren())
                .ToImmutableList();

            var trees = values.Select(value =>
            {
                var tree = value.GetTreeDFS(out var cycles);
                return (tree, cycles);
            })
                .ToImmutableList();

            hasCycles = actionCycles || trees.Any(x => x.cycles);

            return trees.SelectMany(x => x.tree).ToImmutableList();
        }
    }
}
