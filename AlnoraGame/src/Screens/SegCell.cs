using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Una jornada en la ventana de la tanda: hecha (tarjeta, con tu G/P y el marcador si
/// jugaste), en curso (lavado rojo) o por venir (punteada). La del Juego de Estrellas lleva
/// su estrella.
/// </summary>
public partial class SegCell : Control
{
    public enum Kind { Done, Cur, Next }

    const float H = 40f;
    Kind _kind = Kind.Next;
    string _label = "";
    PlateGame? _mine;
    bool _star;

    public SegCell()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(0, H);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Resized += QueueRedraw;
    }

    public void Set(Kind kind, string label, PlateGame? mine, bool star)
    {
        // Nothing changed: the strip refreshes on every landing, so the redraw is skipped.
        if (kind == _kind && label == _label && mine == _mine && star == _star) return;
        _kind = kind; _label = label; _mine = mine; _star = star;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        float cy = Size.Y / 2;
        Color text;
        switch (_kind)
        {
            case Kind.Done:
                DrawStyleBox(SimInk.SegDone, r);
                text = Palette.Ink;
                break;
            case Kind.Cur:
                DrawStyleBox(SimInk.SegNow, r);
                text = Palette.Paper;
                break;
            default:
                SimInk.Dashed(this, r, SimInk.PendLine);
                text = SimInk.OnInkDim;
                break;
        }
        SimInk.Text(this, Fonts.Display, 18, 12, cy, _label, text);
        float right = Size.X - 10;
        // Tu juego de esa jornada: el marcador y la ficha G/P, pegados a la derecha.
        if (_kind == Kind.Done && _mine != null)
        {
            SimInk.Gp(this, right - 18, cy, _mine.UserWon, 18);
            float w = SimInk.Width(Fonts.DisplayBold, 16, _mine.Score);
            SimInk.Text(this, Fonts.DisplayBold, 16, right - 26 - w, cy, _mine.Score, Palette.Ink);
            right -= 32 + w;
        }
        else if (_kind == Kind.Cur)
        {
            float w = SimInk.Width(Fonts.MonoSemi, 10, "EN CURSO");
            SimInk.Text(this, Fonts.MonoSemi, 10, right - w, cy, "EN CURSO", Palette.Paper);
            right -= w + 8;
        }
        if (_star) Star(new Vector2(right - 10, cy), 9f);
    }

    /// <summary>La estrella ámbar de la parada del Juego de Estrellas, centrada en <paramref name="c"/>.</summary>
    void Star(Vector2 c, float r)
    {
        var pts = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Points alternate between the outer radius and 0.45 of it, starting straight up.
            float a = -Mathf.Pi / 2 + i * Mathf.Pi / 5;
            float k = i % 2 == 0 ? r : r * .45f;
            pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * k;
        }
        DrawColoredPolygon(pts, SimInk.Gold2);
    }
}
