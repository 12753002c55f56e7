/*
 * Renders a card with the state of a series and a side-by-side comparison of the two teams, with
 * team logos and player names that act as links. Set builds the header (a large number and two
 * labels) from the schedule head-to-head and the series. It also fills a 5-row by 2-column cell
 * table through Column. Prepare measures the cell text and registers the link hit areas in _links,
 * using the same layout that DrawContent paints. Set must run before any cell is drawn, and
 * Prepare runs again on every resize.
 */
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Apartado 4 del dorso — estado de la serie: número grande, contexto, "serie
/// clave" sellado si el rival compite codo con codo, y la comparativa de los
/// dos equipos en columnas de escaparate con actualizaciones en vivo.
/// </summary>
internal sealed partial class CalSerieCard : CalTicket
{
    private static readonly string[] Keys = ["RACHA", "ÚLT. 10", "SEDE", "CALIENTE", "BAJA"];
    private static readonly Font BigF = CalDraw.BC8;
    private static readonly Font K1F = CalDraw.Sp(CalDraw.M6), K2F = CalDraw.B5;
    private static readonly Font ClaveF = CalDraw.Sp(CalDraw.BC8, 2), KeyF = CalDraw.Sp(CalDraw.M6);
    private static readonly Font ValF = CalDraw.BC7, SmallF = CalDraw.M6;

    /// <summary>
    /// Builds the "SERIE CLAVE" stamp frame: a transparent fill with a red 3 px border and rounded
    /// corners.
    /// </summary>
    private static StyleBoxFlat NewStamp()
    {
        var s = new StyleBoxFlat { BgColor = CalDraw.Clear, BorderColor = CalDraw.Red, AntiAliasing = true };
        s.SetBorderWidthAll(3);
        s.SetCornerRadiusAll(3);
        return s;
    }

    /// <summary>Valor + sufijo medidos una sola vez, en Prepare: nada de
    /// fuentes en _Draw.</summary>
    private struct Cell
    {
        public string V, S, Shown;
        public Color C;
        public float VW, SW;
        public int Pid;
    }

    private string _big = "1.º", _k1 = "", _k2 = "";
    private bool _clave;
    private Texture2D _aLogo, _hLogo;
    private float _bigW;
    private readonly StyleBoxFlat _stamp = NewStamp();
    /// <summary>
    /// Rows follow Keys (streak, last 10, venue record, hot player, injury). Column 0 is the left
    /// team and column 1 the right team.
    /// </summary>
    private readonly Cell[,] _cells = new Cell[5, 2];
    private int _aId, _hId;
    private float _colW;
    /// <summary>
    /// Six link slots: 0 and 1 are the logos, and 2 to 5 are the player names in rows 3 and 4.
    /// </summary>
    private readonly CalLinks _links = new(6);

    public CalSerieCard() : base("ESTA SERIE")
    {
        Resized += Prepare;
        MouseFilter = MouseFilterEnum.Pass; // recibe el mouse; el Cuaderno pasa de largo
        // Moving to null clears the hover when the pointer leaves the card.
        MouseExited += () => { if (_links.Move(this, null)) QueueRedraw(); };
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            // Redraws only when Move returns true, so plain motion over the card does not repaint
            // it.
            if (_links.Move(this, mm.Position)) QueueRedraw();
            return;
        }
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb) return;
        // The click is consumed only when it lands on a link, so other clicks keep propagating.
        if (_links.Click(mb.Position)) AcceptEvent();
    }

    public void Set(CalendarData d, CalSeries s)
    {
        var h2h = SeasonOutlook.HeadToHead(d.C.State.Schedule, d.Me, s.OppId);
        int mw = h2h.W, rw = h2h.L;
        // True when every head-to-head game so far belongs to this series. For example, h2h 2-1
        // with series 2-1 shows "1.º", while h2h 5-3 with series 1-0 shows "5-3".
        bool bo7 = mw + rw == s.W + s.L && !s.Playoff;
        if (s.Playoff) { _big = $"{s.W}-{s.L}"; _k1 = "SERIE DE PLAYOFF"; _k2 = "al mejor de 7"; }
        else if (bo7) { _big = "1.º"; _k1 = "PRIMER CRUCE"; _k2 = "del año ante este rival"; }
        else { _big = $"{mw}-{rw}"; _k1 = "SERIE PARTICULAR"; _k2 = "tu cara a cara del año"; }
        _bigW = CalDraw.W(BigF, 40, _big);
        // The stamp appears only for an unfinished, non-playoff series against a key rival.
        _clave = !s.Playoff && !s.Done && d.KeyRivals.Contains(s.OppId);

        var l = d.Lines[s.LeftId];  // el LOCAL, marca
        var r = d.Lines[s.RightId]; // la VISITA, acento
        _aLogo = Art.Logo(d.C.League.Team(s.LeftId).Abbr);
        _hLogo = Art.Logo(d.C.League.Team(s.RightId).Abbr);
        _aId = s.LeftId;
        _hId = s.RightId;
        Column(d, l, 0, false);
        Column(d, r, 1, true);
        QueueRedraw();
    }

    private void Column(CalendarData d, CalTeamLine t, int col, bool isHome)
    {
        _cells[0, col] = new Cell
        {
            V = t.Streak, S = "",
            C = t.Streak == "-" ? CalDraw.Ink : t.StreakWin ? CalDraw.Green : CalDraw.Red,
        };
        _cells[1, col] = new Cell { V = t.L10, S = "", C = CalDraw.Ink };
        _cells[2, col] = new Cell { V = isHome ? t.HomeRec : t.AwayRec, S = isHome ? "en casa" : "fuera", C = CalDraw.Ink };
        _cells[3, col] = t.HotName.Length > 0
            ? new Cell { V = t.HotName, S = t.HotAvg, C = CalDraw.Ink, Pid = t.HotId }
            : new Cell { V = "—", S = "", C = CalDraw.Ink, Pid = -1 };
        _cells[4, col] = t.InjName.Length > 0
            ? new Cell { V = t.InjName, S = t.InjBack, C = CalDraw.Red, Pid = t.InjId }
            : new Cell { V = "—", S = "", C = CalDraw.Ink, Pid = -1 };
        // Prepare runs after each column, so it runs twice per Set. On the first pass, the right
        // column may still hold the previous or empty cells.
        Prepare();
    }

    private void Prepare()
    {
        // Matches the width of Inner (Size.X - Shadow - 30) minus the label gutter and gap. For
        // example, a width of 400 gives (400-4-30-80-24)/2 = 131, so lx = 107 and rx = 250.
        _colW = (Size.X - Shadow - 30 - 80 - 24) / 2;
        float lx = 15 + 92, rx = lx + _colW + 12;
        // Equals the ly of DrawContent, so hit rectangles line up with the drawn logos and rows.
        float rule = TabRoom + 15 + 56; // solapa + marco + cabecera
        for (int r = 0; r < 5; r++)
            for (int c = 0; c < 2; c++)
            {
                ref var cell = ref _cells[r, c];
                // Cells stay default, with a null V, until Set fills them.
                if (cell.V == null) continue;
                // The extra 4 px is the same gap CellDraw leaves before the suffix.
                cell.SW = cell.S.Length > 0 ? CalDraw.W(SmallF, 12, cell.S) + 4 : 0;
                // The value is truncated to whatever the suffix leaves free, but never to less
                // than 20 px.
                cell.Shown = CalDraw.Ellipsis(ValF, 18, cell.V, Mathf.Max(20, _colW - cell.SW));
                cell.VW = CalDraw.W(ValF, 18, cell.Shown);
            }
        if (_aLogo != null) _links.Set(0, Art.FitRect(_aLogo, new Rect2(lx, rule + 2, 44, 28)), CardRef.Team(_aId));
        else _links.Clear(0);
        if (_hLogo != null) _links.Set(1, Art.FitRect(_hLogo, new Rect2(rx, rule + 2, 44, 28)), CardRef.Team(_hId));
        else _links.Clear(1);
        for (int r = 3; r < 5; r++)
            for (int c = 0; c < 2; c++)
            {
                var cell = _cells[r, c];
                float y = rule + 32 + r * 28 + 2;
                // Rows 3 and 4 map to slots 2 to 5. A null target, for a "—" cell or an unfilled
                // cell, leaves that slot without a link.
                _links.SetText(2 + (r - 3) * 2 + c, c == 0 ? lx : rx, y, 24,
                    cell.VW, 18, cell.Shown != null && cell.Pid >= 0 ? CardRef.Player(cell.Pid) : null);
            }
    }

    protected override void DrawContent(Rect2 r)
    {
        float x = r.Position.X, y = r.Position.Y, w = r.Size.X;
        const float TopH = 44, Cell = 28;

        CalDraw.Text(this, BigF, 40, _big, x, y, TopH, CalDraw.Ink);
        float rightEdge = x + _bigW + 12;
        CalDraw.Text(this, K1F, 12, _k1, rightEdge, y + 4, 16, CalDraw.Ink);
        CalDraw.Text(this, K2F, 15, _k2, rightEdge, y + 4 + 16 + 2, 18, CalDraw.Ink2);
        if (_clave)
        {
            float qw = CalDraw.W(ClaveF, 15, "SERIE CLAVE") + 16;
            // Rotates slightly about the stamp centre near the top-right corner, so the rectangle
            // and text below use local coordinates.
            DrawSetTransform(new Vector2(x + w - qw / 2 - 4, y + 22), -0.06981317f);
            DrawStyleBox(_stamp, new Rect2(-qw / 2, -12, qw, 24));
            CalDraw.Text(this, ClaveF, 15, "SERIE CLAVE", -qw / 2, -11, 23, CalDraw.Red, HorizontalAlignment.Center, qw);
            // Resets the transform so the rule and the rows are not drawn tilted.
            DrawSetTransform(Vector2.Zero);
        }
        float rule = y + 51;
        DrawLine(new Vector2(x, rule), new Vector2(x + w, rule), CalDraw.Ink, 2);

        _colW = (w - 80 - 24) / 2;
        float lx = x + 92;
        float rx = lx + _colW + 12;
        float ly = y + 56; // aire entre la regla y los escudos: el papel no es una pared
        CalDraw.Logo(this, _aLogo, new Rect2(lx, ly + 2, 44, 28));
        CalDraw.Logo(this, _hLogo, new Rect2(rx, ly + 2, 44, 28));
        float yy = ly + 32;
        for (int i2 = 0; i2 < 5; i2++)
        {
            DrawLine(new Vector2(x, yy + 0.5f), new Vector2(x + w, yy + 0.5f), CalDraw.Rule, 1);
            CalDraw.Text(this, KeyF, 12, Keys[i2], x, yy, Cell, CalDraw.Ink);
            // Hover recoloring applies only to the link rows, using the same slot formula as
            // Prepare.
            CellDraw(in _cells[i2, 0], lx, yy, i2 >= 3 && _links.IsHover(2 + (i2 - 3) * 2));
            CellDraw(in _cells[i2, 1], rx, yy, i2 >= 3 && _links.IsHover(3 + (i2 - 3) * 2));
            yy += Cell;
        }
        // Por encima de las celdas: el hover del link manda la mano, igual que el eco.
        _links.DrawHover(this);
    }

    private void CellDraw(in Cell c, float x, float y, bool hover)
    {
        // Skips cells that Set has not filled yet.
        if (c.Shown == null) return;
        CalDraw.Text(this, ValF, 18, c.Shown, x, y + 2, 24, hover ? CalDraw.Red : c.C);
        if (c.SW > 0)
            CalDraw.Text(this, SmallF, 12, c.S, x + c.VW + 4, y + 4, 24, CalDraw.Ink2);
    }
}
