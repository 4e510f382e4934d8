/*
 * Root of the value tree. Each node lists its direct children, and GetTreeDFS walks the whole tree
 * depth-first from this node, reporting whether a cycle was met.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public abstract class UserValue : Structural
{
    public abstract ImmutableList<UserValue> GetChildren();

    /// <summary>
    /// hasCycles comes from EnumerableUtil.TreeDFS, with GetChildren supplying each node's
    /// children.
    /// </summary>
    public ImmutableList<UserValue> GetTreeDFS(out bool hasCycles) =>
        EnumerableUtil.TreeDFS<UserValue>(this, x => x.GetChildren(), out hasCycles);
}
