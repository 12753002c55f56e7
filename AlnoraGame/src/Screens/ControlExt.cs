/*
 * Fluent helper that anchors a Godot control to fill its parent.
 */
using Godot;

namespace Alnora.Game.Screens;

internal static class ControlExt
{
    public static T Full<T>(this T c) where T : Control
    {
        c.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Returning the same T lets calls chain.
        return c;
    }
}
