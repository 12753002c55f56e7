/*
 * Shows a season-outlook summary: `Set` turns a `SeasonOutlook` into display strings, caches them
 * in fields and queues a redraw. `DrawContent` then paints those cached strings in one of two
 * layouts chosen by height. Both layouts put the postseason cut box on the left. Tall holders get
 * a 2x2 tile grid, and holders under 160 px get `DrawList`'s stacked rows. `Set` must run before
 * the tiles show anything, since their labels start out null.
 */
using System;
using Godot;
using QualeNix.Season;

namespace Alnora.Game.Screens.Calendar;

/// Season card: the postseason cut box on the left and four tiles (pace,
/// expected record, magic number, rivals) on the right.
internal sealed partial class CalSeasonCard : CalTicket
{
    static readonly Font KF = CalDraw.Sp(CalDraw.M6, 1), BigF = CalDraw.BC8, SubF = CalDraw.B5;
    /// <summary>
    /// This size is used both to measure values in `Set` and to draw them in `DrawList`, so the
    /// measured column width only matches when the two agree.
    /// </summary>
    const int ListValSize = 24;
    static StyleBoxFlat NewCut()
    {
        var box = new StyleBoxFlat { BgColor = Ui.Palette.Card,
            BorderColor = Ui.Palette.Red, AntiAliasing = true };
        box.SetBorderWidthAll(3);
        box.SetCornerRadiusAll(4);
        return box;
    }
    /// <summary>
    /// One style box is shared by every card instance.
    /// </summary>
    static readonly StyleBoxFlat CutBox = NewCut();
    /// <summary>
    /// This is the widest tile value at `ListValSize`, rounded up and padded by 12; `DrawList` uses
    /// it as the x offset of the sub column.
    /// </summary>
    float _listValW;

    string _cut = "0", _cut1 = "", _cut2 = "";
    /// <summary>
    /// Until `Set` runs, each entry is a default tuple with a null label, which both draw loops
    /// skip.
    /// </summary>
    readonly (string Label, string Value, string Sub)[] _tiles = new (string, string, string)[4];

    public CalSeasonCard() : base("TEMPORADA") { }

    public void Set(SeasonOutlook o, bool seasonOver)
    {
        _cut = SeasonOutlook.FormatGames(o.VsCut);
        _cut1 = o.InSpot ? "sobre el 5.º" : "bajo el 4.º";
        // When the season is over, the fourth place's actual record is shown; otherwise its
        // projected pace `FourthRitmo` is used.
        var (w4, l4) = seasonOver && o.Fourth is not null ? (o.Fourth.W, o.Fourth.L) : o.FourthRitmo;
        _cut2 = o.Fourth is null ? "" : $"el 4.º, {w4}-{l4}";

        _tiles[0] = ("RITMO", $"{o.Ritmo.Item1}-{o.Ritmo.Item2}", seasonOver ? "final" : "a la J90");
        _tiles[1] = ("ESPERADO", $"{o.Esperado.Item1}-{o.Esperado.Item2}", "por carreras");
        // A clinched spot takes precedence over elimination; the magic number itself appears only
        // when the team is neither.
        _tiles[2] = !o.Clinched
            ? (o.Eliminated ? ("Nº MÁGICO", "—", "eliminado") : ("Nº MÁGICO", $"{o.Magic}", "para entrar"))
            : ("Nº MÁGICO", "0", "clasificado");
        _tiles[3] = o.RivalGames == 0
            ? ("RIVALES", "—", "sin juegos")
            : ("RIVALES", SeasonOutlook.FormatPct(o.RivalPct), "por jugar");
        // The width is reset here so a shorter set of values can shrink the column.
        _listValW = 0;
        foreach (var t in _tiles)
            _listValW = Mathf.Max(_listValW, CalDraw.W(BigF, ListValSize, t.Value));
        _listValW = MathF.Ceiling(_listValW) + 12;

        QueueRedraw();
    }

    // Tall holder: the cut box beside a 2x2 grid of tiles; short holders use the list.
    protected override void DrawContent(Rect2 r)
    {
        if (r.Size.Y < 160) { DrawList(r); return; }
        float x = r.Position.X, y = r.Position.Y, h = r.Size.Y;
        // The width reserves 120 px for the cut box plus two 8 px gaps. For example, a 400×200
        // rect gives tiles of 132×96.
        float tileW = (r.Size.X - 120 - 16) / 2f, tileH = (h - 8) / 2f;

        var cut = new Rect2(x, y, 120, h);
        DrawStyleBox(CutBox, cut);
        // The cut text stack ends at offset 104 plus a line height of 18, which is 122 px, so it
        // is centered vertically.
        float cutY = y + (h - 122f) / 2f;
        CalDraw.Text(this, KF, 12, "CORTE DE", x + 10, cutY, 16, CalDraw.Red);
        CalDraw.Text(this, KF, 12, "POSTEMPORADA", x + 10, cutY + 16, 16, CalDraw.Red);
        CalDraw.Text(this, BigF, 56, _cut, x + 10, cutY + 34, 50, CalDraw.Red);
        CalDraw.Text(this, SubF, 15, _cut1, x + 10, cutY + 86, 18, CalDraw.Ink);
        CalDraw.Text(this, SubF, 15, _cut2, x + 10, cutY + 104, 18, CalDraw.Ink2);

        for (int j = 0; j < 4; ++j)
        {
            // `j % 2` picks the column and `j / 2` the row, so tiles 0 and 1 form the top row.
            var tile = new Rect2(x + 128 + (j % 2) * (tileW + 8), y + (j / 2) * (tileH + 8), tileW, tileH);
            DrawStyleBox(CalDraw.Flat(CalDraw.Row, CalDraw.Ink, 2, 4, 0), tile);
            // The 68 px block (value at 18 plus 50, and sub height 18) is centered within the
            // tile.
            float ty = tile.Position.Y + (tile.Size.Y - 68f) / 2f;
            var (label, value, sub) = _tiles[j];
            if (label is null) continue;
            CalDraw.Text(this, KF, 12, label, tile.Position.X + 10, ty, 16, CalDraw.Ink);
            CalDraw.Text(this, BigF, 32, value, tile.Position.X + 10, ty + 18, 30, CalDraw.Ink);
            CalDraw.Text(this, SubF, 15, sub, tile.Position.X + 10, ty + 50, 18, CalDraw.Ink2);
        }
    }

    /// Short holder: the cut box on the left, the four tiles as rows separated
    /// by rule lines. The cut number is sized to the available height.
    void DrawList(Rect2 r)
    {
        float x = r.Position.X, y = r.Position.Y, h = r.Size.Y;
        var cut = new Rect2(x, y, 120, h);
        DrawStyleBox(CutBox, cut);
        const float strut = 28f, subH = 16f;
        // The cut number takes whatever height is left after the label strut, two sub lines and a
        // 16 px margin, clamped to 24–50. At h=120 it gets 44; at h=80 the result of 4 is clamped
        // to 24.
        int big = (int)Math.Clamp(h - strut - 2 * subH - 16, 24, 50);
        // This centers the strut, number and sub lines; at h=120 with big=44 the stack starts 8 px
        // down.
        float start = y + MathF.Round((h - (strut + big + 2 * subH)) / 2f);
        CalDraw.Text(this, KF, 12, "CORTE DE", x + 10, start, 14, CalDraw.Red);
        CalDraw.Text(this, KF, 12, "POSTEMPORADA", x + 10, start + 14, 14, CalDraw.Red);
        CalDraw.Text(this, BigF, big, _cut, x + 10, start + strut, big, CalDraw.Red);
        CalDraw.Text(this, SubF, 15, _cut1, x + 10, start + strut + big, 16, CalDraw.Ink);
        CalDraw.Text(this, SubF, 15, _cut2, x + 10, start + strut + big + 16, 16, CalDraw.Ink2);

        float left = x + 120 + 14, width = r.End.X - left;
        // Flooring keeps rows on whole pixels, leaving up to 3 px spare at the bottom.
        float rowH = MathF.Floor(h / 4);
        const float valX = 88;
        for (int i = 0; i < 4; ++i)
        {
            float ty2 = y + i * rowH;
            // Rules go only between rows; the 0.5 offset centers the 1 px line on a pixel row.
            if (i > 0)
                DrawLine(new Vector2(left, ty2 + .5f), new Vector2(left + width, ty2 + .5f),
                    CalDraw.Rule, 1, false);
            var (label, value, sub) = _tiles[i];
            if (label is null) continue;
            CalDraw.Text(this, KF, 12, label, left, ty2 + 1, rowH, CalDraw.Ink);
            CalDraw.Text(this, BigF, ListValSize, value, left + valX, ty2, rowH, CalDraw.Ink);
            CalDraw.Text(this, SubF, 15, sub, left + valX + _listValW, ty2 + 1, rowH, CalDraw.Ink2);
        }
    }
}
