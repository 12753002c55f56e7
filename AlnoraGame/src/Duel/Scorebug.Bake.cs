using System;
using Godot;

namespace Alnora.Game.Duel;

public partial class Scorebug : Control
{
    /// <summary>Paints the ticket once into its offscreen viewport, at the screen's pixel density; the texture
    /// over <see cref="BakeArea"/> shows it until the next bake.</summary>
    private void Bake()
    {
        float k = 1f;
        if (IsInsideTree()) k = Math.Clamp(GetGlobalTransformWithCanvas().X.Length(), 1f, 4f);
        if (k != _bakeK)
        {
            _bakeK = k;
            _bakeVp.Size2DOverride = new Vector2I((int)BakeArea.Size.X, (int)BakeArea.Size.Y);
            _bakeVp.Size = new Vector2I((int)MathF.Ceiling(BakeArea.Size.X * k), (int)MathF.Ceiling(BakeArea.Size.Y * k));
        }
        _canvas.QueueRedraw();
        _bakeVp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    }

    private sealed partial class TicketCanvas : Node2D
    {
        public TicketCanvas(Scorebug bug)
        {
            _bug = bug;
            // The ticket is laid out in the bug's own coordinates; the viewport holds only the bake area.
            Position = -BakeArea.Position;
        }
    }
}
