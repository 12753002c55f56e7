/*
 * Runs a 20-second pre-game intro as a hand-built timeline. The constructor requests assets and
 * shows a cover. _Process then waits up to 1.5 s for them before Build creates the elements and
 * registers animation segments through Tw and Fx, queuing heavier scenes in _steps so they are
 * built one per frame. Each frame the clock _t advances, or holds near HoldAt while the stage is
 * not ready, and Apply recomputes every channel from _t, so jumps land on a consistent state.
 * Input jumps the clock to Closer, Doors or near the end. At T, Finish hides the intro and frees
 * its nodes over several frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Sim;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Intro de 20 s antes del juego: mitades con el color de cada club, alineaciones, cinta
/// comparativa, abridores y datos de la jornada. Espacio, Enter o clic adelantan; la entrada
/// al estadio espera a que el parque y el plato estén listos.
/// <see cref="Warp"/> corrige el tiempo físico al lógico.
/// </summary>
public partial class GameIntro : Godot.Control
{
    public static bool QaSkip;
    /// <summary>
    /// When set, the clock is pinned to this value instead of advancing.
    /// </summary>
    public static double? QaAt;
    public static int QaFrames;
    /// <summary>
    /// Clock time at which Finish runs. This is compared directly with _t and is not passed through
    /// W.
    /// </summary>
    const double T = 20;
    readonly Ballpark _park;
    readonly PlateView _plate;
    readonly Team _parkOwner;
    readonly Control _cover;
    BrandCurtain _warm;
    readonly IntroData _d;
    /// <summary>
    /// Set from the online flag. It enables the early jump to Closer in _Process.
    /// </summary>
    readonly bool _short;
    double _t;
    bool _built, _ending;
    double _wait;

    /// <summary>
    /// Final offset and scale for the title card when it shrinks toward the corner logo area after
    /// the doors open.
    /// </summary>
    const float IntroToBugS = 0.6f, IntroToBugX = -516, IntroToBugY = -38;
    const float LetterboxH = 90;

    /// <summary>
    /// Pairs of {script time, clock time}. Script times written in Build are converted to clock
    /// times by piecewise-linear interpolation between these points.
    /// </summary>
    static readonly double[,] Warp = {
        {0, 0}, {3.8, 3.8}, {7.0, 8.8}, {7.6, 9.4}, {10.3, 12.6},
        {10.75, 13.4}, {12.55, 16.6}, {12.7, 16.75}, {15.6, 19.65}, {99, 103.05}};
    /// <summary>
    /// Finds the first breakpoint whose script time is at least t and interpolates from the
    /// previous one. For example, W(5) falls between (3.8, 3.8) and (7.0, 8.8), giving 3.8 + 1.2 /
    /// 3.2 × 5 = 5.675. Times past the last breakpoint come back unchanged.
    /// </summary>
    static double W(double t)
    {
        for (int i = 1; i < Warp.GetLength(0); i++)
            if (t <= Warp[i, 0]) return Warp[i - 1, 1] + (t - Warp[i - 1, 0]) / (Warp[i, 0] - Warp[i - 1, 0]) * (Warp[i, 1] - Warp[i - 1, 1]);
        return t;
    }
    /// <summary>
    /// These resolve to clock times of 16.75 (Closer), 17.95 (Doors) and 17.9 (HoldAt). _Process
    /// and _Input compare _t against them directly.
    /// </summary>
    static readonly double Closer = W(12.70);
    static readonly double Doors = W(13.90);
    static readonly double HoldAt = W(13.85);

    static readonly Color Ink = Palette.Ink;
    static readonly Color Card = Palette.Card;
    static readonly Color Paper = Palette.Paper;
    static readonly Color Red = Palette.Red;
    static readonly Color Gold = Palette.Gold;
    static readonly Color GoldL = Color.FromHtml("#E2B54A");
    static readonly Color Soft = Palette.InkSoft;
    static readonly Color Row = Color.FromHtml("#F5ECD8");
    static readonly Color[] Bands = DataTable.Bands;
    /// <summary>
    /// Cached strings for 0 to 100, so counters never allocate while they animate.
    /// </summary>
    static readonly string[] Nums = Enumerable.Range(0, 101).Select(i => i.ToString()).ToArray();
    static readonly Color SspBlue = Color.FromHtml("#1F3FA0");
    static readonly Color ArtRed = Color.FromHtml("#C8202E");
    static readonly Color NeutralB = Color.FromHtml("#8C8778");

    /// <summary>
    /// With no plate view, only the ballpark's readiness matters.
    /// </summary>
    bool StageReady => _park.IsParkReady && (_plate?.IsWarm ?? true);

    #region Tiempo y personajes
    // Las escenas no se programan por tween: cada *canal* (propiedad de un personaje) guarda
    // segmentos {t0, dur, de, a, ease}. En cada frame se evalúa el estado para el tiempo dado.
    readonly Control _mid = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
    /// <summary>
    /// Deferred scene builders. _Process runs one per frame after Build.
    /// </summary>
    readonly Queue<Action> _steps = new();
    readonly Queue<Node> _teardown = new();                // lo que despide el final de intro, vaciado por tramos
    /// <summary>
    /// Resource paths the pre-build wait checks with Art.IsLoaded.
    /// </summary>
    readonly List<string> _need = new();
    readonly List<El> _els = new();
    /// <summary>
    /// Keyed by control and property, so repeated Tw calls on the same property append to one
    /// channel and are resolved together by time.
    /// </summary>
    readonly Dictionary<(Control, int), Chan> _chanMap = new();
    /// <summary>
    /// Setter channels keyed by any object. The first call for a key stores the setter, and later
    /// calls with that key only add segments.
    /// </summary>
    readonly Dictionary<object, Chan> _fxMap = new();
    readonly List<Chan> _chans = new();
    /// <summary>
    /// Callbacks run at the end of every Apply with the current clock time, after all channels have
    /// been written.
    /// </summary>
    readonly List<(double t0, Action<double> f)> _ticks = new();
    /// <summary>
    /// Property ids used by Tw. Apply writes any id other than PX, PY, PS or PR to alpha.
    /// </summary>
    const int PX = 0, PY = 1, PS = 2, PR = 3, PA = 4;

    /// <summary>
    /// X and Y are offsets added to Base, and R, S and A are rotation, uniform scale and alpha.
    /// Apply copies all of them to the control on every frame.
    /// </summary>
    sealed class El    // un personaje
    {
        public Control C; public Vector2 Base;
        public float X, Y, R, S = 1, A = 1;
    }
    sealed class Seg
    {
        public double T0, Dur; public float From, To;
        public Ease E = Ease.Linear;
    }
    sealed class Chan  // secuencia de una propiedad de un personaje
    {
        public El El;                          // o un setter
        public int Prop;
        public Action<float> Set;
        public Seg[] Segs = Array.Empty<Seg>();          // sellados
        public List<Seg> Build = new();                  // abiertos hasta el próximo Seal
    }

    /// <summary>
    /// Stores the starting position as Base. Tweens then animate offsets from that base, so
    /// animation values are relative, never absolute.
    /// </summary>
    El E(Control c, Vector2 pos)
    {
        c.Position = pos;
        var e = new El { C = c, Base = pos };
        _els.Add(e);
        return e;
    }

    /// <summary>
    /// Script times go through W unless raw is true, in which case they are already clock times.
    /// Durations are floored at 0.001 so Apply never divides by zero. Segments stay in Build until
    /// Seal runs.
    /// </summary>
    void Tw(El e, int prop, double t0, double dur, float from, float to, Ease ease = null, bool raw = false)
    {
        if (!_chanMap.TryGetValue((e.C, prop), out Chan ch))
        { ch = new Chan { El = e, Prop = prop }; _chanMap[(e.C, prop)] = ch; _chans.Add(ch); }
        ch.Build.Add(new Seg { T0 = raw ? t0 : W(t0), Dur = Math.Max(0.001, dur), From = from, To = to, E = ease ?? Ease.Out });
    }
    void Fx(object key, Action<float> set, double t0, double dur, float from, float to, Ease ease = null, bool raw = false)
    {
        if (!_fxMap.TryGetValue(key, out Chan ch)) { ch = new Chan { Set = set }; _fxMap[key] = ch; _chans.Add(ch); }
        ch.Build.Add(new Seg { T0 = raw ? t0 : W(t0), Dur = Math.Max(0.001, dur), From = from, To = to, E = ease ?? Ease.Out });
    }
    /// <summary>
    /// Alpha goes from 0 to 1 while the Y offset moves from y to 0 over the same span, so the
    /// element slides into place as it appears.
    /// </summary>
    void FadeIn(El e, double t, double d = 0.8, float y = 14)
    {
        Tw(e, PA, t, d, 0, 1); Tw(e, PY, t, d, y, 0);
    }
    void FadeOut(El e, double t, double d = 0.5) => Tw(e, PA, t, d, 1, 0, Ease.Cubic);

    /// <summary>Sella los segmentos abiertos, ordenados por inicio.</summary>
    void Seal()
    {
        // Merges each channel's open segments into its sealed array and sorts by start time.
        // OrderBy is stable, so segments that start together keep the order they were added in.
        foreach (Chan ch in _chans)
            if (ch.Build.Count > 0)
            {
                ch.Segs = ch.Segs.Concat(ch.Build).OrderBy(x => x.T0).ToArray();
                ch.Build.Clear();
            }
    }
    /// <summary>El estado es función del tiempo: retroceder lo mueve atrás.</summary>
    void Apply(double t)
    {
        // For each channel, the latest segment whose start is not after t wins. Before the first
        // segment starts, progress is 0, so the first segment's From value holds. This is why
        // zero-length alpha segments at time 0 hide elements from the start.
        foreach (Chan ch in _chans)
        {
            Seg[] s = ch.Segs;
            if (s.Length == 0) continue;
            Seg seg = s[0];
            for (int i = 1; i < s.Length && s[i].T0 <= t; i++) seg = s[i];
            float p = t < seg.T0 ? 0f : seg.E.Y((float)((t - seg.T0) / seg.Dur));
            float v = seg.From + (seg.To - seg.From) * p;
            if (ch.Set != null) { ch.Set(v); continue; }
            El e = ch.El;
            switch (ch.Prop) { case PX: e.X = v; break; case PY: e.Y = v; break; case PS: e.S = v; break; case PR: e.R = v; break; default: e.A = v; break; }
        }
        foreach (El e in _els)
        {
            e.C.Position = e.Base + new Vector2(e.X, e.Y);
            e.C.Scale = new Vector2(e.S, e.S);
            e.C.Rotation = e.R;
            var m = e.C.Modulate; m.A = e.A; e.C.Modulate = m;
            // Controls fade out into hidden, and they are shown again once alpha rises above
            // 0.001.
            bool v = e.A > 0.001f;
            if (e.C.Visible != v) e.C.Visible = v;
        }
        // Ticks run last, so they see the same t the channels were evaluated at.
        foreach (var (t0, f) in _ticks) f(t);
    }
    #endregion

    #region Montaje
    /// <summary>
    /// Career data is passed to IntroData only when the game is neither practice nor online. The
    /// online flag also sets _short.
    /// </summary>
    public GameIntro(Ballpark park, Team parkOwner, PaRequest req, League league, ScheduledGame game, bool practice, bool online, PlateView plate = null, string eventName = null)
    {
        _park = park; _parkOwner = parkOwner; _plate = plate; _short = online;
        _d = IntroData.Build(req, league, practice || online ? null : GameState.Career, game, practice, eventName);
        MouseFilter = MouseFilterEnum.Stop;             // traga los taps del juego de fondo
        SetAnchorsPreset(LayoutPreset.FullRect);
        // HoldShow is cleared in _Process shortly before HoldAt, by a tap before Doors, and in
        // Finish.
        _park.HoldShow = true;
        Need("res://assets/league/ALNORA_Manager_disc.png");
        Need("res://assets/league/ALNORA_Manager_letters.png");
        Need(Art.IllustrationPath(_d.Away.Abbr)); Need(Art.IllustrationPath(_d.Home.Abbr));
        foreach (Team t in new[] { _d.Away, _d.Home })
        { Need(Art.LogoBigPath(t.Abbr)); Need(Art.LogoPath(t.Abbr)); Need(Art.CapMarkPath(t.Abbr)); Need(Art.WordmarkPath(t.Abbr)); }
        foreach (var r in _d.Yesterday) { Need(Art.LogoPath(r.Away)); Need(Art.LogoPath(r.Home)); }
        foreach (var m in _d.Today) { Need(Art.LogoPath(m.Item1)); Need(Art.LogoPath(m.Item2)); }
        foreach (var s in _d.Table) Need(Art.LogoPath(s.Abbr));
        foreach (var l in _d.Leaders) Need(Art.LogoPath(l.Abbr));
        // Las caras no se piden por Need: si llegan tarde, el retrato cae a la silueta.
        foreach (int id in _d.LineAway.Concat(_d.LineHome).Select(b => b.P.Id).Append(_d.StartAway.P.Id).Append(_d.StartHome.P.Id))
        { Portrait.RequestFace(id); string f = Portrait.FaceFor(id); _need.Add("res://assets/players/faces/" + f + "_key.png"); _need.Add("res://assets/players/faces/" + f + "_mask.png"); }
        Art.StartPending();
        var cover = new PaperBackground();
        AddChild(_cover = cover);
        // A 2×2 curtain is created at time 0.5 behind the cover, and Build frees it.
        var warm = new BrandCurtain(6, 600, null, null) { Size = new Vector2(2, 2) };
        warm.SetAnchorsPreset(LayoutPreset.TopLeft);
        warm.Size = new Vector2(2, 2);
        AddChild(_warm = warm);
        _warm.Schedule(0);
        _warm.SetTime(0.5);
    }

    /// <summary>Pide el recurso y lo anota como pendiente antes de montar.</summary>
    void Need(string res) { _need.Add(res); Art.Request(res); }

    #endregion

    #region Reloj
    public override void _Process(double delta)
    {
        if (_ending)
        {
            // Los nodos se despiden por tramos, cuatro por frame.
            for (int i = 0; i < 4 && _teardown.Count > 0; i++) _teardown.Dequeue().QueueFree();
            if (_teardown.Count == 0)
            {
                // Once every queued node has been freed, the two team illustrations are released
                // and the intro frees itself.
                Art.Release(Art.IllustrationPath(_d.Away.Abbr));
                Art.Release(Art.IllustrationPath(_d.Home.Abbr));
                QueueFree();
            }
            return;
        }
        if (!_built)
        {
            _wait += delta;
            // Pending requests keep being started on every waiting frame.
            Art.StartPending();
            Art.CollectStarted(4, int.MaxValue);
            // Se espera a los recursos como mucho 1.5 s; después se monta igual.
            if (_wait < 1.5) foreach (string r in _need) if (!Art.IsLoaded(r)) return;
            Build();
            _built = true;
            return;
        }
        QaFrames++;
        // El montaje de las escenas se reparte: un paso por frame.
        if (_steps.Count > 0) { _steps.Dequeue()(); Seal(); if (QaAt is double qa1) Apply(qa1); }
        if (QaAt is double qa) { if (_t != qa) { _t = qa; Apply(_t); } return; }
        double next = _t + delta;
        // Online intros jump straight to Closer (clock 16.75) once the clock passes 3.6.
        if (_short && _t < Closer && next >= 3.6) next = Closer;   // corte online
        // The park's hold is released 0.5 s before HoldAt, at clock 17.4.
        if (next >= HoldAt - 0.5 && _park.HoldShow) _park.HoldShow = false;   // el estadio se suelta antes de la entrada
        // Si el escenario no está listo, la intro se detiene en HoldAt.
        if (next >= HoldAt && _t < Doors && !StageReady) next = Math.Min(next, Math.Max(_t, HoldAt));
        _t = next;
        Apply(_t);
        // Finish runs only once the clock reaches T.
        if (_t >= T) Finish();
    }

    public override void _Input(InputEvent ev)
    {
        if (_ending) return;
        if (!_built)    // antes del montaje ningún tap adelanta, pero se traga
        { if (ev is InputEventKey or InputEventMouseButton) GetViewport().SetInputAsHandled(); return; }
        if (ev is InputEventKey { Pressed: true, Echo: false } k && k.Keycode is Key.Space or Key.Enter or Key.KpEnter ||
            ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // The first tap before 16.55 jumps to Closer. Between then and Doors, a tap releases
            // the park and jumps to Doors only if the stage is ready; otherwise the clock keeps
            // running to HoldAt. After Doors, a tap moves to at least 19.55, inside the final
            // fade.
            if (_t < Closer - 0.2) _t = Closer;                    // primer toque adelanta al cierre
            else if (_t < Doors) { _park.HoldShow = false; if (StageReady) _t = Doors; }   // con el escenario listo salta a la entrada
            else if (_t >= Doors) _t = Math.Max(_t, 19.55);        // ya dentro: adelanta a la salida
        }
        // Every key and mouse-button event is swallowed, pressed or not, so the game behind never
        // receives it.
        if (ev is InputEventKey or InputEventMouseButton) GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Cierra la intro: devuelve el estadio a su escala y color y libera los nodos por tramos.
    /// </summary>
    void Finish()
    {
        // Guarded so a second call does nothing.
        if (_ending) return;
        _ending = true;
        _park.HoldShow = false;
        // Undoes the park scale and tint that the parkScale and parkTint channels applied during
        // the intro.
        _park.Scale = Vector2.One;
        _park.Modulate = Colors.White;
        // The intro disappears at once and stops catching input, while its nodes are freed over
        // later frames.
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        // Se encolan las hojas antes que el envoltorio.
        foreach (Node n in _mid.GetChildren()) _teardown.Enqueue(n);
        foreach (Node n in GetChildren()) if (n != _mid) _teardown.Enqueue(n);
        _teardown.Enqueue(_mid);
    }
    #endregion

    #region Escenas
    void Build()
    {
        Vector2 vp = GetViewportRect().Size;
        float w = vp.X, h = vp.Y;
        Team away = _d.Away, home = _d.Home;
        // The cover and the placeholder curtain are freed now that the real scene is being built.
        _cover.QueueFree();
        _warm?.QueueFree();
        _warm = null;
        var paper = new PaperBackground();
        AddChild(paper);
        El ePaper = E(paper, Vector2.Zero);
        // The paper backdrop vanishes at script time 13.85 (clock HoldAt), exposing what lies
        // behind.
        Tw(ePaper, PA, 13.85, 0.01, 1, 0, Ease.Linear);

        var left = new BleedHalf(away, true) { Size = new(w / 2, h) };
        AddChild(left);
        var right = new BleedHalf(home, false) { Size = new(w / 2, h) };
        AddChild(right);
        El eLeft = E(left, Vector2.Zero);
        El eRight = E(right, new(w / 2, 0));
        // The club halves appear at 1.95. Until then their first alpha segment holds them at 0.
        Tw(eLeft, PA, 1.95, 0.01, 0, 1, Ease.Linear);
        Tw(eRight, PA, 1.95, 0.01, 0, 1, Ease.Linear);
        // At the doors time each half slides out past its own edge, 20 px beyond half the screen
        // width.
        Tw(eLeft, PX, 13.9, 1.4, 0, -w / 2 - 20, Ease.Quint);
        Tw(eRight, PX, 13.9, 1.4, 0, w / 2 + 20, Ease.Quint);
        // Both halves drift in opposite directions from -40 to +40 over 11 script seconds.
        Fx(left, v => { left.Drift = v; right.Drift = -v; }, 2.6, 11, -BleedHalf.DriftMax, BleedHalf.DriftMax, Ease.Linear);
        // Both dim segments share the left.Dim key, so they form one channel: darken to 0.62, then
        // ease back to 0.35.
        Fx(left.Dim, v => { left.DimA = v; right.DimA = v; }, 3.7, 0.9, 0, 0.62f, Ease.Cubic);
        Fx(left.Dim, v => { left.DimA = v; right.DimA = v; }, 12.9, 0.8, 0.62f, 0.35f, Ease.Cubic);
        // The park grows from 0.88 to full size around its centre and brightens from 0.45 to white
        // over the same span.
        Fx("parkScale", v => { _park.PivotOffset = _park.Size / 2; _park.Scale = new(v, v); }, 13.9, 1.7, 0.88f, 1, Ease.Quint);
        Fx("parkTint", v => _park.Modulate = new Color(v, v, v, 1), 13.9, 1.7, 0.45f, 1, Ease.Quint);

        for (int i = 0; i < 2; i++)
        {
            var beam = new Beam();
            AddChild(beam);
            El eBeam = E(beam, new(i == 0 ? 160 : 1020, h - 1440));
            // The pivot sits at the narrow bottom of the cone, so rotation sweeps each beam like a
            // spotlight. The left beam swings from -30° to 18° and the right from 28° to -20°.
            beam.PivotOffset = new(130, 1500);
            float from = Mathf.DegToRad(i == 0 ? -30 : 28);
            float to = Mathf.DegToRad(i == 0 ? 18 : -20);
            double t0 = 3 + i * 0.4;
            Tw(eBeam, PR, t0, 10, from, to, Ease.Cubic);
            Tw(eBeam, PA, t0, 1.2, 0, 0.3f, Ease.Cubic);
            Tw(eBeam, PA, t0 + 8.8, 1.2, 0.3f, 0, Ease.Cubic);
        }

        // The pivot is at the top centre, so the title scales out from its middle.
        var title = new Control { Size = new(600, 118), PivotOffset = new(300, 0) };
        Panel titleBg = MkPanel(Card, Ink, 4, 8);
        titleBg.Size = title.Size;
        title.AddChild(titleBg);
        Control tab = TabTag(_d.Tab, Ink);
        // Shows the round number when Jornada is positive, and otherwise repeats the tab text.
        Control live = TabTag("EN VIVO · " + (_d.Jornada > 0 ? $"JORNADA {_d.Jornada}" : _d.Tab), Red);
        title.AddChild(tab);
        title.AddChild(live);
        var teams = UiKit.HBox(10);
        teams.Alignment = BoxContainer.AlignmentMode.Center;
        teams.AddChild(Lbl(away.Abbr, 84, Ink, Fonts.Display));
        if (_d.RecAway != null) teams.AddChild(Lbl(_d.RecAway, 30, Soft, Fonts.Display));
        teams.AddChild(Lbl("VS", 44, Red, Fonts.Display));
        teams.AddChild(Lbl(home.Abbr, 84, Ink, Fonts.Display));
        if (_d.RecHome != null) teams.AddChild(Lbl(_d.RecHome, 30, Soft, Fonts.Display));
        teams.Position = new(0, 14);
        teams.Size = new(600, 100);
        title.AddChild(teams);
        AddChild(title);
        El eTitle = E(title, new(420, 104));
        FadeIn(eTitle, 3.35, 1, -20);
        El eTab = E(tab, tab.Position);
        El eLive = E(live, live.Position);
        // A zero-length alpha segment at 0 keeps the live tag hidden until the crossfade with the
        // regular tag at 13.2.
        Tw(eLive, PA, 0, 0.01, 0, 0, Ease.Linear);
        Tw(eTab, PA, 13.2, 0.5, 1, 0, Ease.Cubic);
        Tw(eLive, PA, 13.2, 0.5, 0, 1, Ease.Cubic);
        // The title first drops 250 px and grows to 1.25×. At 14.25 it moves to the IntroToBug
        // offset and scale, then fades out at 15.2.
        Tw(eTitle, PY, 12.7, 1.3, 0, 250, Ease.Quint);
        Tw(eTitle, PS, 12.7, 1.3, 1, 1.25f, Ease.Quint);
        Tw(eTitle, PX, 14.25, 1.3, 0, IntroToBugX, Ease.Quint);
        Tw(eTitle, PY, 14.25, 1.3, 250, IntroToBugY, Ease.Quint);
        Tw(eTitle, PS, 14.25, 1.3, 1.25f, IntroToBugS, Ease.Quint);
        Tw(eTitle, PA, 15.2, 0.4, 1, 0, Ease.Cubic);

        var strip = new Control { Size = new(800, 30) };
        strip.AddChild(new ColorRect { Color = Gold, Size = new(800, 3), PivotOffset = new(400, 0) });
        Label stripLbl = Lbl("ALINEACIONES", 15, Card, Fonts.Spaced(Fonts.MonoSemi, 5));
        var stripTag = new PanelContainer();
        stripTag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, null, 0, 0, 18, 4, 0));
        stripTag.AddChild(stripLbl);
        strip.AddChild(stripTag);
        AddChild(strip);
        El eStrip = E(strip, new(320, 224));
        FadeIn(eStrip, 3.7, 0.8, -8);
        FadeOut(eStrip, 12.6, 0.5);
        string[] stripTitles = { "ALINEACIONES", "CARA A CARA", "DUELO DE ABRIDORES" };
        // Switch times are converted with W because ticks receive clock time.
        double[] stripAt = { 0, W(7.6), W(10.75) };
        int stripCur = -1;
        // The strip label and its centring are updated only when the active section changes, not
        // on every frame.
        _ticks.Add((0, t =>
        {
            int at = t >= stripAt[2] ? 2 : t >= stripAt[1] ? 1 : 0;
            if (at == stripCur) return;
            stripCur = at;
            stripLbl.Text = stripTitles[at];
            stripTag.ResetSize();
            stripTag.Position = new(400 - stripTag.Size.X / 2, 3);
        }));

        // The queued scene builders add their elements to _mid, which Finish tears down before its
        // own container.
        _mid.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_mid);
        // Queue order: both lineup boards, the comparison tape, both starters, then VS, the game
        // facts, rivalry and venue. Each runs on its own frame.
        _steps.Enqueue(() => Board(away, _d.LineAway, -1, new(30, 262)));
        _steps.Enqueue(() => Board(home, _d.LineHome, 1, new(742, 262)));
        _steps.Enqueue(() => Tape(new(220, 262)));
        _steps.Enqueue(() => Starter(_d.StartAway, away, Art.For(away), -1, new(60, 330), 10.8));
        _steps.Enqueue(() => Starter(_d.StartHome, home, Art.For(home), 1, new(780, 330), 10.95));
        _steps.Enqueue(() =>
        {
            Label vs = Lbl("VS", 110, Red, Fonts.Display);
            vs.HorizontalAlignment = HorizontalAlignment.Center;
            vs.Size = new(160, 120);
            _mid.AddChild(vs);
            El eVs = E(vs, new(640, 420));
            FadeIn(eVs, 11.4, 0.9, 0);
            FadeOut(eVs, 12.55, 0.5);
            // The game-facts box is shown only when career data is available.
            if (_d.HasCareer) Dato(new(150, 640));
            // The rivalry label is shown for any level other than Cordial.
            if (_d.Rivalry != RivalryLevel.Cordial)
            {
                var rival = new PanelContainer();
                rival.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Card, Ink, 3, 0, 14, 6, 5));
                rival.AddChild(Lbl("RIVALIDAD · " + Rivalries.Word(_d.Rivalry).ToUpperInvariant(), 26, Red, Fonts.Display));
                _mid.AddChild(rival);
                El eRival = E(rival, new(1040, 752));
                FadeIn(eRival, 9.5, 0.8, 10);
                FadeOut(eRival, 10.3, 0.6);
            }
            Label venue = Lbl("ESTADIO " + _parkOwner.Ballpark.ToUpperInvariant() + " · " + _parkOwner.Province.ToUpperInvariant(), 16, Card, Fonts.Spaced(Fonts.Mono, 3));
            venue.HorizontalAlignment = HorizontalAlignment.Center;
            venue.Size = new(600, 24);
            _mid.AddChild(venue);
            El eVenue = E(venue, new(420, 538));
            FadeIn(eVenue, 13.3, 0.8, 8);
            FadeOut(eVenue, 14.3, 0.4);
        });

        var bug = new SpinLogo { Size = new(96, 96) };
        AddChild(bug);
        El eBug = E(bug, new(30, 100));
        FadeIn(eBug, 3.2, 0.9, 0);
        Tw(eBug, PY, 14, 1.3, 0, -80, Ease.Quint);
        // The disc completes one turn every 4.8 s of clock time.
        _ticks.Add((0, t => bug.Angle = (float)(t * Mathf.Tau / 4.8)));

        BrandCurtain m1 = new BrandCurtain(3, 300, new[] { "CARA A CARA", away.Abbr + " · " + home.Abbr, _d.Tab }, null).Schedule(8.65);
        AddChild(m1);
        BrandCurtain m2 = new BrandCurtain(3, 300, new[] { "ABRIDORES", away.Abbr + " · " + home.Abbr, _d.Tab }, null).Schedule(12.4);
        AddChild(m2);
        // The curtains receive the clock time on every frame through ticks.
        _ticks.Add((0, t => { m1.SetTime(t); m2.SetTime(t); }));
        BrandCurtain big = new BrandCurtain(6, 600,
            new[] { "ALNORA MANAGER", "SERIE NACIONAL", _d.Tab, away.Abbr + " · " + home.Abbr, _parkOwner.Ballpark.ToUpperInvariant(), "EN VIVO" },
            new[] { new BrandCurtain.Art(1, Art.TeamIllustration(away.Abbr), 303), new BrandCurtain.Art(4, Art.TeamIllustration(home.Abbr), 1245) }).Schedule(0.1);
        AddChild(big);
        _ticks.Add((0, t => big.SetTime(t)));

        var top = new Letterbox(false) { Size = new(w, LetterboxH) };
        AddChild(top);
        var bot = new Letterbox(true) { Size = new(w, LetterboxH) };
        AddChild(bot);
        El eTop = E(top, Vector2.Zero);
        El eBot = E(bot, new(0, h - LetterboxH));
        // Both letterboxes slide 92 px outward, 2 px more than their height, so they leave the
        // screen entirely.
        Tw(eTop, PY, 14, 1.3, 0, -92, Ease.Quint);
        Tw(eBot, PY, 14, 1.3, 0, 92, Ease.Quint);
        // The ticker is queued last and only when career data is available.
        if (_d.HasCareer) _steps.Enqueue(() => Ticker(bot));
        // Raw clock time: the whole intro fades to transparent from 19.3 to 19.65, just before
        // Finish runs at 20.
        Fx("fade", v => { var c = Modulate; c.A = v; Modulate = c; }, 19.3, 0.35, 1, 0, Ease.Cubic, raw: true);
        // Sealing and applying time 0 right away means the first rendered frame already shows
        // every element's starting state.
        Seal();
        Apply(0);
    }

    /// <summary>
    /// side is -1 for the away board on the left and +1 for the home board on the right. It sets
    /// the direction elements slide in from and exit toward.
    /// </summary>
    void Board(Team t, List<IntroData.Bat> line, int side, Vector2 at)
    {
        var head = new PanelContainer();
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, null, 0, 0, 14, 7, 0));
        var hb = UiKit.HBox(12);
        hb.AddChild(Art.Picture(Art.Logo(t.Abbr), 34));
        hb.AddChild(Lbl(t.Abbr + " · " + t.Nickname, 26, Card, Fonts.Display));
        hb.AddChild(UiKit.Spacer(true));
        var scale = UiKit.HBox(6);
        scale.AddChild(Lbl("1", 12, new Color(Card, 0.8f), Fonts.MonoSemi));
        foreach (Color c in Bands)
            scale.AddChild(new ColorRect { Color = c, CustomMinimumSize = new(14, 10), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        scale.AddChild(Lbl("20", 12, new Color(Card, 0.8f), Fonts.MonoSemi));
        hb.AddChild(scale);
        head.AddChild(hb);
        head.Size = new(668, 46);
        _mid.AddChild(head);
        El eHead = E(head, at);
        Tw(eHead, PA, 3.8, 1, 0, 1);
        Tw(eHead, PX, 3.8, 1, side * 80, 0);
        FadeOut(eHead, 7, 0.7);
        Tw(eHead, PX, 7, 0.7, 0, side * 60, Ease.Cubic);
        // At most nine rows are built, each 50 px tall below the 46 px header and staggered by
        // 0.08 s.
        for (int j = 0; j < line.Count && j < 9; j++)
        {
            var row = new LineRow(t, line[j], j) { Size = new(668, 50) };
            _mid.AddChild(row);
            El eRow = E(row, at + new Vector2(0, 46 + j * 50));
            double t0 = 4 + j * 0.08;
            Tw(eRow, PA, t0, 0.9, 0, 1);
            Tw(eRow, PX, t0, 0.9, side * 60, 0);
            FadeOut(eRow, 7, 0.7);
            Tw(eRow, PX, 7, 0.7, 0, side * 60, Ease.Cubic);
            for (int n = 0; n < 3; n++)
            {
                Pill pill = row.Pills[n];
                // Pill counters start 0.4 s after their row and are staggered by 0.06 per pill.
                // For example, row 2's third pill starts at 4.4 + 0.16 + 0.12 = 4.68.
                Fx(pill, v => pill.K = v, 4.4 + j * 0.08 + n * 0.06, 0.8, 0, 1);
            }
        }
    }

    void Tape(Vector2 at)
    {
        var head = new TapeHead(_d.Away.Abbr, _d.Home.Abbr) { Size = new(1000, 46) };
        _mid.AddChild(head);
        El eHead = E(head, at);
        FadeIn(eHead, 7.75, 1, 24);
        FadeOut(eHead, 10.3, 0.6);
        for (int i = 0; i < _d.Rows.Count; i++)
        {
            var row = new TapeRow(_d.Rows[i], i, _d.Rows.Count) { Size = new(1000, 54) };
            _mid.AddChild(row);
            El e = E(row, at + new Vector2(0, 46 + i * 54));
            // Rows fade in staggered by 0.12 s, while every row slides up together from 7.75. Each
            // row's count starts 0.1 s after its fade.
            double t0 = 8 + i * 0.12;
            Tw(e, PA, t0, 0.6, 0, 1);
            Tw(e, PY, 7.75, 1, 24, 0);
            FadeOut(e, 10.3, 0.6);
            Fx(row, v => row.K = v, t0 + 0.1, 1, 0, 1, Ease.Cubic);
        }
    }

    void Starter(IntroData.Starter s, Team t, TeamArt art, int side, Vector2 at, double st)
    {
        int D(double v) => RatingMath.Display(v);
        var card = new Control { Size = new(600, 280), ClipContents = true };
        Panel bg = MkPanel(Card, Ink, 4, 8);
        bg.Size = card.Size;
        card.AddChild(bg);
        var frame = new Control { Position = new(22, 26), Size = new(204, 128), ClipContents = true };
        frame.AddChild(new ColorRect { Color = Paper, Size = frame.Size });
        var face = new Portrait(t, s.P.Id, true, 128);
        face.Size = face.CustomMinimumSize;
        face.Position = new((204 - face.Size.X) / 2, 0);
        frame.AddChild(face);
        card.AddChild(frame);
        card.AddChild(Border(new Rect2(22, 26, 204, 128)));
        Label role = Lbl("ABRIDOR · " + t.Abbr + " · " + (s.P.Throws == Hand.L ? "ZURDO" : "DERECHO"), 15, Red, Fonts.Spaced(Fonts.MonoSemi, 2));
        role.Position = new(256, 28);
        card.AddChild(role);
        Label name = Lbl(s.P.ShortName.ToUpperInvariant(), 60, Ink, Fonts.Display);
        name.Position = new(256, 46);
        card.AddChild(name);
        Label statLine = Lbl(s.Line, 17, Soft, Fonts.MonoSemi);
        statLine.Position = new(256, 118);
        card.AddChild(statLine);
        // A player with no pitching ratings shows 1 on every dial.
        PitchingRatings p = s.P.Pitch;
        (string k, int v)[] dials =
        {
            ("CTL", p == null ? 1 : D(p.Control)),
            ("VEL", p == null ? 1 : D(p.Velocity)),
            ("MOV", p == null ? 1 : D(p.Movement)),
        };
        // The dials are tinted with the team art's bleed colour, parsed from HTML notation.
        Color tint = Color.FromHtml(art.Bleed);
        for (int i = 0; i < 3; i++)
        {
            var ring = new RingDial(dials[i].k, dials[i].v, tint) { Position = new(22 + i * 84, 186), Size = new(62, 82) };
            card.AddChild(ring);
            // Dials start 0.5 s after the card and are staggered by 0.15 s.
            Fx(ring, v => ring.K = v, st + 0.5 + i * 0.15, 1, 0, 1, Ease.Cubic);
        }
        // The rotation slot is shown only when it is positive.
        if (s.Slot > 0)
        {
            Label slot = Lbl($"{s.Slot}.º", 30, Ink, Fonts.Display);
            slot.HorizontalAlignment = HorizontalAlignment.Right;
            slot.Position = new(378, 184);
            slot.Size = new(200, 34);
            card.AddChild(slot);
            Label rotation = Lbl("en la rotación", 15, Soft, Fonts.MonoSemi);
            rotation.HorizontalAlignment = HorizontalAlignment.Right;
            rotation.Position = new(378, 218);
            rotation.Size = new(200, 22);
            card.AddChild(rotation);
        }
        _mid.AddChild(card);
        El e = E(card, at);
        Tw(e, PA, st, 1.1, 0, 1);
        Tw(e, PX, st, 1.1, side * 90, 0);
        // Both starter cards fade and drop together at 12.55, whatever their entry times were.
        Tw(e, PA, 12.55, 0.6, 1, 0, Ease.Cubic);
        Tw(e, PY, 12.55, 0.6, 0, 24, Ease.Cubic);
    }

    void Dato(Vector2 at)
    {
        // String parts become Ink labels. Any other part is cast to Control and added as is.
        Control Cell(string label, params object[] parts)
        {
            var cell = UiKit.HBox(6);
            cell.AddChild(Lbl(label, 14, Red, Fonts.MonoSemi));
            foreach (object part in parts)
                cell.AddChild(part is string text ? Lbl(text, 14, Ink, Fonts.MonoSemi) : (Control)part);
            return cell;
        }
        Control Lg(string abbr) => Art.Picture(Art.Logo(abbr), 30);

        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Card, Ink, 4, 0, 18, 10, 6));
        var hb = UiKit.HBox(16);
        var tag = new PanelContainer();
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, null, 0, 0, 10, 4, 0));
        tag.AddChild(Lbl("DATO DEL JUEGO", 16, Card, Fonts.DisplayBold));
        hb.AddChild(tag);
        string a = _d.Away.Abbr, b = _d.Home.Abbr;
        // Series and last-meeting cells appear only when that data exists. Streak and last-ten
        // cells are always added.
        if (_d.Series is { } series)
            hb.AddChild(Cell("Serie particular", Lg(a), $"{series.Item1}–{series.Item2}", Lg(b)));
        IntroData.Result last = _d.LastMeeting;
        if (last != null)
            hb.AddChild(Cell("Último", Lg(last.Away), last.AwayRuns.ToString(), "·", Lg(last.Home), last.HomeRuns.ToString()));
        hb.AddChild(Cell("Racha", Lg(a), _d.StreakAway, "·", Lg(b), _d.StreakHome));
        hb.AddChild(Cell("Últimos 10", Lg(a), _d.L10Away, "·", Lg(b), _d.L10Home));
        box.AddChild(hb);
        _mid.AddChild(box);
        box.ResetSize();
        // ResetSize gives the box its minimum width, which is then used to centre it horizontally
        // on x = 720.
        El e = E(box, new(720 - box.Size.X / 2, at.Y));
        FadeIn(e, 11.25, 0.9, 12);
        FadeOut(e, 12.5, 0.5);
    }

    void Ticker(Letterbox bot)
    {
        var groups = new List<(string title, List<Control> items)>();
        if (_d.Yesterday.Count > 0)
            groups.Add(($"AYER · J{_d.Jornada - 1}", _d.Yesterday.Select(r =>
            {
                // Only a strict lead counts for the away team, so on equal runs the home score is
                // styled as the winner.
                bool awayWon = r.AwayRuns > r.HomeRuns;
                ChipBox chip = Chip(Logo(r.Away), Score(r.AwayRuns, awayWon),
                    new ColorRect { Color = new Color(Ink, 0.2f), CustomMinimumSize = new(2, 26), SizeFlagsVertical = SizeFlags.ShrinkCenter },
                    Logo(r.Home), Score(r.HomeRuns, !awayWon));
                // Games that went past nine innings get a red corner tag, placed 64 px in from the
                // chip's right edge.
                if (r.Innings > 9) chip.Mark(Corner($"{r.Innings} ENT.", Red, chip.CustomMinimumSize.X - 64));
                return (Control)chip;
            }).ToList()));
        if (_d.Today.Count > 0)
            groups.Add(($"HOY · J{_d.Jornada}", _d.Today.Select(x =>
                (Control)Chip(Logo(x.Item1), Lbl("@", 18, Red, Fonts.Display), Logo(x.Item2))).ToList()));
        if (_d.Table.Count > 0)
            groups.Add((_d.ZoneName, _d.Table.Select(s =>
            {
                var parts = new List<Control> { Logo(s.Abbr), Score(0, true, $"{s.W}–{s.L}") };
                // Games behind are shown only when positive. Whole values drop the decimal, so 2
                // prints as "−2" and 1.5 as "−1.5".
                if (s.Gb > 0)
                    parts.Add(Lbl("−" + (s.Gb % 1 == 0 ? s.Gb.ToString("0") : s.Gb.ToString("0.0")), 11, Soft, Fonts.MonoSemi));
                bool playing = s.Abbr == _d.Away.Abbr || s.Abbr == _d.Home.Abbr;
                // The two teams in this game get a warm highlight background. The first-placed
                // team gets a red shadow instead of gold.
                ChipBox chip = Chip(parts.ToArray(), playing ? Color.FromHtml("#F2D9A0") : Card, s.Pos == 1 ? Red : Gold);
                chip.Mark(Coin(s.Pos));
                return (Control)chip;
            }).ToList()));
        if (_d.Leaders.Count > 0)
            groups.Add(("LÍDERES", _d.Leaders.Take(4).Select(l =>
            {
                ChipBox chip = Chip(Logo(l.Abbr), Lbl(l.Name.ToUpperInvariant(), 17, Ink, Fonts.DisplayBold), Score(0, true, l.Val));
                chip.Mark(Corner(l.Cat, Red, 8));
                return (Control)chip;
            }).ToList()));

        // These are clock times, since the segments below use raw. Slides enter at 4.4, 7.7, 11.0
        // and so on.
        const double Every = 3.3, First = 4.4;
        for (int i = 0; i < groups.Count; i++)
        {
            var (title, items) = groups[i];
            var slide = new Control { Size = new(bot.Size.X - 70, 86) };
            var hb = UiKit.HBox(10);
            hb.Position = new(0, 18);
            slide.AddChild(hb);
            var tag = new PanelContainer();
            tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Red, null, 0, 0, 12, 5, 3));
            tag.AddChild(Lbl(title, 17, Card, Fonts.DisplayBold));
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            hb.AddChild(tag);
            foreach (Control c in items) hb.AddChild(c);
            bot.AddChild(slide);
            El e = E(slide, new(40, 2));
            double t0 = First + i * Every;
            // Each slide rises 50 px into view while fading in. Its items then fade in one by one,
            // 0.06 s apart.
            Tw(e, PA, t0, 0.6, 0, 1, Ease.Brand, true);
            Tw(e, PY, t0, 0.6, 50, 0, Ease.Brand, true);
            for (int p = 0; p < items.Count; p++)
            {
                Control item = items[p];
                Fx(item, v => { var m = item.Modulate; m.A = v; item.Modulate = m; }, t0 + 0.12 + p * 0.06, 0.6, 0, 1, Ease.Brand, true);
            }
            // Every slide except the last leaves upward 0.3 s before the next one enters, so
            // consecutive slides overlap briefly. The last slide stays until the intro ends.
            if (i < groups.Count - 1)
            {
                Tw(e, PA, t0 + Every - 0.3, 0.6, 1, 0, Ease.Brand, true);
                Tw(e, PY, t0 + Every - 0.3, 0.6, 0, -50, Ease.Brand, true);
            }
        }
    }
    #endregion
}
