using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Season;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Rueda de Series: muestra la serie del usuario juego a juego — los juegos
/// ya jugados con su figura, el próximo con los abridores y los que no hacen
/// falta punteados. La rueda suave (lift-on-hover): por slot, "Lift"(0..1);
/// el slot actual y el del hover suben ~2px con su card-outline.
/// </summary>
internal sealed partial class CalPlayoffRow : Control
{
    public const int Slots = 7;      // serie a siete juegos
    public const float Pad = 8f;
    public const float RowW = 740f;
    public const float SlotH = 258f;
    public const float Gap = 8f;
    const float In = 9f;             // margen interior izquierdo de la card

    enum Kind { Played, Next, Maybe, Unneeded }
    sealed class Slot
    {
        public Kind Kind;
        public string Head = "", J = "", Side = "", Score = "", Chip = "";
        public string FigName = "", FigPos = "", Away = "", Home = "", Line1 = "", Line2 = "";
        public bool Win, NowGame;
        public int ScoreSize = 34, FigSize = 17, AwaySize = 17, HomeSize = 17, HeadSize = 18;
        public Texture2D FigLogo, AwayLogo, HomeLogo;
        public float FigPosW, JW, ChipW;
        public float Lift, LiftFrom, LiftTo;
        public float LiftT = 1f;
    }

    readonly Slot[] _s = new Slot[Slots];
    readonly System.Action<int> _click;
    readonly float _slotW;
    readonly CalFace[] _fig = new CalFace[Slots];   // figura de cada juego ya jugado
    readonly CalFace _away, _home;                  // abridores del próximo juego
    int _cur = -1, _hover = -1, _next = -1;         // _next: el juego "PRÓX./HOY"
    readonly StyleBoxFlat _outline = NewOutline();
    // Lo que el mouse puede abrir: por juego jugado i, figura i*3, nombre i*3+1 y logo i*3+2;
    // los abridores del próximo juego desde LNext.
    readonly CalLinks _links = new CalLinks(7 * 3 + 6, 7);
    /// <summary>
    /// Link index layout: played game i owns indices i*3..i*3+2 (face, name, logo), so seven games
    /// use 0..20. The starters start at 21 and use 21..26, which matches the capacity of 27 given
    /// to CalLinks.
    /// </summary>
    const int LNext = 7 * 3;                        // LNext..+2 = visitante (logo, cara, nombre), LNext+3..+5 = local

    const string More = "VER ›";
    readonly float _moreW;

    static readonly Font HeadF = CalDraw.Sp(CalDraw.BC8, 1);
    static readonly Font MonoF = CalDraw.M6;
    static readonly Font LabF = CalDraw.Sp(CalDraw.M6, 1);
    static readonly Font ScoreF = CalDraw.BC8;
    static readonly Font NameF = CalDraw.BC8;
    static readonly Font ChipF = CalDraw.Sp(CalDraw.BC7, 1);
    static readonly Font MoreF = CalDraw.Sp(CalDraw.BC8, 1);
    static readonly Font MaybeF = CalDraw.B5;
    static readonly Font SideF = CalDraw.BC7;

    public CalPlayoffRow(System.Action<int> click)
    {
        _click = click;
        // Seven slots share the row width minus six gaps; floored so slot edges land on whole
        // pixels. With RowW 740 and Gap 8: (740 - 48) / 7 = 98.86, floored to 98, so the row ends
        // up 6px short of RowW on the right.
        _slotW = Mathf.Floor((RowW - 6f * Gap) / Slots);
        Size = new Vector2(RowW + 2f * Pad, SlotH + 2f * Pad);
        CustomMinimumSize = Size;
        MouseFilter = MouseFilterEnum.Stop;
        for (int i = 0; i < Slots; i++)
        {
            _s[i] = new Slot();
            _fig[i] = new CalFace(new Vector2(60f, 48f), 45f);  // 60x48, Number 30px (·1.5)
            AddChild(_fig[i]);
        }
        _away = new CalFace(new Vector2(44f, 44f), 36f);
        _home = new CalFace(new Vector2(44f, 44f), 36f);
        AddChild(_away);
        AddChild(_home);
        _moreW = CalDraw.W(MoreF, 16, More);
        // Separado de los slots: si no, sacar el mouse de la fila deja el hover encendido.
        MouseExited += () => { SetHover(-1); if (_links.Move(this, null, CursorShape.Arrow)) QueueRedraw(); };
    }

    /// <summary>Todas las caras de la fila: las figuras y los dos abridores.</summary>
    public IEnumerable<CalFace> Faces
    {
        get
        {
            foreach (var c in _fig) yield return c;
            yield return _away;
            yield return _home;
        }
    }

    /// <summary>El juego en curso: resaltado en la rueda.</summary>
    public void SetCurrent(int slot) { _cur = slot; Retarget(); }

    void SetHover(int slot)
    {
        if (slot == _hover) return;
        _hover = slot;
        // El cursor de mano solo en un juego JUGADO: el lift ni se anima en el
        // resto, así que el cursor no miente.
        MouseDefaultCursorShape = slot >= 0 && _s[slot].Kind == Kind.Played ? CursorShape.PointingHand : CursorShape.Arrow;
        Retarget();
    }

    // La rueda suave: cada slot anima su Lift hacia 0 ó 1 — el actual y el del
    // hover suben ~2px —, el mismo lerp con EaseOut que las cards de salón.
    void Retarget()
    {
        bool any = false;
        for (int i = 0; i < Slots; i++)
        {
            var sl = _s[i];
            // Hover lifts only played games. The current game lifts whatever its kind, so a Next
            // slot can still be raised by SetCurrent.
            float to = (i == _cur || (i == _hover && sl.Kind == Kind.Played)) ? 1f : 0f;
            // The animation restarts when the target changes or a previous animation has not
            // finished. It always starts from the current Lift, so a reversal in mid-flight
            // continues from where the card is and does not jump.
            if (to != sl.LiftTo || sl.LiftT < 1f) { sl.LiftFrom = sl.Lift; sl.LiftTo = to; sl.LiftT = 0f; any = true; }
        }
        if (any) Animating?.Invoke();
    }

    /// <summary>
    /// Carga la serie del usuario: por cada juego, ya jugado (marcador y
    /// figura), próximo (abridores) o sin jugar (hace falta o no hizo falta).
    /// </summary>
    public void Set(CalendarData d, CalSeries s)
    {
        var lg = d.C.League;
        // Everything from the previous series is reset first: faces, links and logos. Otherwise a
        // shorter new series would keep stale starters or clickable figures.
        _next = -1;
        _away.Set(null, -1);
        _home.Set(null, -1);
        _links.Clear();
        for (int i = 0; i < Slots; i++)
        {
            var sl = _s[i];
            _fig[i].Set(null, -1);
            sl.FigLogo = sl.AwayLogo = sl.HomeLogo = null;
            sl.Head = $"JUEGO {i + 1}";
            // Lays out Cw - 24, leaving room for the win/loss badge that DrawPlayed draws 20px
            // wide at the right edge.
            sl.HeadSize = CalDraw.Fit(HeadF, 18, 15, sl.Head, Cw - 24f).Item2;
            // Slots past the list of games have no game object. Once the series is over they read
            // "no hizo falta"; while it is still going they read "si hace falta".
            if (i >= s.Games.Count)
            {
                // La serie acabó o no hace falta: el juego no existe.
                sl.Kind = s.Done ? Kind.Unneeded : Kind.Maybe;
                sl.J = "";
                sl.Line1 = s.Done ? "no hizo" : "si hace";
                sl.Line2 = "falta";
                continue;
            }
            var g = s.Games[i];
            sl.J = $"J{g.Jornada}";
            sl.JW = CalDraw.W(MonoF, 12, sl.J);
            if (g.Played)
            {
                sl.Kind = Kind.Played;
                sl.Win = g.Win;
                sl.Side = sl.J + " · " + (g.UserHome ? "CASA" : "VISITA");
                (sl.Score, sl.ScoreSize) = CalDraw.Fit(ScoreF, 36, 22, $"{g.Rf}-{g.Ra}", Cw);
                if (g.Fig is { } fg)
                {
                    var pl = lg.Player(fg.PlayerId); var tm = lg.Team(fg.TeamId);
                    (sl.FigName, sl.FigSize) = CalDraw.Fit(NameF, 18, 13, pl.LastName.ToUpperInvariant(), Cw);
                    sl.FigPos = fg.IsPitcher ? "LANZ." : PositionInfo.Abbr(fg.Position);
                    sl.FigPosW = CalDraw.W(LabF, 12, sl.FigPos);
                    sl.FigLogo = Ui.Art.Logo(tm.Abbr);
                    _fig[i].Set(tm, fg.PlayerId);
                    // Los links coinciden con lo dibujado en DrawPlayed: cara,
                    // nombre centrado y logo junto a la posición.
                    var r = SlotRect(i); float x0 = r.Position.X + In, y0 = r.Position.Y + 12f;
                    float npW = CalDraw.W(NameF, sl.FigSize, sl.FigName);
                    var fref = Ui.CardRef.Player(fg.PlayerId);
                    _links.Set(i * 3, new(Mathf.Round(r.Position.X + (r.Size.X - 60f) / 2f), y0 + 112f, 60f, 48f), fref, i);
                    _links.SetText(i * 3 + 1, x0 + (Cw - npW) / 2f, y0 + 164f, 22f, npW, sl.FigSize, fref, i);
                    float tboxW = 24f + sl.FigPosW, tx = Mathf.Round(x0 + (Cw - tboxW) / 2f);
                    if (sl.FigLogo is not null)
                        _links.Set(i * 3 + 2, Ui.Art.FitRect(sl.FigLogo, new(tx, y0 + 189f, 20f, 16f)), Ui.CardRef.Team(fg.TeamId), i);
                }
                else { sl.FigName = "—"; sl.FigSize = 18; sl.FigPos = ""; sl.FigPosW = 0f; }
            }
            else
            {
                // El próximo juego que el usuario aún no ha jugado: "PRÓX."/"HOY" + abridores.
                sl.Kind = Kind.Next;
                // If more than one game is unplayed, the last one wins and becomes _next. Place
                // positions the starter faces for _next only.
                _next = i;
                sl.NowGame = g.Now;
                sl.Chip = g.Now ? "HOY" : "PRÓX.";
                sl.ChipW = Mathf.Ceil(CalDraw.W(ChipF, 12, sl.Chip)) + 12f;
                sl.AwayLogo = Ui.Art.Logo(lg.Team(g.AwayId).Abbr);
                sl.HomeLogo = Ui.Art.Logo(lg.Team(g.HomeId).Abbr);
                (sl.Away, sl.AwaySize) = StarterName(d, g.AwayStart);
                (sl.Home, sl.HomeSize) = StarterName(d, g.HomeStart);
                // Con abridor anunciado, su cara; sin él, solo "POR DEFINIR".
                if (g.AwayStart is { } aS) _away.Set(lg.Team(g.AwayId), aS.PlayerId); else _away.Set(null, -1);
                if (g.HomeStart is { } hS) _home.Set(lg.Team(g.HomeId), hS.PlayerId); else _home.Set(null, -1);
                var r = SlotRect(i); float x0n = r.Position.X + In, y0n = r.Position.Y + 12f;
                // The starter rows sit at 74 and 146 below the card top. DrawNext and Place use
                // the same offsets.
                StarterLinks(i, x0n, y0n + 74f, sl.AwayLogo, g.AwayId, g.AwayStart, sl.Away, sl.AwaySize, LNext);
                StarterLinks(i, x0n, y0n + 146f, sl.HomeLogo, g.HomeId, g.HomeStart, sl.Home, sl.HomeSize, LNext + 3);
            }
        }
        // Loading snaps every animation to its end. Lift keeps its old value until SnapLift or
        // Retarget moves it.
        for (int i = 0; i < Slots; i++) _s[i].LiftT = 1f;   // estado inicial: en reposo
        Place(); QueueRedraw();
    }

    // Los links de un abridor: el logo de su equipo, su cara y su nombre.
    void StarterLinks(int group, float x0, float top, Texture2D logo, int teamId,
                      ProbableStart? st, string name, int size, int slot)
    {
        if (logo is not null)
            _links.Set(slot, Ui.Art.FitRect(logo, new(x0 + 48f, top + 8f, Cw - 48f, 28f)), Ui.CardRef.Team(teamId), group);
        // With no announced starter, only the team logo stays clickable. The face and name get no
        // link, so "POR DEFINIR" cannot be opened.
        if (st is not { } p) return;
        var pref = Ui.CardRef.Player(p.PlayerId);
        float w = CalDraw.W(NameF, size, name);
        _links.Set(slot + 1, new(x0, top, 44f, 44f), pref, group);
        _links.SetText(slot + 2, x0 + (Cw - w) / 2f, top + 46f, 20f, w, size, pref, group);
    }

    // El nombre del abridor a su tamaño, o "POR DEFINIR" si no está anunciado.
    (string, int) StarterName(CalendarData dd, ProbableStart? st) => st is not { } p
        ? ("POR DEFINIR", 13)
        : CalDraw.Fit(NameF, 17, 13, dd.C.League.Player(p.PlayerId).LastName.ToUpperInvariant(), Cw);

    // ---------- geometría ----------
    float Cw => _slotW - 6f - 12f;
    /// <summary>
    /// Slot rects are computed without the lift. Hit testing with SlotAt therefore ignores the ~2px
    /// raise.
    /// </summary>
    Rect2 SlotRect(int i) => new(Pad + i * (_slotW + Gap), Pad, _slotW, SlotH);

    // La figura y los abridores vuelan con su slot: la rueda es un acorde y no
    // se parte. Sus logos y Maybe, no: son fondo y van en _Draw.
    void Place()
    {
        for (int i = 0; i < Slots; i++)
        {
            var r = SlotRect(i);
            // A Lift of 1 moves the card 2px up and 2px left. The same offset goes into
            // _links.Off[i] so the link hit areas follow the card.
            float e = -2f * _s[i].Lift;
            _links.Off[i] = new(e, e);
            _fig[i].Position = new(Mathf.Round(r.Position.X + (r.Size.X - 60f) / 2f) + e,
                                   r.Position.Y + 12f + 112f + e);
            // A played game without a figure shows no face: its face was Set(null) in Set, which
            // leaves PlayerId negative.
            _fig[i].Visible = _s[i].Kind == Kind.Played && _fig[i].PlayerId >= 0;
        }
        if (_next >= 0)
        {
            var r = SlotRect(_next);
            float e = -2f * _s[_next].Lift;
            float x = r.Position.X + In + e, y0 = r.Position.Y + 12f + e;
            _away.Position = new(x, y0 + 74f);
            _home.Position = new(x, y0 + 146f);
        }
        // The starter faces are hidden when there is no next game or no announced starter, so
        // faces from a previous series never stay on screen.
        _away.Visible = _next >= 0 && _away.PlayerId >= 0;
        _home.Visible = _next >= 0 && _home.PlayerId >= 0;
    }

    // ---------- lift + outline del slot actual y del hover ----------
    static StyleBoxFlat NewOutline()
    {
        var o = new StyleBoxFlat { BgColor = CalDraw.Clear, AntiAliasing = true };
        o.SetBorderWidthAll(3); o.SetCornerRadiusAll(9);  // card-outline SOLO en estados actuales
        return o;
    }

    // ---------- input: la figura, sus logos y los abridores ----------
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            SetHover(SlotAt(mm.Position));
            // SetHover sets a cursor first, and the line below overrides it, so a link takes
            // priority over the slot's cursor.
            if (_links.Move(this, mm.Position, RestCursor)) QueueRedraw();
            // El cursor: mano sobre un link; si no, el de reposo.
            MouseDefaultCursorShape = _links.Hover >= 0 ? CursorShape.PointingHand : RestCursor;
            return;
        }

        // El link: PRIMERO, para ganarle al click del juego.
        if (e is InputEventMouseButton lm && lm.Pressed && lm.ButtonIndex == MouseButton.Left
            && _links.Click(lm.Position))
        {
            AcceptEvent();
            return;
        }

        // El click en un slot abre su juego.
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            int slot = SlotAt(b.Position);
            // Any slot, including Maybe or Unneeded ones, is passed to _click. The caller decides
            // what an empty slot opens.
            if (slot >= 0) { _click(slot); AcceptEvent(); }
        }
    }

    // El cursor de reposo — el mismo criterio de SetHover.
    Control.CursorShape RestCursor
        => _hover >= 0 && _s[_hover].Kind == Kind.Played ? CursorShape.PointingHand : CursorShape.Arrow;

    int SlotAt(Vector2 p)
    {
        for (int i = 0; i < Slots; i++) if (SlotRect(i).HasPoint(p)) return i;
        return -1;
    }

    // ---------- render ----------
    public override void _Draw()
    {
        for (int i = 0; i < Slots; i++)
        {
            var sl = _s[i];
            var r = SlotRect(i);
            if (sl.Kind is Kind.Maybe or Kind.Unneeded)
            {
                DrawMaybe(r, sl);  // el fondo del slot, fuera del lift de la card
                continue;
            }
            float off = -2f * sl.Lift;  // arriba y a la izquierda
            var card = new Rect2(r.Position + new Vector2(off, off), r.Size);
            // The red outline appears only on the current slot, and its alpha follows the lift. A
            // slot that is only hovered gets the shadow and the lift but no outline.
            if (sl.Lift > 0.01f && i == _cur) { _outline.BorderColor = new Color(CalDraw.Red, sl.Lift); DrawStyleBox(_outline, card.Grow(6f)); }
            // The shadow grows from 4 to 6 with the lift, so the card looks higher.
            CalDraw.Box(this, card, CalDraw.Card, CalDraw.Ink, 3, 6, 4f + 2f * sl.Lift);
            float x0 = card.Position.X + In, y0 = card.Position.Y + 12f, cw = Cw;
            CalDraw.Text(this, HeadF, sl.HeadSize, sl.Head, x0, y0, 22, CalDraw.Ink);
            if (sl.Kind == Kind.Played) DrawPlayed(i, sl, x0, y0, cw, card);
            else DrawNext(sl, x0, y0, cw);
        }
        _links.DrawHover(this);
    }

    void DrawPlayed(int i, Slot sl, float x0, float y0, float cw, Rect2 r)
    {
        CalDraw.GP(this, new Rect2(x0 + cw - 20f, y0 + 1f, 20f, 20f), sl.Win, 14);
        CalDraw.Text(this, SideF, 14, sl.Side, x0, y0 + 28f, 20f, CalDraw.Ink2);
        CalDraw.Text(this, ScoreF, sl.ScoreSize, sl.Score, x0, y0 + 54f, 38f, CalDraw.Ink, HorizontalAlignment.Center, cw);
        DrawLine(new Vector2(x0, y0 + 96.75f), new Vector2(x0 + cw, y0 + 96.75f), CalDraw.Rule, 1.5f);

        // La figura: su nombre y, debajo, logo + posición.
        CalDraw.Text(this, LabF, 12, "FIGURA", x0, y0 + 102f, 16f, CalDraw.Red);
        CalDraw.Text(this, NameF, sl.FigSize, sl.FigName, x0, y0 + 164f, 22f,
            _links.IsHover(i * 3 + 1) ? CalDraw.Red : CalDraw.Ink, HorizontalAlignment.Center, cw);
        if (sl.FigPos.Length > 0)
        {
            float boxW = 24f + sl.FigPosW;
            float tx = Mathf.Round(x0 + (cw - boxW) / 2f);
            CalDraw.Logo(this, sl.FigLogo, new Rect2(tx, y0 + 189f, 20f, 16f));
            CalDraw.Text(this, LabF, 12, sl.FigPos, tx + 24f, y0 + 187f, 20f, CalDraw.Ink);
        }

        // VER › (link rojo a la derecha), subrayado con el lift
        float lx = x0 + cw - _moreW, ly = r.End.Y - 3f - 10f - 20f;
        CalDraw.Text(this, MoreF, 16, More, lx, ly, 20f, CalDraw.Red);
        if (sl.Lift > 0.01f) DrawLine(new Vector2(lx, ly + 19f), new Vector2(lx + _moreW, ly + 19f), new Color(CalDraw.Red, sl.Lift), 2f);
    }

    void DrawNext(Slot sl, float x0, float y0, float cw)
    {
        var chip = new Rect2(x0, y0 + 28f, sl.ChipW, 20f);
        DrawStyleBox(sl.NowGame ? CalDraw.Flat(CalDraw.Red, CalDraw.Red, 0, 3) : CalDraw.Flat(CalDraw.Card, CalDraw.Ink, 2, 3), chip);
        CalDraw.Text(this, ChipF, 12, sl.Chip, chip.Position.X, chip.Position.Y + 1f, 19f, sl.NowGame ? CalDraw.Card : CalDraw.Ink, HorizontalAlignment.Center, chip.Size.X);
        CalDraw.Text(this, MonoF, 12, sl.J, x0 + cw - sl.JW, y0 + 28f, 20f, CalDraw.Ink2);
        CalDraw.Text(this, LabF, 12, "ABRIDORES", x0, y0 + 54f, 16f, CalDraw.Red);

        // Visitante arriba, local abajo; sus caras las coloca Place.
        StarterDraw(x0, y0 + 74f, cw, sl.AwayLogo, sl.Away, sl.AwaySize, _away.PlayerId >= 0, _links.IsHover(LNext + 2));
        StarterDraw(x0, y0 + 146f, cw, sl.HomeLogo, sl.Home, sl.HomeSize, _home.PlayerId >= 0, _links.IsHover(LNext + 5));
    }

    // Una fila de abridor sobre el fondo de la card: su línea de arriba, su
    // logo y su nombre (centrados).
    void StarterDraw(float x0, float top, float cw, Texture2D logo, string name, int size, bool known, bool hover)
    {
        DrawLine(new Vector2(x0, top - 3.25f), new Vector2(x0 + cw, top - 3.25f), CalDraw.Rule, 1.5f);
        CalDraw.Logo(this, logo, new Rect2(x0 + 48f, top + 8f, cw - 48f, 28f));
        CalDraw.Text(this, NameF, size, name, x0, top + 46f, 20f,
            hover ? CalDraw.Red : (known ? CalDraw.Ink : CalDraw.Ink2), HorizontalAlignment.Center, cw);
    }

    // ---------- lift ----------
    /// <summary>Asienta los lifts sin animación: solo el slot actual queda arriba.</summary>
    public void SnapLift()
    {
        for (int i = 0; i < Slots; i++)
        {
            var sl = _s[i]; sl.LiftT = 1f; sl.Lift = sl.LiftTo = i == _cur ? 1 : 0;
        }
        Place();
        QueueRedraw();
    }

    /// <summary>
    /// Each animation lasts 0.2 s: a 60 fps frame (dt 0.0167) advances LiftT by about 0.083. Step
    /// returns true while any slot is still moving, so the caller knows to keep stepping.
    /// </summary>
    public bool Step(float dt)
    {
        bool ani = false;
        for (int i = 0; i < Slots; i++)
        {
            var sl = _s[i];
            if (sl.LiftT >= 1f) continue;
            sl.LiftT = Mathf.Min(1f, sl.LiftT + dt / 0.2f);
            // Ease shapes the progress between LiftFrom and LiftTo. At the end Lift is exactly
            // LiftTo, because LiftT is clamped to 1.
            sl.Lift = sl.LiftFrom + (sl.LiftTo - sl.LiftFrom) * CalDraw.Ease(sl.LiftT);
            ani |= sl.LiftT < 1f;
        }
        Place();
        QueueRedraw();
        return ani;
    }

    public System.Action Animating;

    // Juegos sin jugar: texto en tinta al 78% y línea fina discontinua al 45%.
    static readonly Color Light = new(0.17f, 0.21f, 0.35f, 0.78f), LightLine = new(0.17f, 0.21f, 0.35f, 0.45f);

    /// <summary>Juegos sin jugar: rectángulo con línea fina discontinua (gris claro) + texto gris.</summary>
    void DrawMaybe(Rect2 r, Slot sl)
    {
        // Las aristas van pegadas al slot, sin lift.
        var a = r.Position + Vector2.One; var b = r.End - Vector2.One;
        DrawDashedLine(a, new Vector2(b.X, a.Y), LightLine, 2f, 5f);
        DrawDashedLine(new Vector2(b.X, a.Y), b, LightLine, 2f, 5f);
        DrawDashedLine(b, new Vector2(a.X, b.Y), LightLine, 2f, 5f);
        DrawDashedLine(new Vector2(a.X, b.Y), a, LightLine, 2f, 5f);
        float x0 = r.Position.X + In, y0 = r.Position.Y + 12f, cw = Cw;
        CalDraw.Text(this, HeadF, sl.HeadSize, sl.Head, x0, y0, 22, Light);
        // Centres the two 20px lines of text vertically in the slot.
        float cy = r.Position.Y + (r.Size.Y - 40f) / 2f;
        CalDraw.Text(this, MaybeF, 15, sl.Line1, x0, cy, 20, Light, HorizontalAlignment.Center, cw);
        CalDraw.Text(this, MaybeF, 15, sl.Line2, x0, cy + 20f, 20, Light, HorizontalAlignment.Center, cw);
    }
}
