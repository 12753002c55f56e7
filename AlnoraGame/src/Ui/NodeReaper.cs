using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Frees big UI subtrees a bounded amount per frame instead of in one stall.
///
/// Freeing a large subtree synchronously costs a call per node at once. Parking the
/// subtree under a process-frame callback that detaches and frees nodes until a
/// per-frame time budget runs out spreads that cost across frames.
/// </summary>
public static class NodeReaper
{
    /// <summary>Wall-clock the reaper may spend per frame.</summary>
    public const double BudgetMs = 2.0;

    private static readonly Stack<Node> Stack = new();
    private static bool _hooked;

    /// <summary>Nodes still waiting on a future frame.</summary>
    public static int Pending => Stack.Count;

    /// <summary>
    /// Queues <paramref name="n"/> for incremental release. A node still in the tree
    /// is reported as an error and falls back to the normal deferred
    /// <see cref="Node.QueueFree"/> - call this on something already
    /// <c>RemoveChild</c>'d, or use <see cref="ClearChildren"/> instead.
    /// </summary>
    public static void Bury(Node n)
    {
        if (n.IsInsideTree())
        {
            GD.PushError($"NodeReaper.Bury: {n.Name} is still in the tree");
            n.QueueFree();
            return;
        }
        Stack.Push(n);
        // Hook the per-frame drain once; Step unhooks itself when the stack empties.
        if (!_hooked && Engine.GetMainLoop() is SceneTree tree)
        {
            // The flag stops a second Bury from adding Step to ProcessFrame twice.
            _hooked = true;
            tree.ProcessFrame += Step;
        }
    }

    /// <summary>
    /// Detaches every child of <paramref name="parent"/> and hands each to
    /// <see cref="Bury"/>.
    /// </summary>
    public static void ClearChildren(Node parent)
    {
        // Walking backwards keeps the remaining indices valid while children are removed.
        for (int i = parent.GetChildCount() - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i);
            parent.RemoveChild(child);
            Bury(child);
        }
    }

    /// <summary>Frees everything still queued at once.</summary>
    public static void FreeAll()
    {
        while (Stack.Count > 0)
        {
            var n = Stack.Pop();
            // Free here takes each whole subtree at once, so this can stall like a synchronous
            // free.
            if (GodotObject.IsInstanceValid(n)) n.Free();
        }
    }

    private static void Step()
    {
        long start = Stopwatch.GetTimestamp();
        long budgetTicks = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
        // The clock is checked before each single detach or free, so one frame can overrun the
        // budget by at most one Free call.
        while (Stack.Count > 0 && Stopwatch.GetTimestamp() - start < budgetTicks)
        {
            var n = Stack.Peek();
            // A node freed elsewhere after it was queued is dropped without touching it.
            if (!GodotObject.IsInstanceValid(n)) { Stack.Pop(); continue; }
            int count = n.GetChildCount();
            if (count > 0)
            {
                // Detach the last child and drain it first; the parent is freed
                // once it has no children left.
                var child = n.GetChild(count - 1);
                n.RemoveChild(child);
                Stack.Push(child);
            }
            else
            {
                Stack.Pop();
                // Free runs only on a node with no children left, so each call frees exactly one
                // node.
                n.Free();
            }
        }
        // Nothing left: unhook until the next Bury.
        if (Stack.Count == 0 && _hooked && Engine.GetMainLoop() is SceneTree tree)
        {
            tree.ProcessFrame -= Step;
            _hooked = false;
        }
    }
}
