/*
 * Builds the head-to-head card of a duel: a batter half, a pitcher half, a VS badge on the seam,
 * and a bottom strip with today's plate appearances, the season line, the pitch count and a
 * fatigue gauge. Every piece is a child of one Control inside a SubViewport, and the card shows
 * that viewport's texture through a TextureRect, so fading and dropping the card only touch the
 * TextureRect. Set stores incoming data, ShowBat and ShowPit copy it into the halves and the strip
 * fields, and Layout then places the strip. _Process steps the away and flip animations, and a
 * flipping half asks for the next player's data at its edge-on moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// El panel de "Cara a cara", de 390x215. Tiene dos mitades: el bateador a la izquierda y el lanzador a la
/// derecha, cada uno con su cara, su nombre y tres atributos. La franja de abajo recoge los turnos de hoy,
/// la temporada y el cansancio del lanzador. Todo se hornea en un SubViewport y se enseña con un TextureRect.
/// </summary>
public partial class FichasCard : Control
{
    public const float W = 390f, H = 215f, Shadow = 4f;
    private const float B = 2.5f;                        // grosor de los bordes
    private const float HeadH = 24f;                     // la banda de arriba
    private const float BodyY = B + HeadH;               // 26.5
    private const float BodyH = 152f;
    private const float StripY = BodyY + BodyH;          // 178.5
    private const float HalfW = (W - 2 * B) / 2;         // 192.5
    /// <summary>
    /// Seconds for a half to close to zero width and to reopen; Flip shortens the closing time when
    /// the half is only partly open.
    /// </summary>
    private const float FlipOut = 0.18f, FlipIn = 0.24f;

    /// <summary>
    /// The away animation lasts 0.4 s and moves the texture down 10 px at its end while alpha falls
    /// to zero.
    /// </summary>
    private const float AwayDur = 0.4f, AwayDrop = 10f;
    /// <summary>
    /// Eight gauge cells 7 px wide on a 9 px step span 8 * 9 - 2 = 70 px.
    /// </summary>
    private const float GaugeW = 70f;

    /// <summary>Paso fijo del backend (RunSim llega al tope de frames/s). El resort depende de él.</summary>
    public static float FixedDt;

    // La carta entera se pinta dentro de un SubViewport del tamaño exacto de la ficha. Lo que se escribe
    // una sola vez —fondo, banda negra, etiquetas de la franja— vive en el Frame.
    private readonly SubViewport _vp = new()
    {
        Disable3D = true, TransparentBg = true,
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        Size2DOverrideStretch = true
    };
    /// <summary>
    /// Root of everything inside the viewport; the order children are added sets their draw order.
    /// </summary>
    private readonly Control _root = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly Frame _frame;
    private readonly Half _bat, _pit;
    private readonly VsMark _vs = new();                 // el guiño, estático encima
    private readonly TextureRect _tex;
    private float _bakeK = -1;
    /// <summary>
    /// Runs from 0 (shown) to 1 (gone) and drives both the alpha and the drop of the texture.
    /// </summary>
    private readonly Chan _away = new(0f);
    private string _h2h = "";
    private float _h2hW;
    private string _season = "";
    private float _seasonW;
    private string _count = "";
    private string _word = "";
    private float _countW, _wordW;
    /// <summary>
    /// Number of lit fatigue cells, from 0 to 8.
    /// </summary>
    private int _cells;
    private Color _energy = Palette.Green, _wordCol = Palette.Green;
    /// <summary>
    /// Strip x positions and the spacing between boxes, all recomputed by Layout from measured text
    /// widths.
    /// </summary>
    private float _boxX, _boxGap = 6f, _seasonX, _countX, _gaugeX, _wordX;
    /// <summary>
    /// _boxFirst is the index of the first slot drawn and _boxN the number of slots drawn.
    /// </summary>
    private int _boxFirst, _boxN;
    private String _dayTip = "";
    private readonly List<Box> _boxes = new();
    /// <summary>
    /// Label is empty for hits and Bases is 0 for anything that is not a hit; Size is the font size
    /// that fits the label in 17 px and Width its measured width at that size.
    /// </summary>
    private sealed record Box(string Label, int Bases, int Size, float Width);

    /// <summary>
    /// The Next fields hold the latest data passed to Set, and the Shown fields hold what the
    /// halves display, which lags behind while a half is flipping.
    /// </summary>
    private FichaBat _batNext, _batShown;
    private FichaPit _pitNext, _pitShown;

    public FichasCard()
    {
        MouseFilter = MouseFilterEnum.Pass;
        CustomMinimumSize = Area.Size;

        // The frame is added first so both halves paint over it, and the badge last so it sits
        // above the seam of both halves.
        _frame = new Frame(this);
        _bat = new(false) { Position = new(B, BodyY) };
        _pit = new(true) { Position = new(B + HalfW, BodyY) };
        // x = B + HalfW = 195, the split line between the two halves.
        _vs.Position = new Vector2(B + HalfW, 74.5f);    // sobre el corte

        _root.Size = Area.Size;
        _root.AddChild(_frame, false, Node.InternalMode.Disabled);
        _root.AddChild(_bat, false, Node.InternalMode.Disabled);
        _root.AddChild(_pit, false, Node.InternalMode.Disabled);
        _root.AddChild(_vs, false, Node.InternalMode.Disabled);
        _vp.AddChild(_root, false, Node.InternalMode.Disabled);
        AddChild(_vp, false, Node.InternalMode.Disabled);

        // Shows the viewport texture at the control's size, scaled with linear filtering.
        _tex = new TextureRect
        {
            Texture = _vp.GetTexture(), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale, Size = Area.Size,
            MouseFilter = MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Linear
        };
        AddChild(_tex, false, Node.InternalMode.Disabled);
    }

    /// <summary>Pide de una vez los logos de cada equipo, las caras de su plantilla activa y las de
    /// los jugadores de <c>also</c>.</summary>
    public static void RequestArt(League? league, IEnumerable<Team> teams, IEnumerable<Player> also)
    {
        // Each team gets both logo requests; faces come from its active roster only when a league
        // is given.
        foreach (var t in teams)
        {
            Art.Request(Art.CapMarkPath(t.Abbr));
            Art.Request(Art.WordmarkPath(t.Abbr));
            if (league != null)
                foreach (var pl in league.ActiveRoster(t.Id)) Portrait.RequestFace(pl.Id);
        }
        foreach (var pl in also) Portrait.RequestFace(pl.Id);
        // Loading starts once, after every request is queued.
        Art.StartPending();
    }

    public override void _Ready()
    {
        // Processing starts off and is switched on only by Set or SetAway when something has to
        // animate.
        SetProcess(false);
        Bake();
    }

    /// <summary>Deja los datos fijados; si cambia el jugador de una mitad, esa mitad gira.</summary>
    public void Set(FichaBat bat, FichaPit pit, bool animate)
    {
        _batNext = bat; _pitNext = pit;
        // A half counts as new when nothing is shown yet or the player id differs; a changed stat
        // line for the same player does not flip.
        bool newBat = _batShown == null || _batShown.P.Id != bat.P.Id;
        bool newPit = _pitShown == null || _pitShown.P.Id != pit.P.Id;
        // Without animation, or before the card is in the tree, any running flip is cancelled and
        // both halves show the new data at once.
        if (!animate || !IsInsideTree()) { _bat.Stop(); _pit.Stop(); ShowBat(bat); ShowPit(pit); Bake(); return; }
        // For the same player the data updates in place, unless the half is closing; then _Process
        // shows the pending _batNext at mid-flip.
        if (newBat) _bat.Flip(); else if (!_bat.Closing) ShowBat(bat);
        if (newPit) _pit.Flip(); else if (!_pit.Closing) ShowPit(pit);
        SetProcess(true);
        Bake();
    }

    /// <summary>La carta se va o vuelve: cae y se desvanece.</summary>
    public void SetAway(bool away)
    {
        float target = away ? 1f : 0f;
        // Returns early when already heading to the same target and either still moving or already
        // there, so repeated calls do not restart the animation.
        if (Math.Abs(_away.Target - target) < 0.001f && (_away.Active || Math.Abs(_away.Value - target) < 0.001f))
            return;
        _away.Go(target, AwayDur, CssEase);
        if (IsInsideTree()) SetProcess(true);
    }
    public bool Away => _away.Target > 0.5f;

    private void ShowBat(FichaBat b)
    {
        _batShown = b;
        _bat.Show(b.T, b.P, b.Lefty ? "AL BATE · ZURDO" : "AL BATE · DERECHO",
            b.Con, b.Pod, b.Vel, BatL);
        _h2h = b.H2h;
        _h2hW = BugArt.Width(MonoSp, 10, _h2h);
        _boxes.Clear();
        foreach (var (outcome, bases) in b.Today)
        {
            // The pattern binds as bases > 0 && (outcome is one of the four hit codes); only those
            // turns draw a base path, and every other turn shows its outcome text.
            bool hit = bases > 0 && outcome is "1B" or "2B" or "3B" or "HR";
            int size = 11; string label = hit ? "" : outcome;
            while (size > 7 && BugArt.Width(Disp, size, label) > 17f) size--;
            _boxes.Add(new Box(label, hit ? bases : 0, size, BugArt.Width(Disp, size, label)));
        }
        _season = b.Season;
        _seasonW = BugArt.Width(Mono, 10, _season);
        var sb = new System.Text.StringBuilder("Hoy: ");
        foreach (var (outcome, _) in b.Today) sb.Append(outcome).Append(" · ");
        // With outcomes K and BB the tip reads "Hoy: K · BB · al bate ahora."; with no turns yet
        // it uses the first-turn text.
        _dayTip = b.Today.Count == 0 ? "Hoy: su primer turno." : sb.Append("al bate ahora.").ToString();
        Layout();
    }

    private void ShowPit(FichaPit p)
    {
        _pitShown = p;
        _pit.Show(p.T, p.P, p.Lefty ? "LANZA · ZURDO" : "LANZA · DERECHO",
            p.Ctl, p.Vel, p.Mov, PitL);
        _pit.SetCorner(p.SeasonShort);
        _count = $"LANZ. {p.Pitches}";
        _countW = BugArt.Width(MonoSp, 10, _count);
        // Fatigue is read on a 0 to 100 scale and clamped to 0..1.
        float f = (float)Math.Clamp(p.Fatigue / 100d, 0d, 1d);
        // Lit cells are the rounded remaining energy: fatigue 30 gives 8 * 0.7 = 5.6, so 6 cells;
        // fatigue 60 gives 3.2, so 3 cells.
        _cells = Math.Clamp((int)MathF.Round(8f * (1f - f)), 0, 8);
        _word = FatigueWord(p.Fatigue);
        // The gauge turns gold at 50 and red at 80, while the word changes at 25, 50 and 80, so
        // fatigue 30 shows "BIEN" on green cells.
        _energy = f < 0.5f ? Palette.Green : f < 0.8f ? Palette.Gold : Palette.Red;
        _wordCol = f < 0.5f ? Palette.Green : f < 0.8f ? GoldText : Palette.Red;
        _wordW = BugArt.Width(DispSp, 11, _word);
        Layout();
    }

    public static string FatigueWord(double fatigue)
    {
        // Thresholds are strict: 25 gives "BIEN", 79.9 gives "CANSADO" and 80 gives "AGOTADO".
        return fatigue < 25 ? "FRESCO" : fatigue < 50 ? "BIEN" : fatigue < 80 ? "CANSADO" : "AGOTADO";
    }
    /// <summary>
    /// Lays out the strip from the right: the fatigue word ends at 377.5, the 70 px gauge sits 6 px
    /// to its left, and the pitch count 6 px further left; the boxes start 6 px after the "HOY"
    /// label.
    /// </summary>
    private void Layout()
    {
        const float areaR = 377.5f, gap = 6f;
        float abbrA = BugArt.Width(MonoSp, 10, "HOY");
        _wordX = areaR - _wordW;
        _gaugeX = _wordX - gap - GaugeW;
        _countX = _gaugeX - gap - _countW;
        _boxX = 12.5f + abbrA + gap;
        // The space left for boxes is what remains after the HOY label and the season text, with
        // 10 px of spacing on either side of the season text.
        float room = _countX - 10f - _seasonW - 10f - _boxX;
        // Si no caben todas las casillas con un hueco de 6 se prueba con 3; si aun así no caben,
        // se enseñan las últimas.
        int Fit(float gap2) => Math.Max(1, (int)MathF.Floor((room + gap2) / (20f + gap2)));
        // One extra slot for the plate appearance in progress.
        int n = _boxes.Count + 1;
        _boxGap = gap;
        int fit = Fit(gap);
        if (n > fit) { _boxGap = 3f; fit = Fit(3f); }
        // At least four slots are shown when they fit, padded with empty ones; when fewer fit, the
        // oldest turns are dropped. With 4 past turns, n = 5 and fit 4 give _boxN 4 and _boxFirst
        // 1.
        _boxN = Math.Min(Math.Max(n, 4), fit);
        _boxFirst = Math.Max(0, n - _boxN);
        // The season text starts 10 px after the last box: four boxes at gap 3 put it at _boxX +
        // 80 + 9 + 10.
        _seasonX = _boxX + _boxN * 20 + (_boxN - 1) * _boxGap + 10f;
    }

    public override void _Process(double delta)
    {
        // A fixed backend step takes priority over the frame delta; otherwise the delta is capped
        // at 0.1 s so a long frame does not skip most of an animation.
        float dt = FixedDt > 0 ? FixedDt : (float)Math.Min(delta, 0.1);
        bool anim = false;
        if (_away.Active) { _away.Step(dt); anim = true; }
        // Fade and drop act only on the texture rect outside the viewport, so the away animation
        // needs no rebake.
        _tex.Modulate = new Color(1f, 1f, 1f, 1f - _away.Value);
        _tex.Position = new Vector2(0, AwayDrop * _away.Value);
        bool box = false;
        if (_bat.Flipping)
        {
            // Step returns true once, at the edge-on moment, and the latest pending data is shown
            // while the half has near-zero width.
            if (_bat.Step(dt) && _batNext != null) ShowBat(_batNext);
            anim = box = true;
        }
        if (_pit.Flipping)
        {
            if (_pit.Step(dt) && _pitNext != null) ShowPit(_pitNext);
            anim = box = true;
        }
        // Only flips change what is inside the viewport, so only they call Bake again.
        if (box) Bake();
        // Processing stops on the first frame in which nothing is active.
        if (!anim) SetProcess(false);
    }

    /// <summary>Cada atributo trae el suyo, los perfiles la temporada y los recuadros de hoy lo que tocó.</summary>
    public override string _GetTooltip(Vector2 at)
    {
        if (_away.Value > 0.5f) return "";                // la carta se ha ido: sin globo
        for (int i = 0; i < 2; i++)
        {
            var h = i == 0 ? _bat : _pit;
            // Half positions are in card space, while the halves test hits in their own local
            // space.
            var local = at - h.Position;
            int a = h.AttrAt(local);
            // The attribute index picks its help key from the batter or the pitcher key list.
            if (a >= 0) return Help.Tip((i == 0 ? BatH : PitH)[a]);
            if (h.FaceAt(local))
            {
                // Sobre la cara: la temporada del dato, salvo en práctica.
                string season = i == 0 ? _batShown?.Season ?? "" : _pitShown?.Season ?? "";
                return season is { Length: > 0 } and not "práctica" ? "Temporada: " + season : "";
            }
        }
        // la franja de abajo: el cansancio a la derecha, los turnos de hoy a la izquierda
        if (at.Y >= StripY && at.Y <= H && at.X >= _countX - 4f && at.X <= areaRtip)
            return Help.Tip("cansancio");
        // Anywhere on the strip left of the season text shows the day's turns.
        return at.Y >= StripY && at.Y <= H && at.X >= B && at.X < _seasonX ? _dayTip : "";
    }
    /// <summary>
    /// W - B: the right inner edge of the card.
    /// </summary>
    private const float areaRtip = 387.5f;

    /// <summary>El marco fijo: fondo, banda negra, franja de hoy y el indicador de cansancio.</summary>
    private void PaintFrame(CanvasItem ci)
    {
        // Paint order: card shape, outline, black header band with its red label, then the strip
        // background and its 2 px top rule.
        CardShape.Draw(ci, Palette.Card, 4f, 1f);
        ci.DrawPolyline(CardRing, BugArt.Ink, B, antialiased: true);
        ci.DrawColoredPolygon(Head, BugArt.Ink);
        ci.DrawColoredPolygon(Lab, BugArt.Red);
        ci.DrawString(DispSp, new Vector2(12.5f, BugArt.Mid(DispSp, 13, 15f)), "CARA A CARA",
            HorizontalAlignment.Left, -1, 13, Palette.Card);
        // The head-to-head line is right-aligned to 377.5 using the width measured in ShowBat.
        ci.DrawString(MonoSp, new Vector2(377.5f - _h2hW, BugArt.Mid(MonoSp, 10, 14.5f)),
            _h2h, HorizontalAlignment.Left, -1, 10, BugArt.PaperDark);
        ci.DrawColoredPolygon(StripBg, Palette.Paper);
        // 385 = W - 2 * B, so the rule spans the inner width.
        ci.DrawRect(new Rect2(B, StripY, 385f, 2f), BugArt.Ink);
        const float sy = StripY + 18f;
        ci.DrawString(MonoSp, new Vector2(12.5f, BugArt.Mid(MonoSp, 10, sy)), "HOY",
            HorizontalAlignment.Left, -1, 10, BugArt.Muted);
        float az = _boxX;
        // Slots run left to right: finished turns, then the current turn at index _boxes.Count,
        // then empty placeholders. One finished turn in four slots gives past, now, empty, empty.
        for (int k = 0; k < _boxN; k++)
        {
            int i = _boxFirst + k;
            var r = new Rect2(az, sy - 10f, 20f, 20f);
            if (i < _boxes.Count) DrawBox(ci, r, _boxes[i]);
            else if (i == _boxes.Count) DrawNow(ci, r);
            else DrawEmpty(ci, r);
            az += 20 + _boxGap;
        }
        ci.DrawString(Mono, new Vector2(_seasonX, BugArt.Mid(Mono, 10, sy)), _season,
            HorizontalAlignment.Left, -1, 10, BugArt.Soft);
        ci.DrawString(MonoSp, new Vector2(_countX, BugArt.Mid(MonoSp, 10, sy)), _count,
            HorizontalAlignment.Left, -1, 10, BugArt.Muted);
        float gx = _gaugeX;
        // Cells light from the left: with _cells 3 the first three take the energy colour and the
        // rest are paper.
        for (int i = 0; i < 8; i++)
        {
            var c = new Rect2(gx, sy - 5f, 7f, 10f);
            ci.DrawRect(c, BugArt.Ink);
            ci.DrawRect(c.Grow(-1.3f), i < _cells ? _energy : Palette.Paper);
            gx += 9;
        }
        ci.DrawString(DispSp, new Vector2(_wordX, BugArt.Mid(DispSp, 11, sy)), _word,
            HorizontalAlignment.Left, -1, 11, _wordCol);
    }

    // Pinta el marco fijo de la carta dentro del SubViewport, por debajo de las dos mitades.
    private sealed partial class Frame : Control
    {
        private readonly FichasCard _card;
        /// <summary>
        /// The frame holds no data of its own; it paints from the card's fields, so it reflects the
        /// last Layout.
        /// </summary>
        public override void _Draw() => _card.PaintFrame(this);
    }

    /// <summary>
    /// Writes a diamond of half-diagonal h into the shared static Dia buffer: bottom, right, top,
    /// left, then bottom again to close the line.
    /// </summary>
    private static void Diamond(CanvasItem ci, Vector2 c, float h, Color col, float w)
    {
        Dia[0] = c + new Vector2(0, h); Dia[1] = c + new Vector2(h, 0);
        Dia[2] = c + new Vector2(0, -h); Dia[3] = c + new Vector2(-h, 0);
        Dia[4] = Dia[0];
        ci.DrawPolyline(Dia, col, w, antialiased: true);
    }
    private static void DrawEmpty(CanvasItem ci, Rect2 r)
    {
        ci.DrawRect(r.Grow(-0.8f), Faint, false, 1.6f);
        // An empty slot is a faint square with a faint diamond.
        Diamond(ci, r.GetCenter(), 5.66f, Faint, 1.2f);
    }
    // La casilla del turno de ahora, en rojo discontinuo.
    private static void DrawNow(CanvasItem ci, Rect2 r)
    {
        // A translucent red fill under four dashed edges inset by 0.8 px.
        ci.DrawRect(r, new Color(BugArt.Red, 0.07f));
        var p1 = r.Position + new Vector2(0.8f, 0.8f);
        var p2 = r.End - new Vector2(0.8f, 0.8f);
        ci.DrawDashedLine(p1, new Vector2(p2.X, p1.Y), BugArt.Red, 1.6f, 3f);
        ci.DrawDashedLine(new Vector2(p2.X, p1.Y), p2, BugArt.Red, 1.6f, 3f);
        ci.DrawDashedLine(p2, new Vector2(p1.X, p2.Y), BugArt.Red, 1.6f, 3f);
        ci.DrawDashedLine(new Vector2(p1.X, p2.Y), p1, BugArt.Red, 1.6f, 3f);
        Diamond(ci, r.GetCenter(), 5.66f, new Color(BugArt.Red, 0.5f), 1.2f);
    }
    private static void DrawBox(CanvasItem ci, Rect2 r, Box b)
    {
        ci.DrawRect(r, Palette.Card);
        ci.DrawRect(r.Grow(-0.8f), Past, false, 1.6f);
        var c = r.GetCenter();
        if (b.Bases > 0)
        {
            // Points run home (bottom), first (right), second (top), third (left) and home again,
            // since y grows downward.
            Dia[0] = c + new Vector2(0, 6.5f); Dia[1] = c + new Vector2(6.5f, 0);
            Dia[2] = c + new Vector2(0, -6.5f); Dia[3] = c + new Vector2(-6.5f, 0);
            Dia[4] = Dia[0];
            // Four or more bases fill the diamond red beneath the outline.
            if (b.Bases >= 4) ci.DrawColoredPolygon(FillDia(c, 6.5f), BugArt.Red);
            ci.DrawPolyline(Dia, Faint, 1.2f, antialiased: true);
            // Bases are capped at 4, and the red path copies the first t + 1 points, so a double
            // (2) runs bottom, right, top.
            int t = Math.Min(b.Bases, 4);
            var path = Paths[t - 1];
            for (int p = 0; p <= t; p++) path[p] = Dia[p];
            ci.DrawPolyline(path, BugArt.Red, 2f, antialiased: true);
        }
        else
        {
            // Non-hits get a faint diamond behind their centred outcome text.
            Diamond(ci, c, 5.66f, new Color(Palette.Ink, 0.12f), 1.2f);
            ci.DrawString(Disp, new Vector2(c.X - b.Width / 2, BugArt.Mid(Disp, b.Size, c.Y)),
                b.Label, HorizontalAlignment.Left, -1, b.Size, BugArt.Ink);
        }
    }
    /// <summary>
    /// Uses a separate 4-point buffer for the filled shape, so it stays apart from the 5-point
    /// outline in Dia.
    /// </summary>
    private static Vector2[] FillDia(Vector2 c, float h)
    {
        Dia4[0] = c + new Vector2(0, h); Dia4[1] = c + new Vector2(h, 0);
        Dia4[2] = c + new Vector2(0, -h); Dia4[3] = c + new Vector2(-h, 0);
        return Dia4;
    }

    /// <summary>
    /// Builds a rounded-rectangle outline from four quarter arcs of seven points each, 15° apart; a
    /// corner with radius 0 or less adds a single point instead.
    /// </summary>
    private static Vector2[] RoundRect(float x, float y, float w, float h,
        float tl, float tr, float br, float bl)
    {
        var pts = new List<Vector2>(40);
        void Arc(Vector2 c, float r, float a0)
        {
            if (r <= 0) { pts.Add(c); return; }
            for (int a = 0; a <= 6; a++)
            {
                float ang = Mathf.DegToRad(a0 + 90f * a / 6f);
                pts.Add(c + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * r);
            }
        }
        // Start angles 180, 270, 0 and 90 give top-left, top-right, bottom-right and bottom-left,
        // clockwise on screen.
        Arc(new Vector2(x + tl, y + tl), tl, 180);
        Arc(new Vector2(x + w - tr, y + tr), tr, 270);
        Arc(new Vector2(x + w - br, y + h - br), br, 0);
        Arc(new Vector2(x + bl, y + h - bl), bl, 90);
        return pts.ToArray();
    }
    /// <summary>
    /// Returns a copy with the first point repeated at the end so a polyline closes.
    /// </summary>
    private static Vector2[] Closed(Vector2[] p)
    {
        var c = new Vector2[p.Length + 1];
        Array.Copy(p, c, p.Length);
        c[^1] = p[0];
        return c;
    }

    /// <summary>Una mitad de la carta: cara, rótulo con el nombre, papel y tres atributos. Gira
    /// en horizontal para cambiar de jugador.</summary>
    private sealed partial class Half : Control
    {
        private const float PicW = 72f, PicH = 75f, PicY = 8f;
        private const float FaceH = 62f;
        private const float FaceTop = 2f;
        private const float BandH = 23f, BandOver = 14f;
        private const float AttY = 113f;
        private const float RoleGap = 5f, AttGap = 6f;
        private const float CornerPad = 6f, CornerGap = 4f, CornerTop = 15f;

        private readonly bool _right;
        /// <summary>
        /// Clips the portrait to a 68 x 71 box centred on Cx.
        /// </summary>
        private readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        private readonly Over _over;
        private Portrait? _pic;
        private string _name = "", _num = "", _role = "";
        private int _nameFs = 16;
        private float _nameW, _numW, _bandW, _roleW;
        private readonly int[] _att = new int[3];
        private readonly string[] _attS = { "", "", "" };
        private readonly float[] _attW = new float[3];
        private readonly Color[] _tone = new Color[3];
        private string[] _lab = FichasCard.BatL;
        private readonly float[] _labW = new float[3];
        /// <summary>
        /// 0 idle, 1 closing, 2 opening.
        /// </summary>
        private int _stage;
        /// <summary>
        /// Horizontal scale of the half, 1 when fully open.
        /// </summary>
        private readonly Chan _flip = new(1f);
        private bool _filled;
        private string _c1 = "", _c2 = "";
        private int _cFs = 10;
        private float _c1W, _c2W;

        public Half(bool right)
        {
            _right = right;
            MouseFilter = MouseFilterEnum.Ignore;
            Size = new Vector2(HalfW, BodyH);
            // The pivot at the centre makes the x scale shrink the half toward its middle.
            PivotOffset = Size / 2;
            _clip.Position = new Vector2(Cx - PicW / 2 + 2f, 10f);
            _clip.Size = new Vector2(PicW - 4f, PicH - 4f);
            AddChild(_clip, false, Node.InternalMode.Disabled);
            // Over is added after the clip, so the name band and attributes draw above the
            // portrait.
            AddChild(_over = new Over(this), false, Node.InternalMode.Disabled);
        }

        /// <summary>Centro de la mitad en X; la derecha va un píxel más allá.</summary>
        private float Cx => _right ? 97.25f : 96.25f;
        public bool Flipping => _stage != 0;
        public bool Closing => _stage == 1;

        private float AttX0 => Cx - 49f;

        public void Show(Team t, Player p, string role, int a0, int a1, int a2, string[] labels)
        {
            if (_pic == null)
            {
                // The portrait is created on the first Show and reused afterwards through Apply.
                _pic = new Portrait(t, p.Id, true, FaceH);
                _clip.AddChild(_pic, false, Node.InternalMode.Disabled);
            }
            else _pic.Apply(t, p.Id);
            float w = _pic.CustomMinimumSize.X;
            _pic.Size = new Vector2(w, FaceH);
            // Centres the face horizontally in the clip, 2 px below its top.
            _pic.Position = new Vector2((_clip.Size.X - w) / 2, FaceTop);
            _name = p.LastName.ToUpperInvariant();
            _num = p.JerseyNumber > 0 ? $" #{p.JerseyNumber}" : "";
            // 16px de partida; los apellidos largos no caben en media carta y se bajan hasta 11.
            _nameFs = 16;
            while (_nameFs > 11 && BugArt.Width(Fonts.Display, _nameFs, _name + _num) > HalfW - 30f) _nameFs--;
            _nameW = BugArt.Width(Fonts.Display, _nameFs, _name);
            _numW = BugArt.Width(Fonts.Display, _nameFs, _num);
            // The band is at least 132 px wide, otherwise the name plus number with 8 px on each
            // side.
            _bandW = Math.Max(132f, _nameW + _numW + 16f);
            _role = role;
            _roleW = BugArt.Width(MonoSp, 10, role);
            _att[0] = a0; _att[1] = a1; _att[2] = a2;
            for (int k = 0; k < 3; k++)
            {
                _attS[k] = _att[k].ToString();
                _attW[k] = BugArt.Width(Fonts.Display, 17, _attS[k]);
                // The colour uses the value clamped to 1..20.
                _tone[k] = DataTable.BandColor(Math.Clamp(_att[k], 1, 20));
            }
            _lab = labels;
            for (int k = 0; k < 3; k++) _labW[k] = BugArt.Width(MonoSemi, 8, _lab[k]);
            // Until the first Show, painting and both hit tests do nothing.
            _filled = true;
        }
        public void Redraw() { QueueRedraw(); _over.QueueRedraw(); }

        public void Flip()
        {
            // A half that is already closing keeps its running close.
            if (_stage == 1) return;
            // Closing time scales with how open the half is, with a floor of 20%: reversing at
            // half-open takes 0.18 * 0.5 = 0.09 s.
            _flip.Go(0f, FlipOut * Math.Max(0.2f, _flip.Value), HudKit.In);
            _stage = 1;
        }
        public void Stop()
        {
            _stage = 0;
            // Snaps fully open and resets the scale, dropping any flip in progress.
            _flip.Set(1f);
            Scale = Vector2.One;
        }
        /// <summary>Gira; devuelve true a mitad de giro, cuando toca enseñar la ficha siguiente.</summary>
        public bool Step(float dt)
        {
            _flip.Step(dt);
            bool mid = false;
            // The end of the close is the midpoint: report it once and start reopening over
            // FlipIn.
            if (_stage == 1 && !_flip.Active)
            {
                mid = true; _stage = 2;
                _flip.Go(1f, FlipIn, HudKit.Out);
            }
            else if (_stage == 2 && !_flip.Active) _stage = 0;
            // The x scale is kept at 0.001 or more, never exactly zero.
            Scale = new Vector2(Math.Max(0.001f, _flip.Value), 1f);
            return mid;
        }

        /// <summary>El atributo que hay bajo el punto, o -1 si no hay ninguno.</summary>
        public int AttrAt(Vector2 p)
        {
            // Attribute hits need local y between 111 and 146.
            if (!_filled || p.Y < 111f || p.Y > 146f) return -1;
            for (int k = 0; k < 3; k++)
            {
                // For the left half, Cx 96.25 puts columns at 47.25, 83.25 and 119.25; each
                // accepts x from 5 px left to 31 px right, so neighbours share one edge, where the
                // lower index wins.
                float ax = AttX0 + k * 36;
                if (p.X >= ax - 5 && p.X <= ax + 31) return k;
            }
            return -1;
        }
        public bool FaceAt(Vector2 p)
        {
            // The face zone spans y 8 to 92 and, horizontally, the width of the name band.
            return _filled && p.Y >= PicY && p.Y <= 92f && Math.Abs(p.X - Cx) <= _bandW / 2;
        }

        public override void _Draw()
        {
            // La mitad derecha va sobre papel oscuro, con el ribete del corte a su izquierda.
            if (_right) DrawRect(new Rect2(0, 0, HalfW, BodyH), new Color(Palette.PaperDark, 0.35f));
            // A 2 px ink line along the left edge of the right half marks the seam.
            if (_right) DrawRect(new Rect2(0, 0, 2, BodyH), BugArt.Ink);
        }

        /// <summary>Guarda la temporada para la esquina de arriba a la derecha. Si no cabe, la parte en
        /// dos líneas por el primer espacio.</summary>
        public void SetCorner(string s)
        {
            // Room between the portrait's right edge plus 4 px and 6 px from the half's right
            // edge: for the left half, 192.5 - 6 - (96.25 + 36 + 4) = 49.25.
            float box = HalfW - CornerPad - (Cx + PicW / 2 + CornerGap);
            _c2 = "";
            _cFs = 10;
            _c1 = s;
            while (_cFs > 9 && BugArt.Width(Mono, _cFs, s) > box) _cFs--;
            // Splits only if the text is still too wide at 9, and then goes back to 10 for two
            // lines; without a space after index 0 it stays one line at 9 even if it overflows.
            if (BugArt.Width(Mono, _cFs, s) > box)
            {
                int k = s.IndexOf(' ');
                if (k > 0) { _cFs = 10; _c1 = s[..k]; _c2 = s[(k + 1)..]; }
            }
            _c1W = BugArt.Width(Mono, _cFs, _c1);
            _c2W = BugArt.Width(Mono, _cFs, _c2);
        }

        private void PaintOver(CanvasItem ci)
        {
            if (!_filled) return;
            float cx = Cx;
            // La temporada, arriba a la derecha.
            if (_c1.Length > 0)
            {
                // Both corner lines are right-aligned to x 186.5.
                ci.DrawString(Mono, new Vector2(195f - 8.5f - _c1W,
                    BugArt.Mid(Mono, _cFs, CornerTop)), _c1,
                    HorizontalAlignment.Left, -1, _cFs, BugArt.Soft);
                if (_c2.Length > 0)
                    ci.DrawString(Mono, new Vector2(195f - 8.5f - _c2W,
                        BugArt.Mid(Mono, _cFs, 28f)), _c2,
                        HorizontalAlignment.Left, -1, _cFs, BugArt.Soft);
            }
            // The name band runs from y 69 for 23 px, and the role line sits 5 px below it at 97.
            float bandT = 69f;
            var band = new Rect2(cx - _bandW / 2, bandT, _bandW, BandH);
            ci.DrawRect(band, BugArt.Ink);
            float tx = cx - (_nameW + _numW) / 2;
            // The name is centred vertically at y 81, 12 px into the band.
            float by = BugArt.Mid(Fonts.Display, _nameFs, bandT + 4f + 8f);
            ci.DrawString(Fonts.Display, new Vector2(tx, by), _name, HorizontalAlignment.Left, -1, _nameFs, Palette.Card);
            if (_num.Length > 0) ci.DrawString(Fonts.Display, new Vector2(tx + _nameW, by), _num,
                HorizontalAlignment.Left, -1, _nameFs, Palette.RedSoft);
            float roleY = bandT + BandH + RoleGap;
            ci.DrawString(MonoSp, new Vector2(cx - _roleW / 2, BugArt.Base(MonoSp, 10, roleY)),
                _role, HorizontalAlignment.Left, -1, 10, BugArt.Muted);
            float attY = AttY;
            float ax0 = AttX0;
            for (int k = 0; k < 3; k++)
            {
                float ax = ax0 + k * 36;
                // Numbers are centred on the column centre ax + 13, above a 26 px bar.
                ci.DrawString(Fonts.Display, new Vector2(ax + 13 - _attW[k] / 2, BugArt.Base(Fonts.Display, 17, attY)),
                    _attS[k], HorizontalAlignment.Left, -1, 17, BugArt.Ink);
                var track = new Rect2(ax, attY + 19f, 26, 3);
                ci.DrawRect(track, BugArt.PaperDark);
                // Fill fraction: a value of 15 fills 26 * 0.75 = 19.5 px; values are clamped to
                // 0..20, and 0 draws no fill.
                float w = Math.Clamp(_att[k], 0, 20) / 20f;
                if (w > 0) ci.DrawRect(new Rect2(track.Position, new Vector2(26 * w, 3f)), _tone[k]);
                // The label line sits at attY + HeadH = 137.
                ci.DrawString(MonoSemi, new Vector2(ax + 13 - _labW[k] / 2,
                    BugArt.Base(MonoSemi, 8, attY + FichasCard.HeadH)), _lab[k],
                    HorizontalAlignment.Left, -1, 8, BugArt.Muted);
            }
        }

        private sealed partial class Over : Control
        {
            private readonly Half _h;
            /// <summary>
            /// Covers the whole half and ignores the mouse, so hit tests stay with the card.
            /// </summary>
            public Over(Half h) { _h = h; MouseFilter = MouseFilterEnum.Ignore; Size = new Vector2(HalfW, BodyH); }
            public override void _Draw() => _h.PaintOver(this);
        }
    }

    private sealed partial class VsMark : Control
    {
        /// <summary>
        /// Measured once and shared by every badge.
        /// </summary>
        private static readonly float VsW = BugArt.Width(Fonts.Display, 12, "VS");

        public VsMark() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            // Fills of radius 16, 14 and 12 leave a 2 px ink ring and a 2 px card ring around the
            // red disc.
            DrawCircle(Vector2.Zero, 16f, BugArt.Ink, true, -1f, true);
            DrawCircle(Vector2.Zero, 14f, Palette.Card, true, -1f, true);
            DrawCircle(Vector2.Zero, 12f, BugArt.Red, true, -1f, true);
            DrawString(Fonts.Display, new Vector2(-VsW / 2, BugArt.Mid(Fonts.Display, 12, 0.5f)), "VS",
                HorizontalAlignment.Left, -1, 12, Palette.Card);
        }
    }
}
