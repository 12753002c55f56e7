/*
 * Draws a baseball stadium as stacked Godot layers over offscreen SubViewports. Each SubViewport
 * renders a shader-painted ColorRect once into a texture, which the layers then draw. Prepare
 * loads a park's geometry, material and hour. When the park is already shown at the same scale,
 * Prepare flips between two world viewports so the old view stays available under the new one.
 * SetLineup and SetRunners dress the figures, and PlayField starts a live play. Stop and the
 * framing calls ease the camera back to rest. Processing is switched on by these entry points, and
 * Stop switches it off only when no bake, easing or return is still pending.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Sim.Field;
using Alnora.Game.Audio;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>Stadium viewport, three layers composited with a full-height 3/4 elevation (umpire camera).</summary>
public partial class Ballpark : Control
{
    readonly Layer _world = new(), _worldArt = new(), _dyn = new(), _wash = new(), _spd = new();
    /// <summary>
    /// Two world viewports: _cur indexes the live one and 1 - _cur keeps the previous park, which
    /// PaintBase draws under the live texture while a swap crossfades.
    /// </summary>
    readonly SubViewport[] _vp = { NewVp(), NewVp() };
    readonly ColorRect[] _canvas = { new(), new() };
    /// <summary>
    /// Alpha of the current world texture over the previous one, used only while _hasPrev is set.
    /// </summary>
    float _xfade = 1f;
    /// <summary>
    /// Render scale; Prepare treats 8 as the hi-res case, and CheckRebake only acts at 8.
    /// </summary>
    float _s = 8f;
    /// <summary>
    /// Frames still to wait before showing; Prepare sets 4 when a near or mid layer is on, else 2,
    /// and Stop keeps processing while it is above zero.
    /// </summary>
    int _framesToShow = -1;
    float _wear = 0.55f;
    Vector2 _sunNow = ParkGeometry.Sun;
    float _nearS = 30f;
    /// <summary>
    /// World-space rectangle of the near cap; PaintNear anchors it at its left edge and bottom
    /// (End.Y) and scales its size by _s, and CheckRebake compares its width.
    /// </summary>
    Rect2 _nearRect = new(-27, -5, 54, 31);
    readonly SubViewport _vpNear = NewVp();
    readonly ColorRect _canvasNear = new();
    readonly Layer _near = new();
    readonly SubViewport _vpMid = NewVp();
    readonly ColorRect _canvasMid = new();
    readonly Layer _mid = new();
    readonly Layer _base = new();
    public float ZoomBoost { get; set; } = 1f;
    float _favF = 1f, _favLin = 1f;
    Vector2 _camC = new(0, 70);
    float _camZ = 3.6f;
    float _ctlSwT = -1f;
    int _ctlIdx = -1;
    int _ctlVer = int.MinValue;
    readonly Vector4[] _subj = new Vector4[3];
    float _frameT0 = -1f, _frameDur = 0.7f;
    float _playFromZ = 1f;
    float _openDur = 0.5f;
    float _endAt = -1f;
    readonly PlaySounds _sounds = new();
    float _hrAt = -1f;
    float _splatAt = -1f;
    readonly List<(Vector2 c, float born, Color col)> _splat = new();
    /// <summary>
    /// Fixed pool of ten on-field labels, each holding a position, text, two colours, a slot and a
    /// birth time.
    /// </summary>
    readonly (Vector2 c, string t, Color tc, Color bc, int slot, float born)[] _tags = new (Vector2, string, Color, Color, int, float)[10];
    readonly float[] _outAt = new float[4], _runAt = new float[4];
    readonly Vector3[] _trail = new Vector3[11];
    readonly LandingMark _landMark = new();
    float _lingerDur = 0.6f;
    Vector2 _camAim = BaseC;
    float _zAim = 1f;
    /// <summary>
    /// One entry per walking figure: figure index, start base, goal base, and whether it jumps off;
    /// PlayWalk fills at most four.
    /// </summary>
    readonly (int who, float start, float goal, bool jumpOff)[] _walk = new (int, float, float, bool)[4];
    float _walkT0 = -1f, _kAt = -1f;
    /// <summary>
    /// The warm overlay starts fully transparent and hidden.
    /// </summary>
    readonly Layer _worldWarm = new() { Modulate = new Color(1, 1, 1, 0), Visible = false };
    int _warmPart = -1;
    readonly List<SlogArt> _slogArts = new();
    readonly List<Glyph> _glyphs = new();
    readonly List<Band> _bands = new();
    string _glyphsFor = "";
    /// <summary>
    /// Line-score cells for nine innings per side.
    /// </summary>
    readonly string[] _lineA = { "", "", "", "", "", "", "", "", "" }, _lineH = { "", "", "", "", "", "", "", "", "" };
    string _rA = "0", _rH = "0", _hA = "0", _hH = "0", _batNum = "", _abA = "VIS", _abH = "HC";
    int _boardInning = 1;
    string _mph = "";
    readonly Vector2[] _spdC = new Vector2[2];
    readonly float[] _spdRot = new float[2];
    readonly float[] _spdFs = new float[2];
    readonly Rect2[] _spdFoot = new Rect2[2];
    readonly Color[] _spdNum = new Color[2], _spdDim = new Color[2];
    readonly bool[] _spdOk = new bool[2];
    readonly (Vector2 pos, float z)[] _bounce = new (Vector2, float)[8];
    readonly FigBatch _batch = new();
    readonly FigPainter _figP = new();
    readonly FigDust _dust = new();
    readonly FigActor[] _fA = NewActors(9), _oA = NewActors(4), _wA = NewActors(4);
    readonly FigActor[] _sheetA = NewActors(16);
    readonly FigKit[] _fKit = new FigKit[9], _oKit = new FigKit[4];
    readonly Dictionary<(string abbr, bool road), FigTeam> _figTeams = new();
    Vector2I _shSize = new(2, 2);
    float _shK = 1f;
    readonly FigReq[] _fr = new FigReq[40];
    readonly int[] _frOrd = new int[40];
    ulong _figFrame = ulong.MaxValue;
    bool _figDirty = true;
    float _figLast = -1, _fadeAlpha = 1f, _pitchT0 = -1f, _swingT0 = -1f, _relaxAt = -1f, _settleAt = -100f, _pitchEnd = -1f;
    readonly int[] _slid = new int[4];
    readonly int[] _onBase = new int[4];
    float _retT0 = -1f, _flinchAt = -1f;
    readonly Vector2[] _retFrom = new Vector2[9];
    float _hbpAt = -1f, _hbpCatK = 1f;
    readonly Vector3[] _hbpBuf = new Vector3[20];
    /// <summary>When the pitcher lets the ball go (real seconds) — one-shot latch; -1 until the release is seen.</summary>
    double _preRel = -1, _preSeen = -1;
    int _preBy = -1;
    float _preSeenAt = -1f;
    double _bk0T = -1, _bk1T = -1;
    float _pivotAt = -1f;
    readonly float[] _turnAt = new float[4];
    readonly int[] _turnB = new int[4];
    float _markT0 = -1f;
    int _bHolder = -1, _bThrower = -1;
    float _bHeldAt = -1f, _bRelAt = -1f, _pitchHandRel = -1f;
    readonly Vector3[] _pitchBuf = new Vector3[20];
    readonly FigMarker _mark = new() { Kind = FigMarkKind.Possession };
    readonly Rect2[] _tagBox = new Rect2[40];
    readonly int[] _tagReq = new int[40], _tagSlot = new int[40];
    readonly Rect2[] _tagObst = new Rect2[5];
    int _insLead = -1, _insTarget = -1, _insSecond = -1;
    string _insLabel = "";
    Vector2 _insPic = new(316, 190);
    readonly Layer _basePatch = new(), _midPatch = new(), _nearPatch = new(), _nearTop = new();
    float _bakeK = 1f;

    /// <summary>
    /// Child order sets draw order: viewports first, then _world (base, mid, world art, near cap,
    /// speed posts), then the dynamic, wash and warm layers on top. _base and _mid use
    /// ShowBehindParent so they draw beneath _world's own drawing. _world starts transparent and
    /// processing stays off until Prepare.
    /// </summary>
    public Ballpark()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;   // seats above the wall and the edges of the backdrop don't run over the scoreboard or outside
        // Each SubViewport owns one ColorRect that carries the shader material; the viewport
        // renders it offscreen and a layer draws the resulting texture.
        for (int i = 0; i < 2; i++) { AddChild(_vp[i]); _vp[i].AddChild(_canvas[i]); }
        AddChild(_vpNear); _vpNear.AddChild(_canvasNear);
        AddChild(_vpMid); _vpMid.AddChild(_canvasMid);
        _world.Modulate = new Color(1, 1, 1, 0); AddChild(_world);
        _base.Painter = PaintBase; _base.ShowBehindParent = true;
        _world.AddChild(_base);
        _mid.Painter = PaintMid; _mid.ShowBehindParent = true; _mid.Visible = false;
        _world.AddChild(_mid);
        _worldArt.Painter = PaintWorld;
        _world.AddChild(_worldArt);
        _near.Painter = PaintNear; _near.Visible = false;
        _world.AddChild(_near);
        _spd.Painter = PaintSpeed;   // pitch MPH at the posts
        _world.AddChild(_spd);
        foreach (Layer l in new[] { _base, _mid, _worldArt, _near, _spd }) l.SetAnchorsPreset(LayoutPreset.FullRect);
        InitFigures();
        InitHome();
        _dyn.SetAnchorsPreset(LayoutPreset.FullRect); _dyn.Painter = PaintDyn; AddChild(_dyn);
        _wash.SetAnchorsPreset(LayoutPreset.FullRect); _wash.Painter = PaintWash; AddChild(_wash);
        _worldWarm.Painter = PaintWorldWarm; AddChild(_worldWarm);
        // Nothing animates until Prepare or a play turns processing back on.
        SetProcess(false);
    }

    public void Prepare(Team parkOwner, Team away, Team home, Hour hour = Hour.Dia, float s = 8f)
    {
        // A repeat call for the same park, same scale and an existing material keeps the baked
        // world. It only swaps teams, adjusts the hour and redraws.
        bool same = _park != null && _park.Abbr == parkOwner.Abbr && _s == s && _mat != null;
        _away = away; _home = home;
        _mph = "";                 //   explicit prepare resets the display; the frame windows set their own
        _spd.QueueRedraw();
        PrepareFigures(home, away);
        if (same)
        {
            // The hour change is animated only if the park is already on screen.
            if (hour != _hour) SetHour(hour, animate: _shown);
            RedrawWorld();
            return;
        }
        _park = parkOwner;
        // The property is read only for whatever its getter does; the value is discarded.
        _ = Art.LeagueWordmarkCompact;
        _geo = new ParkGeometry(StadiumData.For(parkOwner.Abbr));
        // Either board may be null; each panel side, title logo and emblem art it names is
        // requested through PanelTex, keyed by the park's abbreviation.
        foreach (var b in new[] { _geo.Style.Board, _geo.Style.Board2 })
        {
            if (b?.Panels is { } pn) { PanelTex(parkOwner.Abbr, pn.Left); PanelTex(parkOwner.Abbr, pn.Right); }
            if (b?.TitleLogo is { } tl) PanelTex(parkOwner.Abbr, tl);
            if (b?.Emblems?.Art is { } em) PanelTex(parkOwner.Abbr, em);
        }
        foreach (var sl in _geo.Style.Slogans) if (!string.IsNullOrEmpty(sl.Art)) PanelTex(parkOwner.Abbr, sl.Art);
        _wear = ParkStyle.AutoWear(parkOwner.Abbr);
        // A swap happens only when a park is already shown at the same scale. Flipping _cur
        // renders the new park into the other viewport and keeps the old texture for the
        // crossfade. Otherwise the world is hidden and fades in from zero.
        bool swap = _shown && _s == s;
        if (swap) _cur = 1 - _cur;
        // Noche gives _night 1, Tarde gives _warm 1, and Dia leaves both at 0.
        _hasPrev = swap; _s = s; _hour = hour; _night = hour == Hour.Noche ? 1 : 0;
        _warm = hour == Hour.Tarde ? 1 : 0;
        _sunNow = ParkShader.SunFor(hour, parkOwner.Abbr);
        Vector2I sz = new(WidthAt(s), HeightAt(s));
        _vp[_cur].Size = sz; _canvas[_cur].Position = Vector2.Zero; _canvas[_cur].Size = sz;
        _mat = ParkShader.Material(parkOwner, hour);
        _canvas[_cur].Material = _mat;
        // Once renders the shader a single time, so the texture stays static until another Once or
        // Always is set.
        _vp[_cur].RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        PrepareHiRes(s == 8f);
        LightChanged?.Invoke();
        _framesToShow = _nearOn || _midOn ? 4 : 2;
        StartWorldWarm();
        _wash.QueueRedraw();
        if (!swap)
        {
            // Without a swap the view restarts hidden: any fade tween is killed and the world
            // alpha is reset to zero.
            _shown = false; _ready = false;
            _fadeTw?.Kill(); _world.Modulate = new Color(1, 1, 1, 0);
            QueueRedraw(); RedrawDyn();
        }
        SetProcess(true);
    }

    /// <summary>
    /// Scales by the window's smaller ratio to 1440×900, clamped to 1–4. For example, 2880×1800
    /// gives 2, and 1280×800 gives 0.89, which clamps to 1.
    /// </summary>
    static float PhysK()
    {
        Vector2I w = DisplayServer.WindowGetSize();
        return Math.Clamp(Math.Min(w.X / 1440f, w.Y / 900f), 1f, 4f);
    }
    /// <summary>
    /// Uses the control's own size once it is taller than 10 px, else the viewport rect, else
    /// 1440×900 when not in the tree.
    /// </summary>
    Vector2 DesignSize { get {
        if (Size.Y > 10) return Size;
        return IsInsideTree() ? GetViewportRect().Size : new Vector2(1440, 900); } }

    /// <summary>Stage 2 of the off-center bake: near cap (largest), then mid — one layer per frame to spread the cost.</summary>
    void StepBake()
    {
        // Stage 1 bakes the near cap and returns, leaving the mid layer for the next call. If the
        // near cap is off, control falls through and the mid layer bakes in this same call.
        if (_bakeStage == 1)
        {
            _bakeStage = 2;
            if (_nearOn) { _vpNear.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; _near.QueueRedraw(); RedrawHome(); return; }
        }
        if (_bakeStage == 2)
        {
            _bakeStage = 0;
            if (_midOn) { _vpMid.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; _mid.QueueRedraw(); RedrawHome(); }
        }
    }

    /// <summary>
    /// Rebakes only at scale 8 with a hi-res layer on, and only when the planned layout has changed
    /// enough.
    /// </summary>
    void CheckRebake()
    {
        if (_mat == null || _s != 8 || !(_nearOn || _midOn)) return;
        PlanHiRes(out Rect2 nr, out float tn, out float tm);
        // A change counts when the old value is positive and the ratio moves more than 15%. With
        // was 30, 35 gives 0.167 and triggers a rebake, while 34 gives 0.133 and does not.
        bool grow(float now, float was) => was > 0f && Math.Abs(now / was - 1f) > 0.15f;
        // A near rectangle more than one unit wider than the baked one also forces a rebake.
        bool wider = _nearOn && nr.Size.X > _nearRect.Size.X + 1f;
        bool any = grow(tn, _nearS) || (_midOn && grow(tm, _midS)) || wider;
        if (!any) return;
        PrepareHiRes(true);
        LayoutView();
        SetProcess(true);
    }

    /// <summary>
    /// Nothing is drawn until the park is shown. The previous texture goes underneath at full
    /// opacity and the current one on top at _xfade.
    /// </summary>
    void PaintBase(Layer l)
    {
        if (_park == null || !_shown) return;
        var all = new Rect2(0, 0, WidthAt(_s), HeightAt(_s));
        if (_hasPrev) l.DrawTextureRect(_vp[1 - _cur].GetTexture(), all, false);
        l.DrawTextureRect(_vp[_cur].GetTexture(), all, false, new Color(1, 1, 1, _hasPrev ? _xfade : 1f));
    }

    void RedrawWorld() { _worldArt.QueueRedraw(); _base.QueueRedraw(); RedrawHome(); }

    void PaintNear(Layer l)
    {
        if (!_nearOn || !_shown) return;
        Rect2 r = _nearRect;
        l.DrawTextureRect(_vpNear.GetTexture(), new Rect2(B(r.Position.X, r.End.Y), r.Size * _s), false);
    }

    // ─── public API ───
    public ShaderMaterial ParkMaterial => _mat;              // the team mat others sample
    public ParkGeometry Geometry => _geo;
    public Team ParkOwner => _park;
    public Hour CurrentHour => _hour;
    public float Night => _night;
    public event Action LightChanged;

    /// <summary>
    /// Without a material only the hour is stored. Otherwise the night, warm and sun values go to
    /// the world material and to any active near or mid material.
    /// </summary>
    public void SetHour(Hour hour, bool animate = true)
    {
        if (_mat == null) { _hour = hour; return; }
        _hour = hour; _wash.QueueRedraw();
        float n1 = hour == Hour.Noche ? 1 : 0, w1 = hour == Hour.Tarde ? 1 : 0;
        Vector2 s1 = ParkShader.SunFor(hour, _park?.Abbr ?? "");
        float n0 = _night, w0 = _warm; Vector2 s0 = _sunNow;
        _hourTw?.Kill();
        var vp = _vp[_cur];
        // The non-animated path applies the final values at once and re-renders each affected
        // viewport a single time.
        if (!animate)
        {
            _night = n1; _warm = w1; _sunNow = s1; ParkShader.SetHour(_mat, n1, w1, s1);
            vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            if (_nearOn && _matNear != null) { ParkShader.SetHour(_matNear, n1, w1, s1); _vpNear.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; }
            if (_midOn && _matMid != null) { ParkShader.SetHour(_matMid, n1, w1, s1); _vpMid.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; }
            RedrawWorld(); LightChanged?.Invoke();
            return;
        }
        // Viewports render every frame during the tween so each shader change shows up. The near
        // and mid layers join only when visible.
        vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        bool nearLive = _nearOn && _matNear != null && _near.Visible, midLive = _midOn && _matMid != null && _mid.Visible;
        if (nearLive) _vpNear.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        if (midLive) _vpMid.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        _hourTw = CreateTween();
        _hourTw.TweenMethod(Callable.From<float>(t => {
            // Smoothstep easing over 0.8 s: t = 0.25 gives k = 0.15625, and t = 0.5 gives k = 0.5.
            float k = t * t * (3 - 2 * t);
            _night = Mathf.Lerp(n0, n1, k); _warm = Mathf.Lerp(w0, w1, k);
            // When one end of the sun vector is zero, the other end is scaled toward or up from
            // zero.
            Vector2 sk = s1 == Vector2.Zero ? s0 * (1 - k) : s0 == Vector2.Zero ? s1 * k : s0.Lerp(s1, k);
            _sunNow = sk;
            ParkShader.SetHour(_mat, _night, _warm, sk);
            if (nearLive) ParkShader.SetHour(_matNear, _night, _warm, sk);
            if (midLive) ParkShader.SetHour(_matMid, _night, _warm, sk);
            RedrawWorld();
        }), 0f, 1f, 0.8);
        // After the tween, viewports return to single renders. Near and mid materials get the
        // final values even if they were hidden during the tween, so they are not left stale.
        _hourTw.TweenCallback(Callable.From(() => {
            vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            if (_nearOn && _matNear != null) { ParkShader.SetHour(_matNear, _night, _warm, _sunNow); _vpNear.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; }
            if (_midOn && _matMid != null) { ParkShader.SetHour(_matMid, _night, _warm, _sunNow); _vpMid.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; }
            LightChanged?.Invoke();
        }));
    }

    // ─── lineup ───
    public void SetLineup(Team defense, Team offense, IReadOnlyList<Player> fielders, IReadOnlyList<Player> runners, Player batter)
    {
        // A new lineup clears any walk, strikeout, pitch, swing and flinch animation still in
        // flight.
        _def = defense; _off = offense; _walkT0 = -1f; _walkN = 0; _kAt = -1f; _pitchT0 = -1f; _swingT0 = -1f; _batterOff = false; _flinchAt = -1f;
        var dk = TeamKit(defense);
        var ok = TeamKit(offense);
        // Up to nine fielders are kitted; absent slots get null.
        for (int i = 0; i < 9; i++) SetKit(_fKit, _fA, i, i < fielders.Count ? fielders[i] : null, dk);
        SetKit(_oKit, _oA, 0, batter, ok);
        // Handedness comes from BattedBallModel.Side against fielder 0 when that fielder exists,
        // else from the batter's own Bats.
        _batL = (fielders.Count > 0 && fielders[0] != null ? BattedBallModel.Side(batter, fielders[0]) : batter.Bats) == Hand.L;
        SetRunners(runners);
    }

    /// <summary>
    /// Runners fill offense slots 1–3, and slot 0 is the batter. Kits are only set once an offense
    /// is known, but the redraw always happens.
    /// </summary>
    public void SetRunners(IReadOnlyList<Player> runners)
    {
        if (_off != null)
        {
            var ok = TeamKit(_off);
            for (int i = 0; i < 3; i++) SetKit(_oKit, _oA, i + 1, i < runners.Count ? runners[i] : null, ok);
        }
        RedrawDyn();
    }

    // ─── live play ───
    public void PlayField(FieldPlay fp)
    {
        // Returns if no park geometry exists yet, meaning Prepare has not run.
        if (_geo == null) return;
        _fp = fp; _t0 = Now; _lastNow = _t0; _active = true; _evSeen = 0; _endAt = -1f;
        _tagN = 0; _trailN = 0; _trailNext = 0; _sounds.Reset();
        _rollAcc = 0f; _rollPrev = Vector2.Zero; _retT0 = -1f; _batterOff = false; _bounceN = 0;
        _hrAt = -1f; _splatAt = -1f; _walkN = 0; _walkT0 = -1f; _kAt = -1f; _landMark.Reset();
        for (int i = 0; i < 4; i++) { _outAt[i] = -1f; _runAt[i] = -1f; }
        // The camera's current centre and zoom become the start of the opening move.
        _frameT0 = -1f; _playFromC = _camC; _playFromZ = _camZ; _camAim = _camC; _zAim = _camZ; _aimSet = false;
        _camVel = Vector2.Zero; _zVel = 0f; _ballVel = Vector2.Zero; _keepW = 0f;
        _ctlW = _ctlWLin = _flyW = _flyWLin = _openQ = 0f;
        _favF = _favLin = 1f; _ctlSwT = -1f; _ctlIdx = -1; _ctlVer = int.MinValue;
        // Starting from a close-up, more than 1.6× PlayZ, uses the OpenFromCloseUp duration
        // instead of 0.5 s.
        _openDur = _camZ > PlayZ * 1.6f ? OpenFromCloseUp : 0.5f;
        StartPlayFigures();
        SetProcess(true);
    }

    public void SetDuelFraming(bool on, bool animate = true)
    {
        // Returns early only when nothing would change. Otherwise medium and replay framing are
        // cleared, and during an active play only the flag is stored.
        if (_duelFrame == on && !_medOn && !_repOn) return;
        _duelFrame = on; _medOn = false; _repOn = false;
        if (_active) return;
        EaseToRest(animate);
    }

    /// <summary>
    /// Snaps straight to rest when not animating or not yet shown. Otherwise it records the start
    /// pose and lets processing ease toward rest over dur.
    /// </summary>
    void EaseToRest(bool animate, float dur = 0.7f)
    {
        if (!animate || !_shown) { _frameT0 = -1f; _camC = RestC; _camZ = RestZ; LayoutView(); RedrawDyn(); return; }
        _frameFromC = _camC; _frameFromZ = _camZ; _frameT0 = Now; _frameDur = dur;
        SetProcess(true);
    }

    public bool DuelFraming => _duelFrame;
    public void OpenToPlay() => SetDuelFraming(false);
    /// <summary>
    /// DuelZ capped at PlayZMax, with BaseZ as the floor, which wins if the two cross.
    /// </summary>
    float MedZ => Math.Max(BaseZ, Math.Min(PlayZMax, DuelZ));

    public void FrameWalk()
    {
        if (_medOn && !_repOn) return;
        _medOn = true; _repOn = false;
        if (_active) return;
        EaseToRest(true);
    }

    public void FrameReplay(bool on, float dur = 0.7f, bool animate = true)
    {
        if (_repOn == on) return;
        _repOn = on;
        if (_active) return;
        EaseToRest(animate, dur);
    }

    public bool ReplayFraming => _repOn;

    public void Skip()
    {
        // Runs the play to its end, stops it and raises Finished.
        if (!_active || _fp == null) return;
        _fp.RunToEnd();
        Stop();
        Finished?.Invoke();
    }

    public void PlayWalk(IReadOnlyList<Player> before, float delay = 0f)
    {
        _walkN = 0;
        // Runners advance only while the bases from first are filled in a row; the first empty
        // base breaks the chain. For example, with runners on first and third, only the runner on
        // first walks from 1 to 2.
        bool forced = true;
        for (int b = 0; b < 3; b++)
        {
            if (b >= before.Count || before[b] == null) forced = false;
            else if (forced && _walkN < 4)
            {
                int w = _walkN++;
                WalkKit(w, before[b]);
                _walk[w] = (w, b + 1, b + 2, false);
            }
        }
        // The batter is always added last, walking from 0 to 1 with jumpOff set. At most three
        // runners come first, so _walkN stays within the four slots.
        int bat = _walkN++;
        WalkKit(bat, null);
        _walk[bat] = (bat, 0f, 1f, true);
        // A negative delay is clamped to zero.
        _walkT0 = Now + Math.Max(0f, delay);
        SetProcess(true);
        RedrawDyn();
    }

    public void PlayStrikeout()
    {
        // Clearing the pitch start stops any pitch animation in favour of the strikeout.
        _kAt = Now; _pitchT0 = -1f;
        SetProcess(true);
        RedrawDyn();
    }

    public void SwapSides(Team defense, Team offense, IReadOnlyList<Player> fielders, Player batter)
    {
        // A side change always starts with the bases empty and cancels any figure return.
        SetLineup(defense, offense, fielders, NoRunners, batter);
        _retT0 = -1f; _figLast = -1f;
        RedrawDyn();
    }

    /// <summary>Hold the frame without processing anything — used while a global modal is open, so closing it never snaps scale or position.</summary>
    public void HoldStill() { _still = true; SetProcess(false); }
    /// <summary>
    /// Redraws only when the value actually changes.
    /// </summary>
    public bool TagsHidden { get => _tagsHidden; set { if (_tagsHidden == value) return; _tagsHidden = value; RedrawDyn(); } }
    public event Action<FieldEvent> PlayEvent;

    public void Stop()
    {
        // Does nothing unless a play is active.
        if (!_active) return;
        _active = false; _fp = null; ChoiceMask = 0; ReturnMask = 0; _landMark.Reset(); ResetInset();
        BeginReturn();
        _batterOff = true;
        // Position error is scaled by the rest zoom, and zoom error is a log ratio. The camera
        // eases back when it is more than 4 units or about 2% of zoom off rest, and snaps
        // otherwise.
        float dPos = (_camC - RestC).Length() * RestZ;
        float dZoom = Math.Abs(Mathf.Log(Math.Max(0.01f, _camZ) / RestZ));
        if (_shown && (dPos > 4f || dZoom > 0.02f)) { _frameFromC = _camC; _frameFromZ = _camZ; _frameT0 = Now; _frameDur = 0.7f; }
        else { _frameT0 = -1f; _camC = RestC; _camZ = RestZ; LayoutView(); }
        RedrawDyn();
        // Processing stops only when no frames remain to show, no bake stage is pending, and no
        // camera ease, figure return or live idle is running.
        if (_framesToShow <= 0 && _bakeStage == 0 && _frameT0 < 0 && _retT0 < 0 && !_liveIdle) SetProcess(false);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // Outside a play a resize snaps the camera to rest rather than easing.
            if (!_active) { _camC = RestC; _camZ = RestZ; _frameT0 = -1f; }
            CheckRebake();       //   window moved to a display of another density — the hi-res layers are rescaled
            LayoutView(); _wash.QueueRedraw(); RedrawDyn(); QueueRedraw();
        }
        else if (what == NotificationEnterTree)
        {
            // The handler is created once, so the same delegate is subscribed on entering the tree
            // and removed on exit.
            _onWinSize ??= CheckRebake;
            GetTree().Root.SizeChanged += _onWinSize;
        }
        else if (what == NotificationExitTree)
        {
            if (_onWinSize != null) GetTree().Root.SizeChanged -= _onWinSize;
            // Tweens are killed on exit so they don't keep driving a detached control.
            _fadeTw?.Kill(); _hourTw?.Kill(); _fadeTw = _hourTw = null;
        }
    }
}
