using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>El reconocimiento All Star: la estrella relena, contorno de tinta igual que en la cara de
/// bolsillo. Punta arriba — lleva el ribete ámbar de por vida, no la rotación de lupa.</summary>
public partial class StarMark : Control
{
    public StarMark() { MouseFilter = MouseFilterEnum.Ignore; Resized += QueueRedraw; }

    private static Vector2[]? _pts;

    public override void _Draw()
    {
        // One shared buffer for all stars; each draw rewrites all ten points before use, so
        // sharing is harmless on the main thread.
        _pts ??= new Vector2[10];
        var src = new[] { new Vector2(12,1.8f), new Vector2(15,8.4f), new Vector2(22.2f,9.2f), new Vector2(16.8f,14.1f), new Vector2(18.3f,21.2f),
                          new Vector2(12,17.6f), new Vector2(5.7f,21.2f), new Vector2(7.2f,14.1f), new Vector2(1.8f,9.2f), new Vector2(9,8.4f) };
        // The source points are on a 24-unit square; a 36×48 control gives k = 1.5 and a star 36
        // wide, keeping its proportions.
        float k = Math.Min(Size.X, Size.Y) / 24f;
        for (int i = 0; i < src.Length; i++) _pts[i] = src[i] * k;
        DrawColoredPolygon(_pts, Color.FromHtml("#E2B54A"));
        // The first point is repeated at the end so the polyline closes the outline.
        var outline = new Vector2[_pts.Length + 1];
        _pts.CopyTo(outline, 0); outline[^1] = _pts[0];
        DrawPolyline(outline, Palette.Ink, 1.4f * k, true);
    }
}
