using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Un final del resto de la jornada: los dos logos, uno sobre otro, con sus carreras a la
/// derecha. Antes de caer es un hueco punteado; al caer, la tarjeta. En postemporada lleva
/// debajo la cuenta de la serie.
/// </summary>
internal partial class PlateCell : LandingCell
{
    readonly CellMetrics _m;
    PlateGame? _g;
    Texture2D? _away, _home;
    float _w, _h;
    string _foot = "", _series = "";

    public PlateCell(CellMetrics m)
    {
        _m = m;
        Visible = false;
    }

    /// <summary>Un final (o nada: la celda se esconde) a la medida de la fila.</summary>
    public void Set(PlateGame? g, float w, float h)
    {
        _g = g;
        GameId = g?.GameId ?? 0;
        Visible = g != null;
        if (g == null) return;
        _w = w; _h = h;
        CustomMinimumSize = new Vector2(w, h);
        Size = CustomMinimumSize;
        _away = SimInk.CachedLogo(g.AwayAbbr); _home = SimInk.CachedLogo(g.HomeAbbr);
        // La etiqueta del pie: las entradas extra si las hubo; si no, FINAL.
        _foot = g.ExtraTag ?? "FINAL";
        // The series count only exists for playoff games, where both wins are 0 or more.
        _series = g.AwayWins >= 0 && g.HomeWins >= 0
            ? $"SERIE {g.AwayWinsText}-{g.HomeWinsText}" : "";
        Reset();
    }

    public void Relogo()
    {
        if (_g == null) return;
        _away ??= SimInk.CachedLogo(_g.AwayAbbr); _home ??= SimInk.CachedLogo(_g.HomeAbbr);
        Pend.QueueRedraw(); Card.QueueRedraw();
    }

    /// <summary>Centro vertical de la fila del visitante (0) o del local (1).</summary>
    float RowY(int row)
    {
        float label = _m.Label ? 16f : 0f;
        float avail = _h - 2 * _m.PadY - label;
        // The two rows split the space left after the padding and the label strip in halves.
        return _m.PadY + avail * (row == 0 ? .25f : .75f);
    }

    void Team(CanvasItem l, Texture2D? logo, string abbr, string runs, int row, Color runsColor, float a)
    {
        float cy = RowY(row);
        var box = new Rect2(_m.PadX, cy - _m.LogoH / 2, _m.LogoW, _m.LogoH);
        if (logo != null) SimInk.Logo(l, logo, box, a);
        // Without the logo yet, the abbreviation stands in until Relogo.
        else SimInk.Text(l, Fonts.DisplayBold, (int)(_m.LogoH * .5f), box.Position.X, cy, abbr, Palette.InkSoft with { A = a }, box.Size.X, HorizontalAlignment.Center);
        SimInk.Text(l, Fonts.Display, _m.Font, 0, cy, runs, runsColor, _w - _m.PadX, HorizontalAlignment.Right);
    }

    protected override void DrawPending(PaintLayer l)
    {
        var g = _g; if (g == null) return;
        SimInk.Dashed(l, new Rect2(0, 0, _w, _h), SimInk.PendLine);
        var muted = new Color(Palette.Paper, .35f);
        Team(l, _away, g.AwayAbbr, "·", 0, muted, .35f);
        Team(l, _home, g.HomeAbbr, "·", 1, muted, .35f);
    }

    protected override void DrawCard(PaintLayer l)
    {
        var g = _g; if (g == null) return;
        l.DrawStyleBox(SimInk.Shadow, new Rect2(3, 3, _w, _h));
        l.DrawStyleBox(SimInk.Card, new Rect2(0, 0, _w, _h));
        // The loser's runs are dimmed; a tie dims neither.
        bool wAway = g.AwayRuns > g.HomeRuns, wHome = g.HomeRuns > g.AwayRuns;
        Team(l, _away, g.AwayAbbr, g.AwayRunsText, 0, Palette.Ink with { A = wHome ? SimInk.Lo : 1 }, 1);
        Team(l, _home, g.HomeAbbr, g.HomeRunsText, 1, Palette.Ink with { A = wAway ? SimInk.Lo : 1 }, 1);
        if (_m.Label)
        {
            l.DrawLine(new Vector2(_m.PadX, _h - 20), new Vector2(_w - _m.PadX, _h - 20), SimInk.Rule, 1);
            SimInk.Text(l, Fonts.MonoSemi, 10, 0, _h - 10, _foot, g.ExtraTag != null ? Palette.Red : Palette.InkSoft, _w, HorizontalAlignment.Center);
        }
        // La cuenta de la serie cuelga bajo la tarjeta, en el margen que la fila deja en playoffs.
        if (_series.Length > 0)
            SimInk.Text(l, Fonts.MonoSemi, 10, 0, _h + 12, _series, SimInk.Gold2, _w, HorizontalAlignment.Center);
    }
}
