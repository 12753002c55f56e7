/*
 * Renders one calendar grid cell as a Godot Control that shows a played game, an upcoming game or
 * an empty slot. Set turns CalendarData and a CalGame into cached strings, measured widths, face
 * children and clickable link rectangles, and _Draw paints only from those cached fields. Hover
 * and the current flag feed Retarget, which starts a lift ease. Step then advances that ease, and
 * Place moves the faces and link offsets by the same amount _Draw shifts the card. A left click
 * tries the sub-links first and otherwise calls the click callback with the card's slot.
 */
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Tarjeta de un juego en el calendario — el partido de la grilla.
/// Modo Jugado: chip FINAL, marcador y lugar, figura del juego con su
/// posición y logo, ganador y perdedor con su récord, y "VER ANOTACIÓN".
/// Modo Programado: chip POR JUGAR (o EN JUEGO) y los abridores probables
/// con su logo, su cara y su ficha de descanso.
/// </summary>
internal sealed partial class CalGameCard : Control
{
    /// <summary>
    /// Selects the draw branch. Empty is both the starting state before any Set and the state for a
    /// null game. Only Played lets hover raise the card.
    /// </summary>
    private enum Kind
    {
        Played,
        Upcoming,
        Empty
    }

    /// <summary>
    /// El centro del link <paramref name="slot"/> <b>ahora</b>: su reposo
    /// desplazado por el levantamiento en curso. null si el link no existe hoy.
    /// </summary>
    internal Vector2? QaLink(int slot) => _links.Center(slot);

    /// <summary>El juego aún no se ha jugado.</summary>
    internal bool QaUpcoming => _kind == Kind.Upcoming;

    /// <summary>
    /// The control measures CardW + 2·Pad by CardH + 2·Pad, which is 252 by 274. The padding leaves
    /// room for the 2-pixel lift offset and the 6-pixel halo drawn around the card.
    /// </summary>
    public const float Pad = 8f;
    public const float CardW = 236f;
    public const float CardH = 258f;

    /// <summary>
    /// 236 minus a 15-pixel inset on each side (X0 = Pad + 15) gives 206. Right-aligned items such
    /// as the chip, the venue and the position end at X0 + Cw.
    /// </summary>
    const float Cw = 206f;                 // ancho útil interior

    // Slots de los links de la tarjeta.
    internal const int LFigFace = 0;
    internal const int LFigName = 1;
    internal const int LFigLogo = 2;
    internal const int LWin = 3;
    internal const int LLoss = 4;
    /// <summary>
    /// StarterLinks writes to slot, slot+1 and slot+2 starting from the logo slot. So each starter
    /// block must keep the order logo, face, name.
    /// </summary>
    internal const int LAwayLogo = 5;
    internal const int LAwayFace = 6;
    internal const int LAwayName = 7;
    internal const int LHomeLogo = 8;
    internal const int LHomeFace = 9;
    internal const int LHomeName = 10;

    // Origen del contenido dentro de la tarjeta.
    float X0 => Pad + 15f;
    /// <summary>
    /// This is the rest origin of 23,23. Draw code and Place add the lift offset on top of it.
    /// </summary>
    float Y0 => Pad + 15f;

    /// <summary>
    /// Invoked by Retarget each time a new lift target is set, so a listener knows Step has work to
    /// do.
    /// </summary>
    public System.Action Animating;

    /// <summary>Cursor de la tarjeta fuera de los links.</summary>
    Control.CursorShape _rest;

    /// <summary>
    /// Passed to _click when the card body, not a sub-link, is pressed.
    /// </summary>
    readonly int _slot;
    readonly System.Action<int> _click;
    readonly CalFace _fig, _away, _home;
    /// <summary>
    /// A single style box reused for the current-card halo. Its border alpha is rewritten on every
    /// draw.
    /// </summary>
    readonly StyleBoxFlat _outline = NewOutline();

    static StyleBoxFlat NewOutline()
    {
        var f = new StyleBoxFlat { BgColor = CalDraw.Clear, AntiAliasing = true };
        f.SetBorderWidthAll(3);
        f.SetCornerRadiusAll(9);
        return f;
    }
    /// <summary>
    /// The 11 link slots match the constants 0 to 10. Off[0] is the offset Place applies to all of
    /// them.
    /// </summary>
    readonly CalLinks _links = new(11, 1);

    Kind _kind = Kind.Empty;
    /// <summary>
    /// _lift is the current 0..1 raise, _liftFrom and _liftTo are the ease endpoints, and _liftT is
    /// the progress. _liftT starts at 1, so no animation is pending.
    /// </summary>
    float _lift, _liftFrom, _liftTo, _liftT = 1f;
    bool _hover;
    bool _cur;

    string _head = "";
    string _chip = "", _score = "", _where = "";
    string _figName = "", _figStat = "", _figPos = "";
    string _wName = "", _wRec = "", _lName = "", _lRec = "";
    int _figSize = 20;
    Color _chipBg = CalDraw.Ink, _chipFg = CalDraw.Card;
    bool _chipOutline;
    bool _win;
    bool _hasW, _hasL;
    Texture2D _figLogo, _awayLogo, _homeLogo;

    // Medidas fijas del reposo (se calculan en Set, no en cada draw).
    float _chipW, _whereW, _figPosW, _wNameW, _lNameW;
    float _moreW;
    const string More = "VER ANOTACIÓN ›";
    static readonly Font HeadF = CalDraw.Sp(CalDraw.BC8, 1),
                         ChipF = CalDraw.Sp(CalDraw.BC7, 1),
                         ScoreF = CalDraw.BC8,
                         MonoSp = CalDraw.Sp(CalDraw.M6, 1),
                         LabF = CalDraw.Sp(CalDraw.M6, 1),
                         NameF = CalDraw.BC8,
                         StatF = CalDraw.M6,
                         DecF = CalDraw.B6,
                         EmF = CalDraw.M6,
                         MoreF = CalDraw.Sp(CalDraw.BC8, 1),
                         WordF = CalDraw.Sp(CalDraw.BC8, 1);

    /// <summary>Un starter probable: nombre, línea y ficha de descanso.</summary>
    sealed class StarterRow
    {
        /// <summary>
        /// Name is "POR DEFINIR" when no starter is known. Cells is how many of the 8 fatigue cells
        /// are filled, and Col is picked from Word.
        /// </summary>
        public string Name = "";
        public bool Known;
        public string Line = "";
        public int Size = 18;          // tamaño de letra del nombre
        public int Cells;
        public string Word = "";
        public Color Col = CalDraw.Green;
    }
    /// <summary>
    /// Away and home rows are reused and overwritten on each Set.
    /// </summary>
    readonly StarterRow _sa = new(), _sh = new();

    public CalGameCard(int slot, System.Action<int> click)
    {
        _slot = slot;
        _click = click;
        // The minimum size is pinned to the same padded size so layout never shrinks the card.
        Size = new Vector2(CardW + Pad * 2, CardH + Pad * 2);
        CustomMinimumSize = Size;
        MouseFilter = MouseFilterEnum.Stop;

        // Face sizes match their link rectangles: 60×48 for the figure and 48×46 for the starters.
        // Place sets their positions.
        _fig = new CalFace(new Vector2(60, 48), 45f);
        _away = new CalFace(new Vector2(48, 46), 36f);
        _home = new CalFace(new Vector2(48, 46), 36f);
        AddChild(_fig);
        AddChild(_away);
        AddChild(_home);

        // More is constant, so its width is measured only once.
        _moreW = CalDraw.W(MoreF, 16, More);

        // Passing a null position to the links drops any link highlight and restores the rest
        // cursor when the pointer leaves the control.
        MouseExited += () =>
        {
            SetHover(false);
            if (_links.Move(this, null, _rest)) QueueRedraw();
        };
    }

    public bool Played => _kind == Kind.Played;

    /// <summary>
    /// Las caras de la tarjeta: la figura y los dos abridores.
    /// </summary>
    public IEnumerable<CalFace> Faces
    {
        get { yield return _fig; yield return _away; yield return _home; }
    }

    public void Set(CalendarData d, CalGame g)
    {
        var league = d.C.League;
        // Faces are reset to player -1 so Place hides them unless this game assigns a player.
        // Links are cleared so slots from the previous game stop being clickable.
        _fig.Set(null, -1); _away.Set(null, -1); _home.Set(null, -1);
        _links.Clear();

        // Text fields from an earlier game are left as they are, but the Empty branch of _Draw
        // returns before using them.
        if (g == null)
        {
            _kind = Kind.Empty;
            _head = "";
            Place(); QueueRedraw();
            _rest = MouseDefaultCursorShape = Control.CursorShape.Arrow;
            return;
        }

        // For example, Number 12 and Jornada 3 give "JUEGO 12 · J3".
        _head = $"JUEGO {g.Number} · J{g.Jornada}";

        if (g.Played)
        {
            _kind = Kind.Played;
            _win = g.Win;
            // A win gives "FINAL · G" on green, and a loss gives "FINAL · P" on red.
            _chip = "FINAL · " + (g.Win ? "G" : "P");
            _chipBg = g.Win ? CalDraw.Green : CalDraw.Red;
            _chipFg = CalDraw.Card;
            _chipOutline = false;
            _score = $"{g.Rf}-{g.Ra}";
            _where = g.UserHome ? "EN CASA" : "@ VISITA";

            var f = g.Fig;
            // With no figure, a dash is shown and no figure links or face are set.
            if (f != null)
            {
                var fp = league.Player(f.PlayerId);
                var ft = league.Team(f.TeamId);
                _figLogo = Art.Logo(ft.Abbr);
                _figPos = f.IsPitcher ? "LANZ." : PositionInfo.Abbr(f.Position);
                // The uppercased short name is fitted with sizes 20 and 15 into 138 pixels. Both
                // the returned text and the size are kept, because the link width below is
                // measured with them.
                var (n, size) = CalDraw.Fit(NameF, 20, 15,
                    fp.ShortName.ToUpperInvariant(), 138f);
                _figName = n; _figSize = size;
                _figStat = CalDraw.Ellipsis(StatF, 14, f.Line, 138f);
                _fig.Set(ft, f.PlayerId);
                var figRef = CardRef.Player(f.PlayerId);
                // This rectangle equals the _fig face position in Place (X0, Y0+94) and its size.
                // The shared offset keeps the two aligned while the card lifts.
                _links.Set(LFigFace, new Rect2(X0, Y0 + 94f, 60f, 48f), figRef);
                // El nombre de la figura: caja de 22 de alto.
                _links.SetText(LFigName, X0 + 68f, Y0 + 95f, 22f,
                    CalDraw.W(NameF, _figSize, _figName), _figSize, figRef);
                // Logo del club a la izquierda de la posición, alineada a la derecha.
                float right = X0 + Cw - CalDraw.W(LabF, 12, _figPos);
                if (_figLogo != null)
                    _links.Set(LFigLogo, Art.FitRect(_figLogo, new Rect2(
                        right - 4f - 24f, Y0 + 70f, 24f, 16f), 0f, 1f, 0.5f, float.MaxValue),
                        CardRef.Team(f.TeamId));
            }
            else
            {
                _figLogo = null; _figPos = ""; _figName = "—";
                _figSize = 20; _figStat = "";
            }

            // These flags gate the Decision rows. _wName and _lName are not reset when absent, but
            // they are then not drawn.
            _hasW = g.WinP != null;
            _hasL = g.LossP != null;
            if (g.WinP is int wp)
            {
                _wName = CalDraw.Ellipsis(DecF, 15, league.Player(wp).ShortName, 134f);
                // PitchRec is looked up by player id. The third element is unused here; Starter
                // reads it as the ERA.
                var (w, l, _) = d.PitchRec[wp];
                _wRec = $"{w}-{l}";
            }
            if (g.LossP is int lp)
            {
                _lName = CalDraw.Ellipsis(DecF, 15, league.Player(lp).ShortName, 134f);
                var (w, l, _) = d.PitchRec[lp];
                _lRec = $"{w}-{l}";
            }

            // Los lanzadores de decisión (G y P) abren su ficha.
            if (g.WinP is int wq)
                _links.SetText(LWin, X0 + 28f, Y0 + 156f, 20f,
                               CalDraw.W(DecF, 15, _wName), 15, CardRef.Player(wq));
            if (g.LossP is int lq)
                _links.SetText(LLoss, X0 + 28f, Y0 + 180f, 20f,
                               CalDraw.W(DecF, 15, _lName), 15, CardRef.Player(lq));

            // The rest cursor is what the links restore when the pointer leaves a sub-link.
            _rest = MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }
        else
        {
            _kind = Kind.Upcoming;
            // A game in progress gets a filled red chip. Otherwise the chip is card-coloured with
            // an ink outline.
            if (g.Now) { _chip = "EN JUEGO"; _chipBg = CalDraw.Red; _chipFg = CalDraw.Card; _chipOutline = false; }
            else { _chip = "POR JUGAR"; _chipBg = CalDraw.Card; _chipFg = CalDraw.Ink; _chipOutline = true; }

            _awayLogo = Art.Logo(league.Team(g.AwayId).Abbr);
            _homeLogo = Art.Logo(league.Team(g.HomeId).Abbr);
            // Rows are filled even for a null starter, so stale names from an earlier game never
            // show.
            Starter(d, g.AwayStart, _sa);
            Starter(d, g.HomeStart, _sh);

            if (g.AwayStart is { } sa) _away.Set(league.Team(g.AwayId), sa.PlayerId);
            if (g.HomeStart is { } sh) _home.Set(league.Team(g.HomeId), sh.PlayerId);

            // Cada fila de abridor: logo, cara y nombre enlazados.
            StarterLinks(Y0 + 56f, _awayLogo, g.AwayId, g.AwayStart, _sa, slot: LAwayLogo);
            StarterLinks(Y0 + 126f, _homeLogo, g.HomeId, g.HomeStart, _sh, slot: LHomeLogo);

            _rest = MouseDefaultCursorShape = Control.CursorShape.Arrow;
        }

        // Rounding the text width up and adding 16 leaves 8 pixels of padding on each side of the
        // chip text.
        _chipW = System.MathF.Ceiling(CalDraw.W(ChipF, 14, _chip)) + 16f;
        _whereW = CalDraw.W(MonoSp, 12, _where);
        _figPosW = CalDraw.W(LabF, 12, _figPos);
        _wNameW = CalDraw.W(DecF, 15, _wName);
        _lNameW = CalDraw.W(DecF, 15, _lName);

        Place();
        QueueRedraw();
    }

    /// <summary>
    /// Los links de una fila de abridor: el logo del equipo, y la cara y el
    /// nombre del lanzador.
    /// </summary>
    void StarterLinks(float top, Texture2D logo, int teamId,
        QualeNix.Season.ProbableStart? st, StarterRow row, int slot)
    {
        // y is the content top of the row, below the 6-pixel gap under the row rule. StarterDraw
        // uses the same value.
        float y = top + 6f;
        if (logo != null)
            _links.Set(slot, Art.FitRect(logo, new Rect2(X0, y + 15f, 24f, 26f), 0f, 0.5f, 0.5f, float.MaxValue),
                       CardRef.Team(teamId));
        // Without a probable starter, only the team logo link exists, and the face and name slots
        // stay empty.
        if (st is not { } start) return;
        var r = CardRef.Player(start.PlayerId);
        // X0+32 and y+5 equal the _away/_home positions in Place (Y0 + top + 6 + 5), so the link
        // covers the face exactly.
        _links.Set(slot + 1, new Rect2(X0 + 32f, y + 5f, 48f, 46f), r);
        // caja de 20 desde y.
        _links.SetText(slot + 2, X0 + 88f, y, 20f,
                       CalDraw.W(CalDraw.BC8, row.Size, row.Name), row.Size, r);
    }

    static void Starter(CalendarData d, ProbableStart? s, StarterRow row)
    {
        row.Known = s != null;
        if (s is not { } st) { row.Name = "POR DEFINIR"; row.Line = ""; row.Word = ""; row.Size = 18; row.Cells = 0; return; }

        var p = d.C.League.Player(st.PlayerId);
        (row.Name, row.Size) = CalDraw.Fit(CalDraw.BC8, 18, 14,
            p.ShortName.ToUpperInvariant(), 118f);
        var (w, l, era) = d.PitchRec[st.PlayerId];
        row.Line = $"{w}-{l} · {era} PCL";
        // Fatigue/100 is clamped to 0..1, and the filled cells are round((1 − mark)·8). For
        // example, Fatigue 30 gives mark 0.3, then 5.6, then 6 cells. Fatigue 150 gives 0 cells.
        float mark = (float)System.Math.Clamp(st.Fatigue / 100.0, 0.0, 1.0);
        row.Cells = System.Math.Clamp((int)System.MathF.Round((1f - mark) * 8f), 0, 8);
        row.Word = FichasCard.FatigueWord(st.Fatigue);
        // Any word other than the three listed is drawn in red.
        row.Col = row.Word switch
        {
            "FRESCO" => CalDraw.Green,
            "BIEN" => CalDraw.Bien,
            "CANSADO" => CalDraw.Ochre,
            _ => CalDraw.Red
        };
    }

    void Place()
    {
        // A full lift moves content 2 pixels up and left, the same offset _Draw applies. Faces and
        // links therefore move with the painted card.
        float lift = -2f * _lift;
        var off = new Vector2(lift, lift);
        _links.Off[0] = off;
        _fig.Position = new Vector2(X0, Y0 + 94f) + off;
        _away.Position = new Vector2(X0 + 32f, Y0 + 56f + 6f + 5f) + off;
        _home.Position = new Vector2(X0 + 32f, Y0 + 126f + 6f + 5f) + off;
        // A face is shown only in its own mode and only when Set gave it a player.
        _fig.Visible = _kind == Kind.Played && _fig.PlayerId >= 0;
        _away.Visible = _kind == Kind.Upcoming && _away.PlayerId >= 0;
        _home.Visible = _kind == Kind.Upcoming && _home.PlayerId >= 0;
    }

    // ---- estado: cur y hover -------------------------------------------

    public void SetCurrent(bool cur) { _cur = cur; Retarget(); }

    void SetHover(bool h)
    {
        if (h == _hover) return;
        _hover = h;
        Retarget();
    }

    void Retarget()
    {
        // The current card always rises. Hover raises only played cards.
        bool on = _cur || (_hover && _kind == Kind.Played);
        float to = on ? 1f : 0f;
        // Nothing happens when the target is unchanged and the ease has finished. A repeat of the
        // running target restarts the ease from the present lift.
        if (to == _liftTo && _liftT >= 1f) return;
        _liftFrom = _lift;
        _liftTo = to;
        _liftT = 0f;
        Animating?.Invoke();
    }

    public bool Step(float dt)
    {
        if (_liftT >= 1f) return false;
        // Dividing dt by 0.2 gives a 0.2-second ease. For example, dt 0.05 advances _liftT by
        // 0.25. The method returns false at once when idle and true while more frames are needed.
        _liftT = Mathf.Min(1f, _liftT + dt / 0.2f);
        _lift = _liftFrom + (_liftTo - _liftFrom) * CalDraw.Ease(_liftT);
        Place();
        QueueRedraw();
        return _liftT < 1f;
    }

    public void SnapLift()
    {
        _liftT = 1f;
        // Jumps straight to the resting state given by the current flag alone. Hover is ignored,
        // and Animating is not raised.
        _lift = _liftTo = _cur ? 1f : 0f;
        Place();
        QueueRedraw();
    }

    Rect2 CardRect => new Rect2(Pad, Pad, CardW, CardH);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            // Hover counts only inside the card rectangle, not the padding margin.
            SetHover(CardRect.HasPoint(mm.Position));
            if (_links.Move(this, mm.Position, _rest)) QueueRedraw();
        }
        else if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
                 && _links.Click(mb.Position))
        {
            AcceptEvent();
        }
        else if (e is InputEventMouseButton mb2 && mb2.Pressed && mb2.ButtonIndex == MouseButton.Left)
        {
            // Toda la tarjeta abre el juego — los sub-links (figura,
            // lanzadores, abridores) se prueban antes en el bloque de arriba.
            if (CardRect.HasPoint(mb2.Position) && _kind != Kind.Empty)
            {
                // Upcoming cards open the game on click too. Only Empty cards ignore the press.
                _click(_slot);
                AcceptEvent();
            }
        }
    }

    // ---- draw ----------------------------------------------------------

    public override void _Draw()
    {
        // This is the same offset as Place, so the drawn card matches the face positions and link
        // rectangles.
        float lift = -2f * _lift;
        var r = new Rect2(Pad + lift, Pad + lift, CardW, CardH);

        if (_kind == Kind.Empty)
        {
            // Hueco sin juego: borde tenue, sin cur ni hover.
            DrawStyleBox(CalDraw.Flat(CalDraw.Clear, new Color(CalDraw.Ink2, 0.35f),
                                      2, 6, 0), new Rect2(Pad, Pad, CardW, CardH));
            return;
        }

        // The halo alpha equals the lift, so it fades in as the current card rises.
        if (_lift > 0.01f && _cur)   // halo del cur — sólo cuando se levanta
        {
            _outline.BorderColor = new Color(CalDraw.Red, _lift);
            DrawStyleBox(_outline, r.Grow(6));
        }
        CalDraw.Box(this, r, CalDraw.Card, CalDraw.Ink, 3, 6, 4f + 2f * _lift);

        float x0 = X0 + lift, y0 = Y0 + lift;

        // barra superior: tag + chip pegado al derecho
        CalDraw.Text(this, HeadF, 20, _head, x0, y0, 24f, CalDraw.Ink);
        // The chip's right edge is x0 + Cw, using the width cached in Set.
        var chip = new Rect2(x0 + Cw - _chipW, y0 + 1.5f, _chipW, 21f);
        DrawStyleBox(_chipOutline
            ? CalDraw.Flat(CalDraw.Card, CalDraw.Ink, 2, 3, 0)
            : CalDraw.Flat(_chipBg, _chipBg, 0, 3, 0), chip);
        CalDraw.Text(this, ChipF, 14, _chip, chip.Position.X, chip.Position.Y + 1,
                     20f, _chipFg, HorizontalAlignment.Center, chip.Size.X);

        if (_kind == Kind.Played) DrawPlayed(x0, y0, r);
        else DrawUpcoming(x0, y0);

        // Link hover is drawn last so it sits above the card content.
        _links.DrawHover(this);
    }

    /// <summary>
    /// El juego jugado: GP y marcador con el lugar a la derecha; la figura
    /// del juego con su posición y el logo de su club; las decisiones (G y P)
    /// con su récord; «VER ANOTACIÓN ›» abajo a la derecha, subrayado al
    /// levantarse la tarjeta.
    /// </summary>
    void DrawPlayed(float x0, float y0, Rect2 r)
    {
        // GP y marcador.
        CalDraw.GP(this, new Rect2(x0, y0 + 31f, 30f, 30f), _win, 21);
        CalDraw.Text(this, ScoreF, 38, _score, x0 + 38f, y0 + 30f, 32f, CalDraw.Ink);
        CalDraw.Text(this, MonoSp, 12, _where,
                     x0 + Cw - _whereW, y0 + 30f, 32f, CalDraw.Ink2);

        // La figura del juego.
        CalDraw.Text(this, LabF, 12, "FIGURA DEL JUEGO",
                     x0, y0 + 68f, 20f, CalDraw.Red);
        // This is the same right edge used for the logo link in Set.
        float rightEdge = x0 + Cw - _figPosW;
        CalDraw.Text(this, LabF, 12, _figPos, rightEdge, y0 + 68f, 20f, CalDraw.Ink);
        CalDraw.Text(this, NameF, _figSize, _figName, x0 + 68f, y0 + 95f, 22f,
                     _links.IsHover(LFigName) ? CalDraw.Red : CalDraw.Ink);
        CalDraw.Text(this, StatF, 14, _figStat, x0 + 68f, y0 + 121f, 18f, CalDraw.Ink);
        CalDraw.Logo(this, _figLogo, new Rect2(rightEdge - 4f - 24f, y0 + 70f, 24f, 16f), 1f, 1f);

        // Regla superior y decisiones.
        DrawLine(new Vector2(x0, y0 + 148.75f), new Vector2(x0 + Cw, y0 + 148.75f),
                 CalDraw.Rule, 1.5f, false);

        if (_hasW) Decision(x0, y0 + 156f, true, _wName, _wNameW, _wRec, _links.IsHover(LWin));
        if (_hasL) Decision(x0, y0 + 180f, false, _lName, _lNameW, _lRec, _links.IsHover(LLoss));

        float moreX = x0 + Cw - _moreW;
        // The label sits 35 pixels above the card's bottom edge, measured from the lifted
        // rectangle.
        float moreY = r.End.Y - 3f - 12f - 20f;
        CalDraw.Text(this, MoreF, 16, More, moreX, moreY, 20f, CalDraw.Red);

        // The underline fades in with the lift, and its length is the cached label width.
        if (_lift > 0.01f)
            DrawLine(new Vector2(moreX, moreY + 19f),
                     new Vector2(moreX + _moreW, moreY + 19f),
                     new Color(CalDraw.Red, _lift), 2f, false);
    }

    void Decision(float x, float y, bool win, string name, float nameW, string rec, bool hover)
    {
        CalDraw.GP(this, new Rect2(x, y, 20f, 20f), win, 14);
        CalDraw.Text(this, DecF, 15, name, x + 28f, y, 20f,
                     hover ? CalDraw.Red : CalDraw.Ink);
        // The record starts 8 pixels after the measured name width, so it sits right after names
        // of any length.
        CalDraw.Text(this, EmF, 13, rec, x + 28f + nameW + 8f, y, 20f,
                     CalDraw.Ink2);
    }

    void DrawUpcoming(float x0, float y0)
    {
        CalDraw.Text(this, LabF, 12, "ABRIDORES PROBABLES", x0, y0 + 30f, 20f, CalDraw.Red);
        StarterDraw(x0, y0 + 56f, _awayLogo, _sa, _links.IsHover(LAwayName));
        StarterDraw(x0, y0 + 126f, _homeLogo, _sh, _links.IsHover(LHomeName));
    }

    void StarterDraw(float x0, float top, Texture2D logo, StarterRow s, bool hover)
    {
        // top = la regla superior de la fila.
        DrawLine(new Vector2(x0, top + 0.75f), new Vector2(x0 + Cw, top + 0.75f),
                 CalDraw.Rule, 1.5f, false);
        float y = top + 6f;
        // The logo rectangle is the same one passed to the logo link in StarterLinks.
        CalDraw.Logo(this, logo, new Rect2(x0, y + 15f, 24f, 26f), 1f, 0.5f);

        float x1 = x0 + 88f;
        // An unknown starter shows only the grey placeholder, drawn 18 pixels lower than a known
        // name, with no line or fatigue cells.
        if (!s.Known)
        {
            CalDraw.Text(this, CalDraw.BC8, 18, s.Name, x1, y + 18f,
                         20f, CalDraw.Ink2);
            return;
        }

        CalDraw.Text(this, CalDraw.BC8, s.Size, s.Name, x1, y, 20f,
                     hover ? CalDraw.Red : CalDraw.Ink);
        CalDraw.Text(this, CalDraw.M6, 13, s.Line, x1, y + 22f, 16f,
                     CalDraw.Ink2);
        // There are 8 cells, each 4 pixels wide on a 6-pixel pitch, spanning 46 pixels. The
        // fatigue word at x1+50 follows just after them.
        for (int id = 0; id < 8; id++)
            DrawStyleBox(CalDraw.Flat(id < s.Cells ? s.Col : CalDraw.Rule,
                                      id < s.Cells ? s.Col : CalDraw.Rule, 0, 1, 0),
                         new Rect2(x1 + id * 6f, y + 42f, 4f, 12f));
        CalDraw.Text(this, WordF, 13, s.Word, x1 + 50f, y + 40f,
                     16f, s.Col);
    }
}
