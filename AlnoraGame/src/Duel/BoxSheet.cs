/*
 * Draws the scoresheet for the game in progress as a panel over the duel: a line score at the top,
 * then one column per team with a batting table and a pitching table. Refresh copies a PaRequest
 * into two Side holders (away and home) as ready-made strings, records which batter and pitcher
 * rows are current, recomputes the height and queues a redraw. _Draw only reads those strings and
 * the layout constants. Until Refresh runs, the sides hold empty strings and the control starts
 * hidden.
 */
using System.Collections.Generic;
using Godot;
using static Godot.HorizontalAlignment;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// La planilla del juego en curso, abierta sobre el duelo: línea de anotación arriba y, por
/// equipo, la tabla de bateadores y la de lanzadores. BodySemi para los nombres, Mono para el resto.
/// </summary>
public partial class BoxSheet : Control
{
    /// <summary>
    /// W and H are the full panel size; the height actually used (_h) is capped at H.
    /// </summary>
    public const float W = 1180, H = 736;
    private const float Pad = 16, Bar = 30;
    // Línea de anotación: borde superior a 46, dos filas de 30, cabecera de 22, marca a la
    // izquierda, las entradas y los totales al cierre.
    private const float LsY = 46, LsRow = 30, LsHead = 22, LsLogo = 80, LsInn = 34, LsTot = 44;
    /// <summary>
    /// Two equal columns with Pad at each outer edge and one Pad between them: (1180 - 48) / 2 =
    /// 566.
    /// </summary>
    private static readonly float ColW = (W - 2 * Pad - Pad) / 2;
    private const float ColY = 172, Row = 22;
    /// <summary>
    /// Batting rows beyond this count are not drawn; MaxPit does the same for pitchers.
    /// </summary>
    private const float MaxBat = 15;
    private const float MaxPit = 8;
    private const float NameW = 168, NumW = 40;
    /// <summary>
    /// Each header is paired by index with its x offset in the column. Names start at 8 and are
    /// fitted to NameW, so they end by 176, before the next column at 182.
    /// </summary>
    private static readonly string[] BatH = { "Bateador", "POS", "VB", "C", "H", "CI", "BB", "K", "HR", "E" };
    private static readonly string[] PitH = { "Lanzador", "EL", "H", "C", "CL", "BB", "K", "HR", "LZ" };
    private static readonly float[] BatX = { 8, 182, 226, 266, 306, 346, 386, 426, 466, 506 };
    private static readonly float[] PitX = { 8, 182, 230, 270, 310, 350, 390, 430, 470 };

    private readonly Side _away = new(), _home = new();
    private string _title = "";
    private string _hint = "Tab / Esc · volver al duelo";
    /// <summary>
    /// A value of -1 keeps the inning highlight off, because _Draw needs at least inning 1.
    /// </summary>
    private int _innings = 9, _curInn = -1;   // la entrada a la que pasa este lanzamiento
    private bool _curBottom;                  // resalta en la línea de ESA mitad, no en las dos
    private float _h = H;

    /// <param name="away">Visita (banda arriba) y local: de ellos se toma la marca.</param>
    public BoxSheet(Team away, Team home)
    {
        // Stop makes the panel take mouse input instead of passing it to the controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        _away.Logo = Art.Logo(away.Abbr);
        _home.Logo = Art.Logo(home.Abbr);
        Visible = false;
    }

    /// <summary>
    /// Vuelca en la planilla el estado del turno en curso y ajusta el alto a las filas.
    /// </summary>
    public void Refresh(PaRequest r, League league)
    {
        _title = "ANOTACIÓN · " + DuelScreenText.Inning(r.Inning, r.Bottom).ToUpperInvariant();
        _curInn = r.Inning;
        _curBottom = r.Bottom;
        // The sheet always shows at least nine inning columns and grows for extra innings; 11
        // recorded innings give 11 columns.
        _innings = System.Math.Max(9, System.Math.Max(r.AwayBox.LineScore.Count, r.HomeBox.LineScore.Count));
        Fill(_away, r.Away, r.AwayBox, r.AwayRuns, r, league);
        Fill(_home, r.Home, r.HomeBox, r.HomeRuns, r, league);
        // Both teams use the larger count so the two columns line up; the pitching tables then
        // start at the same height.
        int rows = (int)System.Math.Min(MaxBat, System.Math.Max(_away.Bat.Count, _home.Bat.Count));
        int prows = (int)System.Math.Min(MaxPit, System.Math.Max(_away.Pit.Count, _home.Pit.Count));
        // This mirrors the vertical steps in _Draw and Table. With 12 batters and 5 pitchers: 172
        // + 14 + 22 + 264 + 14 + 22 + 110 + 16 + 4 = 638. With 15 and 8 the sum reaches 770, which
        // is capped at 736.
        _h = System.Math.Min(H, ColY + 14 + Row + rows * Row + 14 + Row + prows * Row + Pad + 4);
        Size = new Vector2(W, _h);
        QueueRedraw();
    }

    /// <summary>
    /// Las filas de un equipo: bateadores, lanzadores, la línea por entradas y los totales.
    /// </summary>
    private static void Fill(Side s, Team t, BoxTeam box, int runs, PaRequest r, League league)
    {
        // The name shows a dash when there is no league or the id is not among its players.
        string Name(int id) => league is not null && league.Players.TryGetValue(id, out Player p) ? p.ShortName : "—";
        s.Title = t.Province.ToUpperInvariant();
        Font f = Fonts.BodySemi;
        // The current indexes reset to -1, so nothing is highlighted unless this pass finds the
        // player.
        s.Bat.Clear(); s.Pit.Clear(); s.Line.Clear(); s.BatNow = s.PitNow = -1;
        int hits = 0;
        foreach (var b in box.Batters)
        {
            var l = b.Line;
            hits += l.H;
            // This matches only when the team is on offense. The count before Add is the index
            // this row will get.
            if (r.Offense.Id == t.Id && b.PlayerId == r.Batter.Id) s.BatNow = s.Bat.Count;
            // Substitutes get an indented prefix. The name is fitted at size 14, the same size and
            // font Table uses to draw column 0.
            s.Bat.Add(new[] { Fit(f, (b.SubFor != 0 ? "  · " : "") + Name(b.PlayerId), 14, NameW),
                PositionInfo.Abbr(b.Position), $"{l.AB}", $"{l.R}", $"{l.H}", $"{l.RBI}",
                $"{l.BB}", $"{l.SO}", $"{l.HR}", $"{l.E}" });
        }
        foreach (var p in box.Pitchers)
        {
            var l = p.Line;
            if (r.Defense.Id == t.Id && p.PlayerId == r.Pitcher.Id) s.PitNow = s.Pit.Count;
            s.Pit.Add(new[] { Fit(f, Name(p.PlayerId), 14, NameW), l.IPDisplay,
                $"{l.H}", $"{l.R}", $"{l.ER}", $"{l.BB}", $"{l.SO}", $"{l.HR}", $"{l.Pitches}" });
        }
        // Innings with no entry yet stay blank, because _Draw only writes the cells that exist.
        foreach (int x in box.LineScore) s.Line.Add($"{x}");
        // Hits are the sum of the batter lines; runs come from the request, not from the box.
        s.R = $"{runs}"; s.Hits = $"{hits}"; s.E = $"{box.Errors}";
    }

    /// <summary>El texto en una línea: si no cabe en el ancho, se recorta con «…».</summary>
    private static string Fit(Font f, string s, int size, float w)
    {
        // If the text does not fit, it is cut one character at a time from the end, trailing
        // spaces are trimmed and "…" is added, until it fits. The shortest cut tried keeps two
        // characters; after that, one character plus "…" is returned even if it is still too wide.
        if (f.GetStringSize(s, Left, -1f, size).X <= w) return s;
        for (int i = s.Length - 1; i > 1; i--)
        {
            string e = s[..i].TrimEnd() + "…";
            if (f.GetStringSize(e, Left, -1f, size).X <= w) return e;
        }
        return s[..1] + "…";
    }

    public override void _Draw()
    {
        Font mono = Fonts.Mono, monoS = Fonts.MonoSemi, display = Fonts.Display;
        // Sombra a la derecha y abajo.
        DrawRect(new Rect2(5, 5, W, _h), DuelArt.Ink);
        DrawRect(new Rect2(0, 0, W, _h), DuelArt.Ink);
        DrawRect(new Rect2(3, 3, W - 6, _h - 6), DuelArt.Cream);
        DrawRect(new Rect2(3, 3, W - 6, Bar - 3), DuelArt.Ink);   // banda negra
        DrawString(monoS, new Vector2(Pad, Bar / 2f + 6), _title, Left, -1, 13, DuelArt.Cream);
        // The box starts at W/2 and is 574 wide, so the right-aligned hint ends at 1164, which is
        // W - Pad.
        DrawString(mono, new Vector2(W / 2f, Bar / 2f + 6), _hint, Right, 574, 12, DuelArt.Cream);
        // This centers the line score. With 9 innings the width is 80 + 306 + 132 = 518, so lsx =
        // 331, ex = 411 and tx = 717.
        float lsx = (W - LsLogo - _innings * LsInn - 3 * LsTot) / 2f, ex = lsx + LsLogo,
            tx = ex + _innings * LsInn;
        for (int i = 0; i < _innings; i++)
            DrawString(mono, new Vector2(ex + i * LsInn, LsY + LsHead - 6), $"{i + 1}", Center, LsInn, 12, DuelArt.Soft);
        string[] rh = { "C", "H", "E" };
        for (int i = 0; i < 3; i++)
            DrawString(monoS, new Vector2(tx + i * LsTot, LsY + LsHead - 6), rh[i], Center, LsTot, 12, DuelArt.Soft);
        DrawLine(new Vector2(lsx, LsY + LsHead), new Vector2(tx + 3 * LsTot, LsY + LsHead), DuelArt.Ink, 2);
        for (int k = 0; k < 2; k++)
        {
            Side s = k == 0 ? _away : _home;
            float y = LsY + LsHead + k * LsRow;
            if (k == 1) DrawRect(new Rect2(lsx, y, tx + 3 * LsTot - lsx, LsRow), Palette.RowAlt);
            Texture2D logo = s.Logo;
            if (logo is not null)
            {
                // The logo is scaled to the row height minus 6, keeping its aspect ratio. If that
                // makes it wider than 68, it is scaled to that width instead.
                float lh = LsRow - 6, lw = lh * logo.GetWidth() / logo.GetHeight();
                if (lw > LsLogo - 12) { lw = LsLogo - 12; lh = lw * logo.GetHeight() / logo.GetWidth(); }
                DrawTextureRect(logo, new Rect2(lsx + (LsLogo - 12 - lw) / 2, y + (LsRow - lh) / 2, lw, lh), false);
            }
            bool bot = k == 1;
            // Only the row of the half being played is marked. An inning outside the drawn columns
            // gets no mark.
            if (bot == _curBottom && _curInn >= 1 && _curInn <= _innings)
                DrawRect(new Rect2(ex + (_curInn - 1) * LsInn + 2, y + 2, LsInn - 4, LsRow - 4), Palette.Highlight);
            for (int i = 0; i < _innings; i++)
                if (i < s.Line.Count) DrawString(mono, new Vector2(ex + i * LsInn, y + LsRow - 10), s.Line[i], Center, LsInn, 15, DuelArt.Ink);
            DrawLine(new Vector2(tx, y), new Vector2(tx, y + LsRow), DuelArt.Ink, 2);
            DrawString(monoS, new Vector2(tx, y + LsRow - 10), s.R, Center, LsTot, 16, DuelArt.Ink);
            DrawString(mono, new Vector2(tx + LsTot, y + LsRow - 10), s.Hits, Center, LsTot, 15, DuelArt.Ink);
            DrawString(mono, new Vector2(tx + 2 * LsTot, y + LsRow - 10), s.E, Center, LsTot, 15, DuelArt.Ink);
        }
        int rows = (int)System.Math.Min(MaxBat, System.Math.Max(_away.Bat.Count, _home.Bat.Count));
        int prows = (int)System.Math.Min(MaxPit, System.Math.Max(_away.Pit.Count, _home.Pit.Count));
        for (int c = 0; c < 2; c++)
        {
            Side s = c == 0 ? _away : _home;
            float cx = Pad + c * (ColW + Pad);
            DrawString(display, new Vector2(cx, ColY + 4), s.Title, Left, ColW, 24, DuelArt.Ink);
            float y = ColY + 14;
            // Batters have two left-aligned text columns (name and position); pitchers have one.
            y = Table(cx, y, BatH, BatX, s.Bat, s.BatNow, rows, textCols: 2);
            Table(cx, y + 14, PitH, PitX, s.Pit, s.PitNow, prows, textCols: 1);
        }
    }

    /// <summary>
    /// Una cabecera y sus filas, las del que lanza como las del que bate.
    /// </summary>
    private float Table(float cx, float y, string[] head, float[] xs, List<string[]> rows, int now, int count, int textCols)
    {
        Font mono = Fonts.Mono, monoS = Fonts.MonoSemi, f = Fonts.BodySemi;
        for (int i = 0; i < head.Length; i++)
        {
            // Text columns are left-aligned from their x. Number columns are right-aligned inside
            // a 40-wide box that starts at that x.
            bool left = i < textCols;
            DrawString(monoS, new Vector2(cx + xs[i], y + 15), head[i],
                left ? Left : Right, left ? -1 : NumW, 11, DuelArt.Soft);
        }
        y += Row;
        DrawLine(new Vector2(cx, y), new Vector2(cx + ColW, y), DuelArt.Ink, 2);
        for (int i = 0; i < count; i++)
        {
            float ry = y + i * Row;
            // The current-player highlight replaces the stripe. Rows are striped up to count even
            // past this team's list, so the shorter team shows blank rows.
            if (i == now)
                DrawRect(new Rect2(cx, ry, ColW, Row), Palette.Highlight); // el jugador en turno
            else if (i % 2 == 1)
                DrawRect(new Rect2(cx, ry, ColW, Row), Palette.RowAlt);
            if (i >= rows.Count) continue;
            string[] row = rows[i];
            for (int j = 0; j < row.Length && j < xs.Length; j++)
            {
                if (j == 0)
                    DrawString(f, new Vector2(cx + xs[j], ry + 16), row[j], Left, -1, 14, DuelArt.Ink);
                else if (j < textCols)
                    DrawString(mono, new Vector2(cx + xs[j], ry + 16), row[j], Left, -1, 12, DuelArt.Soft);
                else
                    DrawString(i == now ? monoS : mono, new Vector2(cx + xs[j], ry + 16), row[j],
                        Right, NumW, 13, DuelArt.Ink);
            }
        }
        // The return value is the y just below the last row, which the caller uses to place the
        // next table.
        return y + count * Row;
    }

    /// <summary>
    /// Holds one team's ready-made strings. BatNow and PitNow index into Bat and Pit, or are -1
    /// when no row is current.
    /// </summary>
    private sealed class Side
    {
        public Texture2D Logo;
        public string Title = "";
        public readonly List<string[]> Bat = new();
        public readonly List<string[]> Pit = new();
        public int BatNow = -1, PitNow = -1;
        public readonly List<string> Line = new();
        public string R = "", Hits = "", E = "";
    }
}
