using System;
using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Tu juego en la lámina de la jornada: el marcador grande, la línea por entradas que se
/// escribe entrada a entrada después de caer la tarjeta, y las notas del juego (ganador,
/// perdedor, jonrón o salvado).
/// </summary>
internal partial class MineCell : LandingCell
{
    public const float H = 132f;
    const float ScoreW = 300f, NotesW = 262f, ColW = 30f;

    PlateGame? _g;
    Texture2D? _away, _home;
    string _tab = "";
    float _tabW;
    /// <summary>Columnas de la línea ya escritas (entradas y luego C, H, E).</summary>
    int _written = -1;

    public MineCell() { CustomMinimumSize = new Vector2(0, H); SizeFlagsHorizontal = SizeFlags.ExpandFill; Visible = false; }

    public void Set(PlateGame? g)
    {
        _g = g;
        GameId = g?.GameId ?? 0;
        Visible = g != null;
        if (g == null) return;
        _away = SimInk.CachedLogo(g.AwayAbbr); _home = SimInk.CachedLogo(g.HomeAbbr);
        _tab = g.Live ? "TU JUEGO · JUGADO EN VIVO" : "TU JUEGO · FINAL";
        _tabW = SimInk.Width(Fonts.Display, 13, _tab) + 18;
        _written = -1;
        Reset();
    }

    public void Relogo()
    {
        if (_g == null) return;
        _away ??= SimInk.CachedLogo(_g.AwayAbbr); _home ??= SimInk.CachedLogo(_g.HomeAbbr);
        Pend.QueueRedraw(); Card.QueueRedraw();
    }

    /// <summary>La escritura de la línea a progreso <paramref name="p"/>: por debajo de 0 nada,
    /// en 1 la línea entera con carreras, hits y errores.</summary>
    public void Write(float p)
    {
        if (_g == null) return;
        int cols = _g.AwayLine.Length + 3;
        // Before the card has landed p is negative and nothing is written yet.
        int n = p <= 0 ? 0 : Math.Min(cols, (int)MathF.Ceiling(Math.Clamp(p, 0, 1) * cols));
        if (n == _written) return;
        _written = n;
        Card.QueueRedraw();
    }

    void Score(CanvasItem l, PlateGame? g, float a)
    {
        float x = 20;
        var muted = new Color(Palette.Paper, a);
        // Two rows, away on top: logo, abbreviation and the runs, the loser dimmed.
        for (int row = 0; row < 2; row++)
        {
            float cy = 52 + row * 46;
            var logo = row == 0 ? _away : _home;
            string abbr = row == 0 ? _g!.AwayAbbr : _g!.HomeAbbr;
            if (logo != null) SimInk.Logo(l, logo, new Rect2(x, cy - 20, 52, 40), a);
            SimInk.Text(l, Fonts.Display, 24, x + 62, cy, abbr, g == null ? muted : Palette.Ink);
            string runs = g == null ? "·" : row == 0 ? g.AwayRunsText : g.HomeRunsText;
            bool lost = g != null && (row == 0 ? g.AwayRuns < g.HomeRuns : g.HomeRuns < g.AwayRuns);
            SimInk.Text(l, Fonts.Display, 44, x + 120, cy, runs, g == null ? muted : Palette.Ink with { A = lost ? SimInk.Lo : 1 }, 90, HorizontalAlignment.Right);
        }
    }

    protected override void DrawPending(PaintLayer l)
    {
        if (_g == null) return;
        SimInk.Dashed(l, new Rect2(0, 0, Size.X, H), SimInk.PendLineMine);
        Score(l, null, .35f);
    }

    protected override void DrawCard(PaintLayer l)
    {
        var g = _g; if (g == null) return;
        float w = Size.X;
        l.DrawStyleBox(SimInk.ShadowBig, new Rect2(5, 5, w, H));
        l.DrawStyleBox(SimInk.CardBig, new Rect2(0, 0, w, H));
        Score(l, g, 1);
        Line(l, g, ScoreW, w - ScoreW - NotesW - 24);
        Notes(l, g, w - NotesW - 14);
        SimInk.Tab(l, 14, -12, _tab, 13, _tabW, 24);
        SimInk.Text(l, Fonts.Mono, 10, 14, H - 12, g.Venue, Palette.InkSoft, w - 28, HorizontalAlignment.Right);
    }

    /// <summary>La línea por entradas en su hueco: cabecera, visitante y local; sólo las
    /// columnas ya escritas.</summary>
    void Line(CanvasItem l, PlateGame g, float x0, float room)
    {
        int inn = g.AwayLine.Length;
        // Columns shrink when extra innings don't fit the room between score and notes.
        float cw = Math.Min(ColW, room / Math.Max(1, inn + 3));
        l.DrawLine(new Vector2(x0 - 12, 22), new Vector2(x0 - 12, H - 26), SimInk.Rule, 2);
        for (int c = 0; c < inn + 3 && c < Math.Max(0, _written); c++)
        {
            float x = x0 + c * cw + (c >= inn ? 10 : 0);
            bool tot = c >= inn;
            string head = tot ? (c - inn) switch { 0 => "C", 1 => "H", _ => "E" } : (c + 1).ToString();
            string a = tot ? (c - inn) switch { 0 => g.AwayRunsText, 1 => g.AwayH, _ => g.AwayE } : g.AwayLine[c];
            string h = tot ? (c - inn) switch { 0 => g.HomeRunsText, 1 => g.HomeH, _ => g.HomeE } : g.HomeLine[c];
            var font = tot ? Fonts.MonoSemi : Fonts.Mono;
            SimInk.Text(l, Fonts.MonoSemi, 10, x, 30, head, tot ? Palette.Red : Palette.InkSoft, cw, HorizontalAlignment.Center);
            SimInk.Text(l, font, 15, x, 52, a, Palette.Ink, cw, HorizontalAlignment.Center);
            SimInk.Text(l, font, 15, x, 98, h, Palette.Ink, cw, HorizontalAlignment.Center);
        }
    }

    void Notes(CanvasItem l, PlateGame g, float nx)
    {
        // At most three notes, centred on the card as in the corner's mini cell.
        int n = Math.Min(3, g.Notes.Length);
        float ny = 66 - n * 11f;
        for (int i = 0; i < n; i++)
        {
            float cy = ny + 22 * (i + .5f);
            var (tag, name, meta) = g.Notes[i];
            SimInk.Text(l, Fonts.MonoSemi, 12, nx, cy, tag, Palette.Red);
            SimInk.Text(l, Fonts.DisplayBold, 17, nx + 30, cy, name, Palette.Ink);
            SimInk.Text(l, Fonts.Mono, 12, nx, cy, meta, Palette.InkSoft, NotesW, HorizontalAlignment.Right);
        }
    }
}
