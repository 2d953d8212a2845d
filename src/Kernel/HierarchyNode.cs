/*
 * A tree of values in which each node keeps one parent link and a set of children. The private
 * Parent setter updates both ends of the link, and the children are exposed only through a
 * read-only view.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Veltedor.Kernel;

/// <summary>
///     表示一个具有层级关系的节点。
/// </summary>
public class HierarchyNode<TValue>
{
    /// <summary>
    ///     创建一个 <see cref="HierarchyNode{TValue}" /> 的实例。
    /// </summary>
    /// <param name="value">节点值。</param>
    public HierarchyNode(TValue value)
    {
        Value = value;

        _children = [];
        // The view wraps the live set, so children added later through Parent also appear in
        // Children.
        Children = new ReadOnlySet<HierarchyNode<TValue>>(_children);
    }

    /// <summary>
    ///     获取节点值.
    /// </summary>
    public TValue Value { get; }

    /// <summary>
    ///     获取或设置父级节点值。
    /// </summary>
    public HierarchyNode<TValue>? Parent
    {
        get => _parent;
        private set
        {
            // The node leaves the old parent's set before it joins the new one, so it belongs to
            // one parent at most. Assigning the current parent again is a no-op, and null only
            // detaches.
            if (_parent == value) return;
            _parent?._children.Remove(this);
            _parent = value;
            if (value is null) return;
            value._children.Add(this);
        }
    }

    /// <summary>
    ///     获取子级节点的只读集合。
    /// </summary>
    public IReadOnlySet<HierarchyNode<TValue>> Children { get; }

    private readonly HashSet<HierarchyNode<TValue>> _children;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private HierarchyNode<TValue>? _parent;
}
