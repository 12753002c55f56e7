using Godot;

namespace Alnora.Game.Screens;

/// <summary>Full-screen sim read-lock: swallows pointer and keys while visible, and
/// resizes itself to the viewport whenever it is shown.</summary>
internal partial class SimBlocker : Control
{
    public SimBlocker()
    {
        // TopLevel lets the overlay ignore its parent's transform and clipping, so placing it at
        // zero with the viewport size covers the whole screen.
        TopLevel = true;
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        VisibilityChanged += () =>
        {
            // Size is re-taken on every show, so a window resized while hidden is still fully
            // covered.
            if (Visible) { Position = Vector2.Zero; Size = GetViewportRect().Size; }
        };
    }

    public override void _Input(InputEvent e)
    {
        // Stop only blocks pointer events reaching controls beneath; key events need to be marked
        // handled here.
        if (Visible && e is InputEventKey) GetViewport().SetInputAsHandled();
    }
}
