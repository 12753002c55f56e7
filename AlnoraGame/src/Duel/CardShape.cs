using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The silhouette of the duel's cards (the "Cara a cara" card): a rounded plate with a hard ink drop shadow,
/// drawn to the size of the canvas it paints on.
/// </summary>
public static class CardShape
{
    /// <summary>Fills the card over ci's own rect, less the shadow: the shadow offset down-right by shadow px, then
    /// the face in fill with corners of radius r.</summary>
    public static void Draw(CanvasItem ci, Color fill, float shadow, float r)
    {
        var size = ci is Control c ? c.Size : ci.GetViewportRect().Size;
        var face = new Rect2(Vector2.Zero, size - new Vector2(shadow, shadow));
        if (face.Size.X <= 0f || face.Size.Y <= 0f) return;
        var box = new StyleBoxFlat { BgColor = fill };
        box.SetCornerRadiusAll((int)r);
        if (shadow > 0f)
        {
            box.ShadowColor = Palette.Ink;
            box.ShadowOffset = new Vector2(shadow, shadow);
            box.ShadowSize = 0;
        }
        box.Draw(ci.GetCanvasItem(), face);
    }
}
