/*
 * Holds the Ballpark control's shared drawing tables, scratch buffers and caches, a few small
 * geometry helpers, and a nested overlay that marks one fielder with a ring. Every table and
 * buffer here is static, so all Ballpark instances share the same arrays and dictionaries. The
 * helpers fit a render scale to an area budget and a texture cap, place points on the stands by
 * angle and radius, and clamp or intersect float intervals. ControlRing reads the parent's _fp,
 * _fA and _cam, maps a fielder index through ParkSlot, pops the ring in when the fielder changes
 * and fades it once the play ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Models;
using Godot;
using QualeNix.Sim.Field;
using QualeNix.Sim;
using Alnora.Game;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    /// <summary>
    /// Indices outside 0..8 give null; otherwise the index goes through ParkSlot, so Fa(4) returns
    /// _fA[5] and Fa(5) returns _fA[4].
    /// </summary>
    private FigActor Fa(int i) => i < 0 || i >= 9 ? null : _fA[ParkSlot[i]];

    private static readonly Color BannerRed = Color.FromHtml("#C8312E");
    private static readonly Color BannerBlue = Color.FromHtml("#1F4E9A");
    private static readonly Color BannerCloth = Color.FromHtml("#F1ECDD");
    private static readonly Color BannerWhite = Color.FromHtml("#F4F1E8");
    /// <summary>
    /// Fixed-length static scratch arrays are reused across calls and shared by every instance
    /// rather than allocated per frame.
    /// </summary>
    private static readonly Vector2[] BnCloth = new Vector2[13];
    private static readonly Vector2[] BnTrim = new Vector2[18];
    private static readonly Vector2[] BnStar = new Vector2[10];
    private static readonly Color[] BnClothCol = new Color[13];
    private static readonly Rect2 MidRect = new Rect2(-110, -30, 220, 170);

    static readonly Vector2 BaseC = new Vector2(0, 70);

    private static readonly float[] BandX = { 0.76f, 0.76f, 0.8f };
    private static readonly float[] BandBelow = { 0.76f, 0.76f, 0.8f };
    private static readonly float[] BandAbove = { 0.62f, 0.62f, 0.78f };
    private static readonly int[] OrderFielder = { 1, 0, 2 };
    private static readonly int[] OrderBall = { 0, 1, 2 };
    private static readonly Vector2[] Tape = new Vector2[2];
    private static readonly Vector2 ContactSpot = new Vector2(0f, 0.6f);
    private static readonly Vector2 MedC = new Vector2(8f, 17f);
    private static readonly Player[] NoRunners = new Player[3];
    private static readonly Dictionary<int, string> FeetCache = new Dictionary<int, string>();
    private static readonly string[] MphTxt = BuildMphTxt();
    private static readonly Dictionary<char, string> CharStr = new Dictionary<char, string>();
    private static readonly string[] Digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
    private static readonly Color WashDay = new Color(Palette.Paper, 0.62f);
    private static readonly Color WashNight = new Color(0.06f, 0.07f, 0.11f, 0.6f);
    /// <summary>
    /// Identity mapping except that slots 4 and 5 are swapped; its nine entries match the 0..8
    /// range checks in Fa and ControlRing.Where.
    /// </summary>
    private static readonly int[] ParkSlot = { 0, 1, 2, 3, 5, 4, 6, 7, 8 };
    private static readonly string[] OutAtBase = { "", "OUT EN PRIMERA", "OUT EN SEGUNDA", "OUT EN TERCERA", "OUT EN HOME" };
    private static readonly Vector2[] ShadowBuf = new Vector2[20];
    private static readonly Vector2[] Trail = new Vector2[12];
    private static readonly Vector2[] ArrowBuf = new Vector2[3];
    private static readonly Dictionary<(string, int, ulong), float> TextWidths = new Dictionary<(string, int, ulong), float>();
    private static readonly Dictionary<(string, int), float> LabelWidths = new Dictionary<(string, int), float>();
    private static readonly Vector2 DefaultLight = new Vector2(-0.5f, -0.86f).Normalized();
    private static readonly QaFigArgs QaFig = ReadQaFig();
    private static readonly Vector2 Mound = new Vector2(0f, 18.4f);
    private static readonly Vector2 HomeFace = new Vector2(0f, 2f);
    private static readonly Vector2 BoxFallback = new Vector2(-1.6f, 0.6f);
    /// <summary>
    /// Read once at type initialisation, so adding the flag to the user command-line arguments
    /// later has no effect.
    /// </summary>
    private static readonly bool QaThrowLog = Array.IndexOf(OS.GetCmdlineUserArgs(), "--qa-manual-field") >= 0;
    private static readonly Vector3[] _jBuf = new Vector3[20];
    private static readonly float[] MarkAng = { -0.35f, 0.55f, 1.5f, 2.35f, 3.3f, 4.25f, 5.2f };
    private static readonly float[] MarkLen = { 1f, 0.72f, 0.9f, 0.62f, 0.95f, 0.7f, 0.84f };
    /// <summary>
    /// Public and not readonly, unlike the tables around it, so other code can overwrite the value
    /// set at startup.
    /// </summary>
    public static int PossessionStyle = ParsePossession();
    private static readonly Vector2 StageC = new Vector2(0f, -0.3f);
    private static readonly Vector2[] PatchPts = new Vector2[64];
    private static readonly Vector2[] PatchUv = new Vector2[64];
    private static readonly Color[] PatchCol = Enumerable.Repeat(Colors.White, 64).ToArray();
    private static readonly Vector2[] StripPts = new Vector2[4];
    private static readonly Vector2[] StripUv = new Vector2[4];
    private static readonly Color[] StripCol = { Colors.White, Colors.White, Colors.White, Colors.White };
    private static readonly Vector2[] PEll = new Vector2[18];
    private static readonly Vector2[] PRound = new Vector2[20];
    private static readonly Vector2[] PQuad = new Vector2[4];
    private static readonly Vector2[] PTri = new Vector2[3];
    private static readonly Vector2[] PLine = new Vector2[32];
    private static readonly Color PropBronze = Color.FromHtml("#8C6A3E");
    private static readonly Color PropVerdigris = Color.FromHtml("#5E7A66");
    private static readonly Color PropStone = Color.FromHtml("#B9B3A6");
    private static readonly Color PropShadow = new Color(FigPainter.Ink, 0.26f);
    private static readonly Color PropWorn = Color.FromHtml("#8E897E");
    private static readonly Color[] DominoShirts =
        { Color.FromHtml("#F2EEE4"), Color.FromHtml("#2F5D8C"), Color.FromHtml("#C8553D"), Color.FromHtml("#E0B43A") };
    private static readonly Color[] DominoHair =
        { Color.FromHtml("#2A211C"), Color.FromHtml("#9A958C"), Color.FromHtml("#3B2A20"), Color.FromHtml("#1C1714") };
    private static readonly Color PropSkin = Color.FromHtml("#A8724E");
    private static readonly Vector2[] HullIn = new Vector2[160];
    private static readonly Vector2[] HullTmp = new Vector2[322];
    /// <summary>
    /// Each outer slot starts as null until something assigns an inner array.
    /// </summary>
    private static readonly Vector2[][] HullOut = new Vector2[161][];
    private static readonly Vector2[][] PolyOut = new Vector2[65][];
    private static readonly Vector2[][] RimOut = new Vector2[65][];
    private static readonly Color PropConcrete = Color.FromHtml("#A8A49C");

    // escala que respeta el presupuesto de área y el tope de textura de 8192 px
    internal static float FitScale(float s, Vector2 m, float budget)
    {
        // Worked example: m=(4000,2000), s=2, budget=16e6 gives area 32e6, so s becomes
        // 2·√0.5≈1.414; the cap 8192/4000=2.048 does not bind, so 1.414 is returned.
        float area = m.X * m.Y * s * s;
        if (area > budget) s *= MathF.Sqrt(budget / area);
        // The cap applies even when the area fits: m=(10000,100), s=1 returns 0.8192 so the longer
        // side stays within 8192 px.
        return Math.Min(s, 8192f / Math.Max(m.X, m.Y));
    }

    // punto en la grada: ángulo en grados y radio desde el origen de las gradas
    internal static Vector2 StandsAt(float phi, float r)
    {
        // phi is in degrees measured from +X; r scales the unit direction away from
        // ParkGeometry.StandsO.
        float a = Mathf.DegToRad(phi);
        return ParkGeometry.StandsO + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
    }

    internal static void BandLimits(float lo, float hi, float below, float above, out float x, out float au)
    {
        // Example: lo=0, hi=1, below=0.76, above=0.62 gives x=0.38, au=0.76; with below=above=0.2
        // the raw values 0.8 and 0.2 cross, so both become 0.5.
        x = hi - above; au = lo + below; if (x > au) x = au = (x + au) / 2f;          // fila estrecha: punto medio
    }

    /// <summary>Intersección de intervalos; si no se tocan, queda en la cota más cercana.</summary>
    internal static void Intersect(ref float u, ref float v, float a2, float b2)
    {
        // Example with [u,v]=[2,5]: a2=6 collapses to 5..5, b2=1 collapses to 2..2, and [3,4]
        // narrows it to 3..4.
        if (a2 > v) { u = v; return; } if (b2 < u) { v = u; return; }
        u = Math.Max(u, a2); v = Math.Min(v, b2);
    }

    /// <summary>
    /// A null array or a null element throws, since Reset is called on every entry.
    /// </summary>
    internal static void ResetAll(FigActor[] arr) { foreach (FigActor r in arr) r.Reset(); }

    /// <summary>
    /// Record equality compares Lines by array reference, so two places with equal text in
    /// different arrays are not equal.
    /// </summary>
    public sealed record TowerBannerPlace(int Tower, Vector2 Head, Vector2 Pos, float Rot, float W, float H,
                                          string[] Lines, Color Ink, Color Cloth, Color TieCol,
                                          bool Flag, bool Portrait, bool Back,
                                          float Drop = 0f, float Z0 = 24f, float Z1 = 33f);

    private sealed partial class ControlRing : Control
    {
        private readonly Ballpark _p;
        private Color _col;
        private Vector2 _key;
        private const float RadiusM = 0.95f;
        private const float MinPx = 7f;
        private const float PopDur = 0.18f;
        private const float DoneFade = 0.2f;

        public bool Shown { get; private set; }
        public Vector2 Last { get; private set; }

        /// <summary>
        /// Returns n+1 points from a0 to a1 inclusive on the unit circle; Y is negated, so
        /// increasing angles turn counter‑clockwise on a Y‑down screen.
        /// </summary>
        private static Vector2[] ArcPts(float a0, float a1, int n)
        {
            var pts = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float t = a0 + (a1 - a0) * i / n;
                pts[i] = new Vector2(MathF.Cos(t), -MathF.Sin(t));
            }
            return pts;
        }

        /// <summary>
        /// -1 marks each of these as unset; _keyR set to -1 forces the next _Process to redraw, and
        /// 0 marks the hidden state that has already been cleared.
        /// </summary>
        private float _popAt = -1f;
        private float _keyR = -1f;
        private float _keyA = -1f;
        private float _doneAt = -1f;

        public int Fielder { get; private set; } = -1;

        /// <summary>
        /// Starts hidden with processing off and ignores the mouse; Set turns it on once a fielder
        /// is given.
        /// </summary>
        public ControlRing(Ballpark p)
        {
            _p = p;
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect);
            Visible = false;
            SetProcess(false);
        }

        public void Set(int fielder, Color col)
        {
            // A colour-only change redraws without popping, and any negative fielder hides the
            // ring and stops processing.
            if (fielder == Fielder && col == _col) return;
            bool pop = fielder >= 0 && fielder != Fielder;
            Fielder = fielder;
            _col = col;
            // Clearing _doneAt makes a later end of play fade from full alpha again.
            _doneAt = -1f;
            Visible = fielder >= 0;
            SetProcess(fielder >= 0);
            if (pop) _popAt = Now;
            _keyR = -1f;
            QueueRedraw();
        }

        /// <summary>
        /// Fails when the fielder is outside 0..8, no play exists, or the actor has no Kit.
        /// </summary>
        private bool Where(out Vector2 c, out float r, out float alpha)
        {
            c = default;
            r = 0f;
            alpha = 1f;
            if (Fielder < 0 || Fielder > 8 || _p._fp == null) return false;
            if (_p._fp.Done || _p._fp.Ball == BallState.Dead)
            {
                // jugada cerrada: el aro se desvanece
                if (_doneAt < 0f) _doneAt = Now;
                // Linear fade over DoneFade: 0.1 s after the play ends alpha is 0.5, and from 0.2
                // s on the ring is hidden.
                alpha = 1f - (Now - _doneAt) / DoneFade;
                if (alpha <= 0f) return false;
            }
            else
            {
                _doneAt = -1f;
            }
            FigActor a = _p._fA[ParkSlot[Fielder]];
            if (a.Kit == null) return false;
            c = _p._cam.ToS(a.Pos.X, a.Pos.Y);
            // Pixel radius has a floor: with _cam.Z=5, 0.95·5=4.75 is raised to 7.
            r = Math.Max(MinPx, RadiusM * _p._cam.Z);
            return true;
        }

        public override void _Process(double delta)
        {
            if (!Where(out Vector2 c, out float r, out float alpha))
            {
                Shown = false;
                // Redraw once so the early return in _Draw clears the ring, then stay quiet until
                // it is shown again.
                if (_keyR != 0f)
                {
                    _keyR = 0f;
                    QueueRedraw();
                }
                return;
            }
            Shown = true;
            // The 0.23 s window outlasts PopDur (0.18 s), so a draw with t≥1 occurs and clears
            // _popAt.
            bool popping = _popAt >= 0f && Now - _popAt < 0.23f;
            // Redraws only on a move over 0.2 px (0.04 squared), a radius change over 0.15 px, any
            // alpha change, or while popping.
            if (c.DistanceSquaredTo(_key) > 0.04f || Math.Abs(r - _keyR) > 0.15f || alpha != _keyA || popping)
            {
                _key = c;
                _keyR = r;
                _keyA = alpha;
                QueueRedraw();
            }
        }

        public override void _Draw()
        {
            _p.EnsureFigures();
            if (!Where(out Vector2 c, out float r, out float alpha)) return;
            Last = c;
            float scale = 1f;
            if (_popAt >= 0f)
            {
                float t = (Now - _popAt) / PopDur;
                if (t >= 1f) _popAt = -1f;
                else scale = 0.55f + 0.45f * (1f + 2.2f * MathF.Pow(t - 1f, 3f) + 1.2f * MathF.Pow(t - 1f, 2f));
            }
            // The transform scales unit-circle points to r pixels, and line widths scale with it,
            // so the outline is 0.34·r px wide.
            DrawSetTransform(c, 0f, new Vector2(r * scale, r * scale));
            var ink = new Color(Ink, Ink.A * alpha);
            var col = new Color(_col, _col.A * alpha);
            // The wider ink strokes go down first and the narrower coloured strokes are drawn over
            // them, leaving an ink outline.
            DrawPolyline(Arc, ink, 0.34f, true);
            DrawPolyline(Flick, ink, 0.3f, true);
            DrawPolyline(Arc, col, 0.2f, true);
            DrawPolyline(Flick, col, 0.16f, true);
            // Restores the identity transform so later drawing on this canvas item is not scaled.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }
}
