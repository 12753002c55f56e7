/*
 * Draws the season chart of games over .500 against jornada, with the area between the line and
 * .500 shaded, the pace and expected projections, a red cut line, right-edge labels, a sliding
 * highlight band and hover tooltips. Set stores the data and Build turns it into cached screen
 * coordinates. Build runs again on every resize, and _Draw only reads those cached fields.
 * SetSelected starts a band animation, announced through Animating, and repeated Step calls
 * advance it until Step returns false. Mouse motion picks the nearest dot within 7 pixels, and a
 * left click passes that dot's game id to the open callback.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Screens.Calendar;

/// <summary>The season streak chart: games over .500 by jornada, shaded against the .500
/// line. The pace and expected projections dash out from where the line stopped, and the
/// cut line runs in red.</summary>
internal sealed partial class CalLine : Control
{
    private static readonly Font TitleF = CalDraw.Sp(CalDraw.BC8, 1), SubF = CalDraw.M6, LegF = CalDraw.M6;
    private static readonly Font LabF = CalDraw.BC8, MarkF = CalDraw.M6, TipF = CalDraw.M6;
    private static readonly Color Band = new(0.11f, 0.14f, 0.25f, 0.09f);
    private static readonly Color Frame = new(0.11f, 0.14f, 0.25f, 0.25f);
    private static readonly Color Grid = CalDraw.Rule;
    /// <summary>
    /// PW is the plot width in pixels and covers jornadas 0 to 90 through X.
    /// </summary>
    private const float PadX = 15, Top = 11, PW = 600, Shadow = 4, Bottom = 10;

    private readonly Action<int> _open;
    private readonly Action<int> _select;
    private CalendarData? _d;
    private float _chartTop, _th, _lo, _hi;
    private Vector2[] _pts = Array.Empty<Vector2>();
    /// <summary>
    /// This array runs parallel to _pts. Index 0 is the origin with id -1, so game dots start at
    /// index 1.
    /// </summary>
    private int[] _ptGame = Array.Empty<int>();
    private bool[] _ptWin = Array.Empty<bool>();
    private readonly List<Vector2[]> _area = new();
    private Vector2 _last, _ritEnd, _espEnd, _cut0, _cut1, _cut2;
    private Vector2[] _espDots = Array.Empty<Vector2>();
    private bool _projections;
    private float _zeroY, _markX;
    private string _markLabel = "";
    /// <summary>
    /// Each entry holds the text, the colour, the y of the line end it names, and the y it is drawn
    /// at after spacing.
    /// </summary>
    private (string s, Color col, float y, float ty)[] _labels = Array.Empty<(string, Color, float, float)>();
    private float[] _gridX = Array.Empty<float>();
    private readonly Dictionary<int, (int j, bool win, string score)> _games = new();
    /// <summary>
    /// A value of -1 means no selected series and no hovered dot.
    /// </summary>
    private int _sel = -1, _hoverDot = -1;
    private float _bandFrom, _bandTo;
    /// <summary>
    /// _bandT is the animation progress from 0 to 1. _bandA is the band's current alpha, eased from
    /// _bandAFrom to _bandATo.
    /// </summary>
    private float _bandT = 1, _bandA = 1, _bandAFrom = 1, _bandATo = 1;
    private string _tip = "", _tipEnd = "";
    private Vector2 _tipAt;
    private float _tipW, _tipEndW;

    public Action? Animating;

    public CalLine(Action<int> open, Action<int> select)
    {
        _open = open; _select = select;
        MouseFilter = MouseFilterEnum.Stop;
        MouseExited += () => SetHover(-1);
        Resized += () => { if (_d != null) Build(); };
    }

    public void Set(CalendarData d) { _d = d; Build(); }

    // Screen space for a jornada and for a games-over-.500 value.
    private float X(float j) => PadX + j * PW / 90f;
    /// <summary>
    /// This maps _hi to 6 px below the chart top and _lo to 6 px above its bottom, so larger values
    /// sit higher. For example, with _hi = 5, _lo = -4 and _th = 100, v = 0 lands at 35 + 6 + 5/9 *
    /// 88 ≈ 89.9.
    /// </summary>
    private float Y(float v) => _chartTop + 6 + (_hi - v) / (_hi - _lo) * (_th - 12);

    private void Build()
    {
        var dd = _d!;
        _chartTop = 35;
        // The 60 px floor keeps the plotted height (_th - 12) positive on a small control.
        _th = Math.Max(60, Size.Y - Shadow - _chartTop - Bottom);

        var o = dd.Outlook;
        // With no games left, the chart shows the final record instead of projections.
        bool fin = o.Left == 0;
        float rit = (o.Ritmo.W - o.Ritmo.L), esp = (o.Esperado.W - o.Esperado.L);
        // When Fourth is null the subtraction yields null, so the cut value falls back to 0.
        float four = o.Fourth?.W - o.Fourth?.L ?? 0, fritmo = (o.FourthRitmo.W - o.FourthRitmo.L);
        // lo starts at -3 or lower, so some space below .500 is always shown, and both bounds
        // cover every projection end.
        float lo = Math.Min(-3, Math.Min(Math.Min(rit, esp), Math.Min(four, fritmo))), hi = Math.Max(Math.Max(rit, esp), Math.Max(four, fritmo));
        foreach (var (_, v, _, _) in dd.Line) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        // The margins guarantee _lo ≤ -4 and _hi ≥ 2, so Y never divides by zero.
        _lo = lo - 1; _hi = Math.Max(hi, 0) + 2;

        int n = dd.Line.Count;
        _pts = new Vector2[n + 1]; _ptGame = new int[n + 1]; _ptWin = new bool[n + 1];
        // The line always starts from an even record at jornada 0.
        _pts[0] = new Vector2(X(0), Y(0)); _ptGame[0] = -1;
        for (int i = 0; i < n; i++)
        {
            var (j, v, id, win) = dd.Line[i];
            _pts[i + 1] = new Vector2(X(j), Y(v)); _ptGame[i + 1] = id; _ptWin[i + 1] = win;
        }
        _zeroY = MathF.Round(Y(0)) + 0.5f;
        _last = _pts[^1];

        // This is the jornada of the last plotted game, or 0 when none has been played.
        int before = n > 0 ? dd.Line[^1].J : 0;
        _area.Clear();
        for (int i = 0; i + 1 < _pts.Length; i++)
        {
            var a = _pts[i]; var b = _pts[i + 1];
            float z = Y(0);
            // The product is negative only when the two ends lie strictly on opposite sides of the
            // baseline; touching it counts as no crossing.
            bool cross = (a.Y - z) * (b.Y - z) < 0;
            if (cross)
            {
                // This is the linear fraction of the way to the crossing. For example, a.Y = 80,
                // b.Y = 100 and z = 90 give f = 0.5.
                float f = (z - a.Y) / (b.Y - a.Y);
                var m = new Vector2(a.X + (b.X - a.X) * f, z);
                // Splitting at the crossing gives two triangles, so each shaded piece stays on one
                // side of the baseline.
                AddArea(a, m, new(a.X, z));
                AddArea(m, b, new(b.X, z));
            }
            else { AddArea(a, b, new(b.X, z), new(a.X, z)); }
        }

        _projections = !fin;
        _ritEnd = new Vector2(X(90), Y(rit));
        _espEnd = new Vector2(X(90), Y(esp));
        var dots = new List<Vector2>();
        {
            // Dots are placed every 5 px from the last point to the expected end. The dist == 0
            // guard avoids 0/0 and leaves a single dot.
            float dist = _last.DistanceTo(_espEnd);
            for (float d = 0; d <= dist; d += 5)
                dots.Add(_last.Lerp(_espEnd, dist == 0 ? 0 : d / dist));
        }
        _espDots = dots.ToArray();

        // The cut runs from the origin to the cut record at the last played jornada, then on to
        // jornada 90. That end uses the final cut once the season is over, and the paced cut
        // before then.
        _cut0 = new Vector2(X(0), Y(0));
        _cut1 = new Vector2(X(before), Y(four));
        _cut2 = new Vector2(X(90), fin ? Y(four) : Y(fritmo));

        // The half-pixel offset centres the 1 px line on a pixel, as for _zeroY and the grid.
        _markX = MathF.Round(_last.X) + 0.5f;
        // In the regular season the marker shows the current jornada from the season state;
        // otherwise it shows the last played jornada.
        _markLabel = dd.C.State.Phase == SeasonPhase.Regular ? $"J{dd.C.State.Jornada}" : $"J{before}";

        _gridX = new float[9];
        // This gives nine dashed verticals, at jornadas 9, 18, …, 81.
        for (int i = 1; i < 10; i++) _gridX[i - 1] = MathF.Round(X(i * 9)) + 0.5f;

        // Right-end labels: the final record or both projections, plus the cut.
        var labs = new List<(string, Color, float, float)>();
        if (fin) labs.Add(($"Final {o.W}-{o.L}", CalDraw.Ink, _last.Y, 0));
        else { labs.Add(($"Ritmo {o.Ritmo.W}-{o.Ritmo.L}", CalDraw.Ink, _ritEnd.Y, 0)); labs.Add(($"Esperado {o.Esperado.W}-{o.Esperado.L}", CalDraw.Ink2, _espEnd.Y, 0)); }
        if (o.Fourth is not null) { var (rw, rl) = fin ? (o.Fourth.W, o.Fourth.L) : o.FourthRitmo; labs.Add(($"Corte {rw}-{rl}", CalDraw.Red, _cut2.Y, 0)); }
        // Labels are sorted by anchor y, from top to bottom.
        labs.Sort((a, b) => a.Item3.CompareTo(b.Item3));
        // The downward pass pushes each label at least 15 px below the one above it. For example,
        // anchors 100, 105 and 200 become 100, 115 and 200.
        for (int i = 0; i < labs.Count; i++) { var t = labs[i]; t.Item4 = i == 0 ? t.Item3 : Math.Max(t.Item3, labs[i - 1].Item4 + 15); labs[i] = t; }
        float bot = _chartTop + _th - 6;   // never overhang the chart's lower edge
        // The upward pass caps the lowest label at bot and each label above it at 15 px over its
        // successor, so labels can rise above their anchors.
        for (int i = labs.Count - 1; i >= 0; i--) { var t = labs[i]; float limit = i == labs.Count - 1 ? bot : labs[i + 1].Item4 - 15; if (t.Item4 > limit) { t.Item4 = limit; labs[i] = t; } }
        _labels = labs.ToArray();

        _games.Clear();
        foreach (var s in dd.Series) foreach (var g in s.Games)
            if (g.Played && g.Game is not null) _games[g.Id] = (g.Jornada, g.Win, $"{g.Rf}-{g.Ra}");

        // The selection is reapplied without animation because X positions change with the size.
        // An invalid _sel is only stored.
        SetSelected(_sel, false);
        QueueRedraw();
    }

    private void AddArea(params Vector2[] pts)
    {
        var v = new List<Vector2>(4);
        // Consecutive points closer than 0.1 px (squared 0.01) are merged.
        foreach (var p in pts) if (v.Count == 0 || v[^1].DistanceSquaredTo(p) > 0.01f) v.Add(p);
        // A closing point that repeats the first is dropped.
        if (v.Count > 1 && v[0].DistanceSquaredTo(v[^1]) <= 0.01f) v.RemoveAt(v.Count - 1);
        if (v.Count < 3) return;
        float area = 0;   // cross products can cancel to zero on a straight chord
        // The shoelace sum is twice the signed area. Polygons below 0.5 are skipped, so zero-area
        // slivers are never drawn.
        for (int k = 0; k < v.Count; k++) area += v[k].Cross(v[(k + 1) % v.Count]);
        if (Math.Abs(area) < 0.5f) return;
        _area.Add(v.ToArray());
    }

    /// <summary>Moves the highlight band to the given series' first jornada, easing there when
    /// animated; a playoff series fades the band out in place.</summary>
    public void SetSelected(int series, bool animate)
    {
        _sel = series;
        // An out-of-range series leaves the band where it is.
        if (_d is null || series < 0 || series >= _d.Series.Count) return;
        var s = _d.Series[series];
        // A playoff series keeps the band's x and fades its alpha to 0. Otherwise the 20 px band
        // (about 3 jornadas) starts at the jornada before J1.
        float to = s.Playoff ? _bandTo : X(s.J1 - 1);
        float toA = s.Playoff ? 0 : 1;
        if (!animate) { _bandFrom = _bandTo = to; _bandA = _bandAFrom = _bandATo = toA; _bandT = 1; QueueRedraw(); return; }
        // Starting from the current eased x lets a new target taken mid-animation continue without
        // a jump.
        _bandFrom = BandX; _bandAFrom = _bandA; _bandTo = to; _bandATo = toA; _bandT = 0;
        Animating?.Invoke();
    }

    private float BandX => _bandFrom + (_bandTo - _bandFrom) * CalDraw.Ease(_bandT);
    public bool Step(float dt)
    {
        if (_bandT >= 1) return false;
        // The animation lasts 0.2 s; for example, dt = 0.05 adds 0.25, so it takes four steps.
        // Only alpha is stored here, because BandX is eased from _bandT at draw time.
        _bandT = Math.Min(1, _bandT + dt / 0.20f);
        _bandA = _bandAFrom + (_bandATo - _bandAFrom) * CalDraw.Ease(_bandT);
        QueueRedraw();
        return _bandT < 1;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (_d is null) return;
        if (e is InputEventMouseMotion m) { Hover(m.Position); return; }
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            Hover(b.Position);
            // Index 0 (the origin) and -1 (no dot) are not clickable, and the event is marked
            // handled only when a dot was hit.
            if (_hoverDot > 0) _open(_ptGame[_hoverDot]);
            else return;
            AcceptEvent();
        }
    }

    private void Hover(Vector2 p)
    {
        // Comparing squared distances against 49 avoids a square root. The strict < keeps the
        // earlier dot on ties.
        int best = -1; float bd = 7 * 7;           // radius of a hit on the dot
        for (int i = 1; i < _pts.Length; i++)
        {
            float d = _pts[i].DistanceSquaredTo(p);
            if (d < bd) { bd = d; best = i; }
        }
        SetHover(best);
    }

    private void SetHover(int dot)
    {
        // Returning early skips redraws while the pointer stays on the same dot.
        if (dot == _hoverDot) return;
        _hoverDot = dot;
        int gid = dot > 0 ? _ptGame[dot] : -1;
        // A dot whose id is missing from _games still gets the pointing cursor, but no tooltip.
        if (gid >= 0 && _games.TryGetValue(gid, out var g))
        {
            _tip = $"J{g.j} · {(g.win ? "G" : "P")} {g.score} · ";
            _tipEnd = "Ver anotación ›";
            // The widths are measured once here so _Draw can size and split the tooltip.
            _tipW = CalDraw.W(TipF, 12, _tip);
            _tipEndW = CalDraw.W(TipF, 12, _tipEnd);
            _tipAt = _pts[dot];
        }
        else _tip = "";
        MouseDefaultCursorShape = gid >= 0 ? CursorShape.PointingHand : CursorShape.Arrow;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_d is null) return;
        // The card leaves Shadow pixels at the right and bottom for its drop shadow.
        var card = new Rect2(0, 0, Size.X - Shadow, Size.Y - Shadow);
        CalDraw.Box(this, card, CalDraw.Card, CalDraw.Ink, 3, 6, Shadow);
        CalDraw.Text(this, TitleF, 18, "RACHA DE LA TEMPORADA", PadX, Top, 20, CalDraw.Ink, HorizontalAlignment.Left, -1);
        CalDraw.Text(this, SubF, 12, "juegos sobre .500", 233, Top, 20, CalDraw.Ink2, HorizontalAlignment.Left, -1);
        // Legends are laid out right to left, and each call returns the right edge for the next
        // one.
        float lx = card.End.X - PadX;
        lx = Legend(lx, "corte", 2, CalDraw.Red);
        lx = Legend(lx, "esperado", 1, CalDraw.Ink2);
        Legend(lx, "ritmo", 0, CalDraw.Ink);

        float top = _chartTop, bot = _chartTop + _th;
        if (_bandA > 0.01f) DrawRect(new Rect2(BandX, top, 20, _th), new Color(Band, Band.A * _bandA));
        DrawRect(new Rect2(PadX + 0.5f, top + 0.5f, PW - 1, _th - 1), Frame, false, 1);
        foreach (float gx in _gridX) DrawDashedLine(new Vector2(gx, top), new Vector2(gx, bot), Grid, 1, 3);
        DrawLine(new Vector2(PadX, _zeroY), new Vector2(PadX + PW, _zeroY), CalDraw.Ink2, 1);
        CalDraw.Text(this, MarkF, 12, ".500", PadX, _zeroY + 2, 16, CalDraw.Ink2, HorizontalAlignment.Right, PW - 5);

        DrawDashedLine(_cut0, _cut1, CalDraw.Red, 2, 6);
        DrawDashedLine(_cut1, _cut2, CalDraw.Red, 2, 6);
        // The area is drawn after the cut but before the polyline, so the season line sits on top.
        foreach (var poly in _area) DrawColoredPolygon(poly, Band);
        if (_pts.Length > 1) DrawPolyline(_pts, CalDraw.Ink, 2, true);
        if (_projections)
        {
            DrawDashedLine(_last, _ritEnd, CalDraw.Ink, 2, 6);
            foreach (var p in _espDots) DrawCircle(p, 1.1f, CalDraw.Ink2);
        }

        DrawLine(new Vector2(_markX, top), new Vector2(_markX, bot), CalDraw.Red, 1);
        // Past x = 555 the marker label flips to the left of the marker. It moves to the top when
        // the bottom slot would be near the .500 label, which sits at the right end just under the
        // zero line.
        bool nearEnd = _markX > 555;
        float markY = nearEnd && Math.Abs(_zeroY - (bot - 12)) < 18 ? top + 2 : bot - 20;
        if (nearEnd) CalDraw.Text(this, MarkF, 12, _markLabel, PadX, markY, 16, CalDraw.Red, HorizontalAlignment.Right, _markX - 5 - PadX);
        else CalDraw.Text(this, MarkF, 12, _markLabel, _markX + 5, markY, 16, CalDraw.Red, HorizontalAlignment.Left, -1);

        for (int i = 1; i < _pts.Length; i++)
            DrawCircle(_pts[i], i == _hoverDot ? 4.5f : 2.5f, _ptWin[i] ? CalDraw.Green : CalDraw.Red);

        foreach (var (s, col, y, ty) in _labels)
        {
            // The leader runs from just past the plot edge (615) at the anchor's y to the label's
            // spaced y.
            DrawLine(new Vector2(617, y), new Vector2(623, ty), col, 1);
            CalDraw.Text(this, LabF, 14, s, 626, ty - 9, 18, col, HorizontalAlignment.Left, -1);
        }

        if (_tip.Length > 0)
        {
            float tipWidth = _tipW + _tipEndW + 16, tipHeight = 20;
            // The tooltip is centred 8 px above the dot and clamped to stay inside the card
            // horizontally.
            float tipX = Math.Clamp(_tipAt.X - tipWidth / 2, 2, card.End.X - tipWidth - 2);
            float tipY = _tipAt.Y - 8 - tipHeight;
            DrawStyleBox(CalDraw.Flat(new Color(CalDraw.Ink, 0.35f), CalDraw.Ink, 0, 3, 0), new Rect2(tipX + 2, tipY + 2, tipWidth, tipHeight));
            DrawStyleBox(CalDraw.Flat(CalDraw.Ink, CalDraw.Ink, 0, 3, 0), new Rect2(tipX, tipY, tipWidth, tipHeight));
            CalDraw.Text(this, TipF, 12, _tip, tipX + 8, tipY + 1, tipHeight, CalDraw.Card, HorizontalAlignment.Left, -1);
            CalDraw.Text(this, TipF, 12, _tipEnd, tipX + 8 + _tipW, tipY + 1, tipHeight, CalDraw.Gold2, HorizontalAlignment.Left, -1);
        }
    }

    private float Legend(float right, string word, int kind, Color col)
    {
        float w = CalDraw.W(LegF, 12, word);
        float x = right - w;
        CalDraw.Text(this, LegF, 12, word, x, Top, 20, CalDraw.Ink2, HorizontalAlignment.Left, -1);
        // The swatch is 16 px wide and sits 4 px left of the word, on a fixed row at y = 21.
        float sx = x - 4 - 16, sy = 21;
        if (kind == 1)
        {
            for (int i = 0; i < 4; i++) DrawCircle(new Vector2(sx + 2 + i * 4.5f, sy), 1.1f, col);
        }
        else DrawDashedLine(new Vector2(sx, sy), new Vector2(sx + 16, sy), col, 2, 4);
        // A 12 px gap separates this legend from the next one to its left.
        return sx - 12;
    }

    /// <summary>QA — dots start at jornada 1, so index 1 is the first clickable game.</summary>
    public void QaHoverPoint(int index)
    {
        if (_pts.Length < 2) return;      // no season played yet
        // Any index is clamped into the range of game dots, from 1 to the last.
        int i = Math.Clamp(index, 1, _pts.Length - 1);
        SetHover(i);
    }
}
