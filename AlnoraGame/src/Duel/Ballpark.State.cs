using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Sim.Field;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>The park's state: its tuning constants, the fields the parts share, the small polygon and text helpers
/// the painters use, and the public surface the duel screens drive.</summary>
public partial class Ballpark : Control
{
    // ─── timing (seconds on the park clock) ───
    /// <summary>The common short lead and blend: fade of idle clips, the figures' ready ramp, pose blends.</summary>
    const float PlayLead = 0.3f;
    /// <summary>The shortest step: the frame clamp, the ball's ease onto a contact point, clip fades.</summary>
    const float HbpConverge = 0.1f;
    /// <summary>The contact mark's life; also the minimum window for timing a clip to a mark.</summary>
    const float ContactMarkDur = 0.15f;
    /// <summary>Fade into a dive (and into a late-started reaction).</summary>
    const float DiveFade = 0.1f;
    /// <summary>How far ahead of its dive mark a dive clip starts.</summary>
    const float DiveLead = 0.05f;
    /// <summary>From the swing press to the contact when the park poses the swing itself.</summary>
    const float SwingToContact = 0.2f;
    /// <summary>Release to arrival of a pitch with no flight given.</summary>
    const float DefaultFlight = 0.45f;
    /// <summary>Swings meet the ball this long before their contact mark (one frame at 30 fps).</summary>
    public const float SwingMeetLead = 1f / 30f;
    /// <summary>Sim seconds per clock second: plays run a little faster than real time (the core's duel pace).</summary>
    const float PlaySpeed = (float)QualeNix.Sim.ArcadeDuel.PlaySpeed;
    /// <summary>Sim seconds between two samples of the ball's trail.</summary>
    const double TrailStep = 0.05;
    /// <summary>Opening from a close-up takes this long.</summary>
    const float OpenFromCloseUp = 0.7f;

    // ─── figures ───
    /// <summary>Figures are drawn this much larger than life so they read at field scale.</summary>
    const float FigScale = 1.5f;
    /// <summary>How far the barrel drops below the hands at the meet (radians).</summary>
    const float BarrelDrop = 0.25f;
    /// <summary>Throws shorter than this (metres) go sidearm.</summary>
    const float SideMax = 20f;
    /// <summary>A contact at or above this quality is a barrel.</summary>
    const float ReplayHomeK = 0.6f;
    /// <summary>Metres of padding the play camera keeps around the ball and a fly's landing spot.</summary>
    const float FlyPadX = 2.5f;
    const float HbpBounce = 0.35f;

    // ─── camera (zoom in pixels per metre at a 900-pixel-high view) ───
    const float BaseZ = 4f, PlayZ = 9f, PlayZMax = 16f, DuelZ = 30f;
    /// <summary>The play camera keeps its subjects inside this share of the view, and fills this much of its height.</summary>
    const float PlayKeepMax = 0.75f, PlayFillY = 0.62f, PlayKeepTopMax = 0.34f;
    /// <summary>Metres of headroom above the subjects of a play.</summary>
    const float PlayPadAbove = 4.5f;
    /// <summary>The camera leads the ball along its travel by at most this many metres.</summary>
    const float PlayLeadMax = 14f;
    /// <summary>The controlled fielder is kept inside this share of the view (and this share from the top).</summary>
    const float CtlKeepMax = 0.92f, CtlKeepTopMax = 0.76f;
    /// <summary>Zoom where the hi-res near layer has fully faded in.</summary>
    const float BallGrowM = 18f;
    /// <summary>Pixels the base-choice marks stand off their bags.</summary>
    const float BallGrowCap = 32f, DuelBottomPx = 32f;
    /// <summary>The play camera never zooms in past PlayZ times this.</summary>
    const float PlayZoomMaxK = 3.5f;

    // ─── home area ───
    const float B1BoxW = 1.45f, B1BoxY0 = -1.75f;
    const float FoulStripHalf = 0.42f, FoulJoinR = 14f, StageR = 3.5f;
    const float BannerW = 12f;
    /// <summary>The runner inset's visibility layer (its SubViewport culls everything else).</summary>
    const uint InsetLayer = 1u << 19;
    const float InsSafeTop = 24f, InsSafeBottom = 60f;

    // ─── clock and clips ───
    /// <summary>A fixed clock for offline renders (the demo runner); null runs on the duel clock.</summary>
    public static float? DevClock;
    /// <summary>The park clock.</summary>
    static float Now => DevClock ?? DuelArt.Now;
    /// <summary>The baked clips, null when none are loaded.</summary>
    static FigAnimSet Anim => FigAnimSet.Current;

    // ─── shared state ───
    FieldPlay _fp;
    ParkGeometry _geo;
    FigCam _cam;
    Team _park, _home, _away, _off, _def;
    Hour _hour;
    float _night, _warm;
    ShaderMaterial _mat, _matNear, _matMid;
    static Shader _eraseShader;
    int _cur;
    bool _shown, _ready, _hasPrev, _still, _liveIdle;
    bool _nearOn, _midOn;
    float _midS = 1f;
    int _bakeStage, _warmFrames;
    Tween _fadeTw, _hourTw;
    Action _onWinSize;
    static Viewport.Msaa? _shadowMsaa;
    static Vector2 _propPos;
    readonly List<Vector2[]> _shadowHulls = new();

    // play and camera
    bool _active, _duelFrame, _medOn, _repOn, _tagsHidden, _aimSet;
    float _t0, _lastNow;
    int _evSeen, _tagN, _bounceN, _trailN, _throwMask, _hrFeet;
    double _trailNext;
    Vector2 _frameFromC, _playFromC, _camVel, _ballVel, _rollPrev, _wallPt, _spot;
    float _frameFromZ, _zVel, _keepW, _ctlW, _ctlWLin, _flyW, _flyWLin, _openQ, _rollAcc;
    string[] _feetTxt;

    // figures
    FigClipRun _pRun, _pRunNext, _bRun, _cRun, _hbpRun, _hbpCRun, _batSwing;
    FigActor _pivotA, _qaAuto;
    FigAnimClip _pitchClip;
    int _frN, _walkN, _nameN;
    bool _batL, _batterOff, _swung, _figWarm, _sheet, _hbpBatAnch, _hbpCatAnch;
    float _pitchRel, _hbpEndX, _hbpCatHd, _hbpLastHd, _batFromH, _markQ, _markIn;
    Vector2 _bLast, _bFrom, _bRelOff, _batFrom, _hbpLast, _hbpRest, _pitchHandG;
    Vector2? _boxR;
    Vector3 _hbpHit, _markAt, _bk0, _bk1;
    FigTeam _markTeam;
    Func<Vector2, Vector2> _toS;
    SubViewport _shadowVp;
    Texture2D _shadowTex;
    Painter2D _shadowPaint, _shadowComp, _fadePaint;
    CanvasGroup _fadeGroup;

    // scoreboard and inset
    bool _boardBottom;
    int _boardOuts;
    bool _insetOn, _insShow, _insPair;
    int _insVer;
    float _insLz;
    Vector2 _insC;
    Rect2 _insCull;

    ControlRing _ring;

    // ─── public surface ───
    /// <summary>The pitch's ball in world metres (z up) while one flies; null hides it.</summary>
    public Vector3? PitchBall { get; set; }
    /// <summary>True while a field play runs on the park.</summary>
    public bool Playing => _active;
    /// <summary>Bases (bit b) the user may throw or send to now, and those a runner may return to; the park marks
    /// them.</summary>
    public int ChoiceMask { get; set; }
    public int ReturnMask { get; set; }
    /// <summary>Keeps the reveal waiting (the intro holds it until its doors open).</summary>
    public bool HoldShow { get; set; }
    /// <summary>Keeps the idle figures animating between pitches.</summary>
    public bool LiveIdle
    {
        get => _liveIdle;
        set { if (_liveIdle == value) return; _liveIdle = value; if (value) { _still = false; SetProcess(true); } }
    }
    /// <summary>The side wash of the hour's light over the park (off for the bare park view).</summary>
    public bool Wash
    {
        get => _wash.Visible;
        set => _wash.Visible = value;
    }
    /// <summary>Dev framing: the rest camera centres here (world metres) when set.</summary>
    public Vector2? DevFocus
    {
        get => _devFocus;
        set { _devFocus = value; if (!_active) { _camC = RestC; _camZ = RestZ; _frameT0 = -1f; LayoutView(); RedrawDyn(); } }
    }
    Vector2? _devFocus;
    /// <summary>True once the park has been revealed after its bake.</summary>
    public bool IsParkReady => _shown;
    /// <summary>How far the park is toward its reveal, 0..1: the frames left before the show and the hi-res bake.</summary>
    public float LoadProgress
    {
        get
        {
            if (_shown) return 1f;
            if (_park == null) return 0f;
            int total = _nearOn || _midOn ? 4 : 2;
            float frames = 1f - Math.Clamp(_framesToShow, 0, total) / (float)total;
            float bake = _bakeStage == 0 ? 1f : _bakeStage == 1 ? 0f : 0.5f;
            return Math.Clamp(0.1f + 0.6f * frames + 0.3f * bake, 0f, 0.99f);
        }
    }
    /// <summary>Changes whenever the camera moves or the view resizes (the world point at the view's top-left
    /// corner, and the zoom), so overlays know to re-project.</summary>
    public Vector3 CameraKey => new(_camC.X - Size.X / (2f * _camZ), _camC.Y + Size.Y / (2f * _camZ), _camZ);
    /// <summary>Screen pixels per world metre.</summary>
    public float PxPerMetre => _camZ;
    /// <summary>A world point (metres, z up) in this control's pixels, lifted by its height as the figures are.</summary>
    public Vector2 WorldToView(Vector3 w) => ToS(new Vector2(w.X, w.Y)) - new Vector2(0f, w.Z * _camZ * 0.9f);

    public event Action Finished;
    public event Action ParkReady;

    /// <summary>Rings the fielder the user controls (fielder index, -1 for none) in the given colour.</summary>
    public void SetControlled(int fielder, Color col = default)
    {
        if (_ring == null)
        {
            if (fielder < 0) return;
            _ring = new ControlRing(this);
            AddChild(_ring);
        }
        _ring.Set(fielder, col == default ? Palette.Red : col);
    }

    /// <summary>Where the controlled fielder's ring was last drawn, or null while it is hidden.</summary>
    public Vector2? ControlledScreen() => _ring is { Shown: true } r ? r.Last : null;

    /// <summary>The inset's state in one line, for the QA log.</summary>
    public string InsetDebug() =>
        $"ver {_insVer} · {(_insShow ? "visible" : "oculta")} · centro ({_insC.X:0.0}, {_insC.Y:0.0}) m · zoom {InsetZoom:0.0}"
        + $" · corredor {_insLead} → {_insTarget}{(_insPair ? $" y {_insSecond}" : "")} · cámara ({_camC.X:0.0}, {_camC.Y:0.0}) ×{_camZ:0.0}";

    // ─── rest framing ───
    /// <summary>Zoom scale for the control's height (the constants are set for 900 pixels).</summary>
    float ViewK => Math.Max(0.3f, DesignSize.Y / 900f);

    /// <summary>Where the camera rests: the dev focus, the replay or walk framing, the duel framing over the plate,
    /// or the whole field.</summary>
    Vector2 RestC
    {
        get
        {
            if (_devFocus is { } f) return f;
            if (_repOn) return new Vector2(0f, 0.36f * DesignSize.Y / RestZ);
            if (_medOn) return MedC;
            // The duel framing puts the plate about a fifth of the height above the bottom, the mound above it.
            if (_duelFrame) return new Vector2(0f, 0.3f * DesignSize.Y / RestZ);
            return BaseC;
        }
    }

    float RestZ
    {
        get
        {
            float k = ViewK * ZoomBoost;
            if (_devFocus != null) return PlayZMax * k;
            if (_repOn) return DuelZ * ReplayHomeK * k;
            if (_medOn) return MedZ * k;
            if (_duelFrame) return DuelZ * k;
            return BaseZ * k;
        }
    }

    // ─── construction helpers ───
    static SubViewport NewVp() => new()
    {
        Disable3D = true, TransparentBg = true, GuiDisableInput = true,
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        Size = new Vector2I(2, 2),
    };

    static FigActor[] NewActors(int n)
    {
        var a = new FigActor[n];
        for (int i = 0; i < n; i++) a[i] = new FigActor();
        return a;
    }

    /// <summary>The world's size in bake pixels at scale s.</summary>
    static int WidthAt(float s) => Math.Max(2, (int)Math.Ceiling(ParkGeometry.WorldW * s));
    static int HeightAt(float s) => Math.Max(2, (int)Math.Ceiling(ParkGeometry.WorldH * s));

    /// <summary>Drops every actor's motion: the first frame, or a return after a long gap.</summary>
    void ResetMotion()
    {
        _camVel = Vector2.Zero; _zVel = 0f; _ballVel = Vector2.Zero;
        ResetAll(_fA); ResetAll(_oA); ResetAll(_wA);
    }

    // ─── painter helpers ───
    /// <summary>A prop's colour from its data (an HTML colour), or the fallback when unset or invalid.</summary>
    static Color PCol(string col, Color fallback) =>
        !string.IsNullOrEmpty(col) && Color.HtmlIsValid(col) ? Color.FromHtml(col) : fallback;

    /// <summary>An ellipse as an 18-point polygon (shared buffer, valid until the next call).</summary>
    static Vector2[] Ellipse(Vector2 c, float rx, float ry)
    {
        for (int i = 0; i < PEll.Length; i++)
        {
            float a = i * Mathf.Tau / PEll.Length;
            PEll[i] = c + new Vector2(MathF.Cos(a) * rx, MathF.Sin(a) * ry);
        }
        return PEll;
    }

    static Vector2[] Tri(Vector2 a, Vector2 b, Vector2 c) => new[] { a, b, c };

    static Vector2[] Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d) => new[] { a, b, c, d };

    /// <summary>A rectangle's corners (shared buffer, valid until the next call).</summary>
    static Vector2[] RectPts(Rect2 r)
    {
        var p = PolyBuf(4);
        p[0] = r.Position; p[1] = new Vector2(r.End.X, r.Position.Y); p[2] = r.End; p[3] = new Vector2(r.Position.X, r.End.Y);
        return p;
    }

    /// <summary>A rectangle with corners rounded to radius rad, five points a corner (shared buffer).</summary>
    static Vector2[] RoundRect(Rect2 r, float rad)
    {
        rad = Math.Min(rad, Math.Min(r.Size.X, r.Size.Y) / 2f);
        Vector2[] cs = { new(r.End.X - rad, r.Position.Y + rad), new(r.End.X - rad, r.End.Y - rad),
                         new(r.Position.X + rad, r.End.Y - rad), new(r.Position.X + rad, r.Position.Y + rad) };
        int n = 0;
        for (int k = 0; k < 4; k++)
            for (int i = 0; i < 5; i++)
            {
                float a = -Mathf.Pi / 2 + k * Mathf.Pi / 2 + i * (Mathf.Pi / 2) / 4f;
                PRound[n++] = cs[k] + new Vector2(MathF.Cos(a), MathF.Sin(a)) * rad;
            }
        return PRound;
    }

    /// <summary>Queues the shadow of a flat polygon lifted between two heights: the hull of the polygon moved by
    /// each of the two sun offsets. <see cref="ShadowEnd"/> paints the queued shadows as one.</summary>
    void ShadowAdd(Vector2[] poly, Vector2 offA, Vector2 offB)
    {
        int n = Math.Min(poly.Length, HullIn.Length / 2);
        for (int i = 0; i < n; i++) { HullIn[i] = poly[i] + offA; HullIn[n + i] = poly[i] + offB; }
        int m = ConvexHull(HullIn, 2 * n, HullTmp);
        if (m < 3) return;
        var h = new Vector2[m];
        Array.Copy(HullTmp, h, m);
        _shadowHulls.Add(h);
    }

    /// <summary>Paints the queued shadows in one colour, overlaps merged so they do not darken twice.</summary>
    void ShadowEnd(Layer l, Color c)
    {
        var acc = new List<Vector2[]>();
        foreach (var h in _shadowHulls)
        {
            var cur = h;
            var next = new List<Vector2[]>();
            foreach (var p in acc)
            {
                if (Geometry2D.IntersectPolygons(p, cur).Count == 0) { next.Add(p); continue; }
                // The union's outline is its largest polygon; a hole between the pieces is filled.
                Vector2[] best = cur; float bestA = -1f;
                foreach (var u in Geometry2D.MergePolygons(p, cur))
                {
                    float a = MathF.Abs(Area(u));
                    if (a > bestA) { bestA = a; best = u; }
                }
                cur = best;
            }
            next.Add(cur);
            acc = next;
        }
        foreach (var p in acc) l.DrawColoredPolygon(p, c);
        _shadowHulls.Clear();
    }

    static float Area(Vector2[] p)
    {
        float a = 0f;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++) a += (p[j].X + p[i].X) * (p[j].Y - p[i].Y);
        return a * 0.5f;
    }

    /// <summary>Andrew's monotone chain over the first n points of pts; the hull goes to outp, its count returned.</summary>
    static int ConvexHull(Vector2[] pts, int n, Vector2[] outp)
    {
        Array.Sort(pts, 0, n, Comparer<Vector2>.Create((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y)));
        int k = 0;
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        for (int i = 0; i < n; i++)
        {
            while (k >= 2 && Cross(outp[k - 2], outp[k - 1], pts[i]) <= 0) k--;
            outp[k++] = pts[i];
        }
        for (int i = n - 2, t = k + 1; i >= 0; i--)
        {
            while (k >= t && Cross(outp[k - 2], outp[k - 1], pts[i]) <= 0) k--;
            outp[k++] = pts[i];
        }
        return Math.Max(0, k - 1);
    }

    /// <summary>Lettering on a vehicle's side: the text fitted into box (shrunk to its width) in col; shadowed lays a
    /// dark copy under it so it reads on a busy band.</summary>
    void VehicleText(Layer l, string text, Rect2 box, Color col, bool shadowed = false)
    {
        if (string.IsNullOrEmpty(text) || box.Size.X <= 1f || box.Size.Y <= 1f) return;
        var f = Fonts.DisplayBold;
        int fs = Math.Max(4, (int)(box.Size.Y * 0.8f));
        float w = f.GetStringSize(text, HorizontalAlignment.Left, -1, fs).X;
        if (w > box.Size.X * 0.92f) fs = Math.Max(4, (int)(fs * box.Size.X * 0.92f / w));
        var c = box.GetCenter();
        if (shadowed) DuelArt.Text(l, f, fs, text, c + new Vector2(0f, Math.Max(1f, fs * 0.08f)), new Color(FigPainter.Ink, 0.55f * col.A));
        DuelArt.Text(l, f, fs, text, c, col);
    }

    /// <summary>A name tag's text width at font size fs, measured once per text and size.</summary>
    static float LabelW(string text, int fs)
    {
        if (LabelWidths.TryGetValue((text, fs), out var w)) return w;
        return LabelWidths[(text, fs)] = Fonts.DisplayBold.GetStringSize(text, HorizontalAlignment.Left, -1, fs).X;
    }
}
