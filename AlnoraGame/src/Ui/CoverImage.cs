/*
 * Fills the control with a texture scaled to cover both dimensions, then shifts it so the image's
 * focus point lands at the control's place point (both as fractions of size) without uncovering an
 * edge.
 */
using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Imagen que cubre todo el control, ampliada y recortada alrededor de un punto de foco.
/// </summary>
public partial class CoverImage : Control
{
    readonly Texture2D _tex;
    readonly Vector2 _focus, _place;
    readonly float _zoom;

    public CoverImage(Texture2D tex, Vector2 focus, Vector2 place, float zoom = 1f)
    {
        _tex = tex;
        _focus = focus;
        _place = place;
        _zoom = Math.Max(1f, zoom);
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 img = _tex.GetSize();
        if (Size.X <= 0 || Size.Y <= 0) return;

        // The larger ratio makes both sides cover. A 200x100 control over a 100x100 image gives
        // fit 2 and a 200x200 draw.
        float fit = Math.Max(Size.X / img.X, Size.Y / img.Y) * _zoom;
        Vector2 sz = img * fit;

        // Clamping to [Size - sz, 0] keeps the edges covered. In that example, with place and
        // focus at 0.5, y is 50 - 100 = -50.
        float x = Mathf.Clamp(_place.X * Size.X - _focus.X * sz.X, Size.X - sz.X, 0);
        float y = Mathf.Clamp(_place.Y * Size.Y - _focus.Y * sz.Y, Size.Y - sz.Y, 0);
        DrawTextureRect(_tex, new Rect2(x, y, sz.X, sz.Y), false);
    }
}
