/*
 * Draws a fixed-height landing cell for the player's own game: two team logos around the run
 * totals, up to three notes on the right and a labelled tab. Set stores the game and caches its
 * logos and tab label, and both draw layers use that state. The pending layer and the card share
 * Score, which fades or fills the numbers.
 */
using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

internal partial class MiniMineCell : LandingCell
{
    public const float H = 80f;

    PlateGame? _g;
    Texture2D? _away, _home;
    float _tabW;
    string _tab = "";

    public MiniMineCell() { CustomMinimumSize = new Vector2(0, H); SizeFlagsHorizontal = SizeFlags.ExpandFill; }

    /// <summary>
    /// A null game hides the cell and sets GameId to 0, and the draw methods then return early.
    /// </summary>
    public void Set(PlateGame? g)
    {
        _g = g;
        GameId = g?.GameId ?? 0;
        Visible = g != null;
        if (g == null) return;
        _away = SimInk.CachedLogo(g.AwayAbbr); _home = SimInk.CachedLogo(g.HomeAbbr);
        _tab = g.Live ? "TU JUEGO · JUGADO EN VIVO" : "TU JUEGO · FINAL";
        // The tab's width is measured once here, padded by 16, and reused by DrawCard.
        _tabW = SimInk.Width(Fonts.Display, 12, _tab) + 16;
        Reset();
    }

    public void Relogo()
    {
        if (_g == null) return;
        // Only logos that are still null are looked up again, then both layers redraw.
        _away ??= SimInk.CachedLogo(_g.AwayAbbr); _home ??= SimInk.CachedLogo(_g.HomeAbbr);
        Pend.QueueRedraw(); Card.QueueRedraw();
    }

    protected override void DrawPending(PaintLayer l)
    {
        if (_g == null) return;
        SimInk.Dashed(l, new Rect2(0, 0, Size.X, H), SimInk.PendLineMine);
        // With no game, dots take the place of the runs, drawn at 0.35 alpha.
        Score(l, null, .35f);
    }

    void Score(CanvasItem l, PlateGame? g, float a)
    {
        float y = 43f, x = 14;
        // On a tie wAway is false, so the home runs draw at full alpha and the away runs at 0.48.
        bool wAway = g != null && g.AwayRuns > g.HomeRuns;
        var muted = new Color(Palette.Paper, a);
        SimInk.Logo(l, _away!, new Rect2(x, y - 24, 56, 48), a);
        x += 62;
        SimInk.Text(l, Fonts.Display, 46, x, y, g?.AwayRunsText ?? "·", g == null ? muted : Palette.Ink with { A = wAway ? 1 : .48f }, 44f, HorizontalAlignment.Center);
        x += 50;
        SimInk.Text(l, Fonts.Display, 46, x, y, g?.HomeRunsText ?? "·", g == null ? muted : Palette.Ink with { A = wAway ? .48f : 1 }, 44f, HorizontalAlignment.Center);
        x += 50;
        SimInk.Logo(l, _home!, new Rect2(x, y - 24, 56, 48), a);
    }

    protected override void DrawCard(PaintLayer l)
    {
        var g = _g; if (g == null) return;
        float w = Size.X, y = 43;
        l.DrawStyleBox(SimInk.Shadow, new Rect2(4, 4, w, H));
        l.DrawStyleBox(SimInk.Card, new Rect2(0, 0, w, H));
        Score(l, g, 1);
        int n = System.Math.Min(3, g.Notes.Length);
        // The rows are 19 apart and centred on y=43: with three notes ny is 14.5, so the rows fall
        // at 24, 43 and 62.
        float nx = w - 262, ny = y - n * 9.5f;
        for (int i = 0; i < n; i++)
        {
            float cy = ny + 19 * (i + .5f);
            var (inn, body, meta) = g.Notes[i];
            SimInk.Text(l, Fonts.MonoSemi, 11, nx, cy, inn, Palette.Red);
            SimInk.Text(l, Fonts.DisplayBold, 15, nx + 26, cy, body, Palette.Ink);
            // The meta text is right-aligned in a box 250 wide that starts at nx, so it ends 12
            // from the right edge.
            SimInk.Text(l, Fonts.Mono, 11, nx, cy, meta, Palette.InkSoft, 250, HorizontalAlignment.Right);
        }
        SimInk.Tab(l, 12, -12, _tab, 12, _tabW, 22);
    }
}
