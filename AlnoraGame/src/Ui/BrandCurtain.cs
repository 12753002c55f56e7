using System;
using Godot;

namespace Alnora.Game.Ui
{
    /// <summary>
    /// Full-screen transition built from skewed panels that slide in one after another, hold, and slide
    /// back out in the same order. While they cover the screen the shader draws the spinning disc with the
    /// letters and a short breath; up to two panels can carry image art, and every panel can carry a
    /// rotated caption. Positions and opacities are computed in <see cref="SetTime"/>, either from the
    /// caller's clock or from the curtain's own one via <see cref="Run"/>.
    /// </summary>
    public partial class BrandCurtain : Control
    {
        public readonly record struct Art(int Panel, Texture2D Tex, float CenterX)
        {
            public int Panel { get; init; } = Panel;
            public Texture2D Tex { get; init; } = Tex;
            public float CenterX { get; init; } = CenterX;
        }

        public const string DiscPath = "res://assets/league/ALNORA_Manager_disc.png";
        public const string LettersPath = "res://assets/league/ALNORA_Manager_letters.png";

        private const float Skew = 224f;
        private readonly int _n;
        private readonly float _logo;
        private readonly ShaderMaterial _mat;
        private readonly Label[] _caps;
        private readonly float[] _off, _par;
        // image art on up to two panels; its rectangles are updated each frame
        private readonly Art[] _art;
        /// <summary>
        /// StringNames are cached so the per-frame SetShaderParameter calls don't convert strings
        /// each time.
        /// </summary>
        private static readonly StringName PSize = "size", PSk = "sk", POff = "off", PPar = "par", PLogoC = "logo_c", PLogoS = "logo_s", PAngle = "disc_angle", PBreath = "breath",
            PArtA = "art_ra", PArtB = "art_rb";

        /// <summary>Seconds before the transition starts.</summary>
        public double At;
        /// <summary>How long the curtain stays shut.</summary>
        public double Hold;
        /// <summary>Per-panel travel time on the way in and on the way out.</summary>
        public double In, Out;
        /// <summary>Seconds each successive panel trails the one before it.</summary>
        public double Stagger;

        /// <summary>When the last panel reaches cover — the whole curtain is shut.</summary>
        public double CoveredAt => At + Stagger * (_n - 1) + In;
        /// <summary>When the panels start back off, after the hold.</summary>
        public double OutAt => CoveredAt + Hold;
        /// <summary>When the last panel has cleared.</summary>
        public double EndAt => OutAt + Stagger * (_n - 1) + Out;

        /// <param name="panels">1–6. Fewer than six panels cross faster and hold shorter.</param>
        /// <param name="art">Up to two panels carrying image art alongside their caption.</param>
        public BrandCurtain(int panels = 6, float logoSize = 600f,
            string[] captions = null, Art[] art = null)
        {
            _n = Math.Clamp(panels, 1, 6);
            _logo = logoSize;
            _off = new float[6];
            _par = new float[6];
            _art = art ?? [];
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect);

            In = Out = _n >= 6 ? 1.4 : 0.8;
            Stagger = _n >= 6 ? 0.09 : 0.08;
            Hold = _n >= 6 ? 0.45 : 0.2;

            var rect = new ColorRect { Color = Colors.White, MouseFilter = MouseFilterEnum.Ignore };
            rect.SetAnchorsPreset(LayoutPreset.FullRect);
            _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/brand_curtain.gdshader") };
            rect.Material = _mat;
            AddChild(rect);
            _mat.SetShaderParameter("n", _n);
            var disc = Game.Ui.Art.Tex(DiscPath);
            if (disc != null) _mat.SetShaderParameter("disc", disc);
            var letters = Game.Ui.Art.Tex(LettersPath);
            if (letters != null) _mat.SetShaderParameter("letters", letters);
            // Per art slot: the panel it sits on (-1 when it has no texture) and the texture itself
            for (var i = 0; i < _art.Length && i < 2; i++)
            {
                var s = i == 0 ? "a" : "b";
                _mat.SetShaderParameter("art_p" + s, _art[i].Tex != null ? _art[i].Panel : -1);
                if (_art[i].Tex != null) _mat.SetShaderParameter("art_" + s, _art[i].Tex);
            }
            // One rotated caption per panel, hidden until its panel has mostly arrived
            int N = captions?.Length ?? 0;
            _caps = new Label[_n];

            for (var i = 0; i < _n; i++)
            {
                var c = UiKit.Label(captions != null && i < N ? captions[i] : "", 12, Palette.InkSoft,
                    Fonts.Spaced(Fonts.MonoSemi, 4));
                c.MouseFilter = MouseFilterEnum.Ignore;
                // The caption is turned upright along the panel's slanted edge. The atan2 gives
                // the skew's slope at the 900 px reference.
                c.Rotation = -Mathf.Pi / 2f + Mathf.Atan2(Skew, 900f);
                c.Modulate = new Color(1, 1, 1, 0);
                AddChild(c);
                _caps[i] = c;
            }

            Visible = false;
        }

        /// <summary>
        /// Sets when the transition starts and, optionally, how long it holds; returns the curtain for chaining.
        /// </summary>
        public BrandCurtain Schedule(double at, double? hold = null)
        {
            At = at;
            if (hold.HasValue) Hold = hold.Value;
            return this;
        }

        /// <summary>
        /// Runs the transition on the curtain's own clock, calling <paramref name="covered"/> once the screen
        /// is fully covered and <paramref name="done"/> once the last panel has cleared.
        /// </summary>
        public void Run(Action covered = null, Action done = null)
        {
            _self = true;
            _clock = 0;
            // A negative start is raised to 0, since the own clock starts at 0.
            At = Math.Max(At, 0);
            _covered = covered; _done = done; _coveredFired = false;
            SetProcess(true);
            SetTime(0);
        }

        private double _clock;
        private Action _covered, _done;
        private bool _coveredFired;
        private bool _self;
        public override void _Process(double delta)
        {
            // If processing was turned on without Run, it switches itself off.
            if (!_self)
            {
                SetProcess(false);
                return;
            }
            _clock += delta;
            SetTime(_clock);
            // Covered fires at most once per Run, even when one large delta jumps past both
            // CoveredAt and EndAt. In that case it fires before done.
            if (!_coveredFired && _clock >= CoveredAt)
            {
                _coveredFired = true;
                _covered?.Invoke();
            }
            if (_clock >= EndAt)
            {
                _self = false;
                SetProcess(false);
                _done?.Invoke();
            }
        }
        public bool Covers(double t) => t >= CoveredAt && t < OutAt;

        public void SetTime(double t)
        {
            var vis = t >= At && t < EndAt;
            if (Visible != vis) Visible = vis;
            // Outside [At, EndAt) no shader parameter or caption is touched.
            if (!vis) return;
            var s = Size;
            var hp = s.Y;
            // The skew scales with height: 224 px at the 900 px reference.
            var sk = Skew * hp / 900f;
            // The legs span the width plus one skew, so the slanted edges reach both screen edges.
            // At 1600×900 with six panels, each leg is (1600+224)/6 = 304 px.
            var legW = (s.X + sk) / _n;
            var travel = hp + 80f;
            for (var i = 0; i < _n; i++)
            {
                // Even indices start above the screen (negative travel) and leave downward. Odd
                // indices mirror that from below.
                var odd = i % 2 == 0;
                var t0 = At + Stagger * i;
                // Exit delays run in reverse index order: the last panel leaves at OutAt and panel
                // 0 leaves Stagger*(n-1) later. EndAt is still the same either way.
                var t1 = OutAt + Stagger * (_n - 1 - i);
                var enter = Ease.Brand.Y((float)((t - t0) / In));
                var exit = Ease.Brand.Y((float)((t - t1) / Out));
                var pEnter = Ease.Parallax.Y((float)((t - t0) / In));
                // The offset is ±travel before entry, 0 while covered, and ∓travel after exit, so
                // each panel leaves through the edge opposite the one it entered from. At a height
                // of 900, travel is 980.
                _off[i] = (odd ? -travel : travel) * (1 - enter) - (odd ? -travel : travel) * exit;
                // The parallax layer moves 14% of travel against the panel on the way in and with
                // it on the way out.
                _par[i] = -(odd ? -travel : travel) * 0.14f * (1 - pEnter) +
                           (odd ? -travel : travel) * 0.14f * exit;
                var capY = odd ? s.Y - 60f * hp / 900f : 120 * hp / 900f;
                var left = -sk + i * legW + sk * (1 - capY / s.Y) + 22;
                // The caption slides with its panel and shifts sideways along the slant by
                // off*sk/hp.
                _caps[i].Position = new Vector2(left - _off[i] * sk / hp, capY + _off[i]);
                // The caption starts fading in at 55% of its panel's entry, reaches full after 0.7
                // s, and is capped at 0.85 opacity.
                _caps[i].Modulate = new Color(1, 1, 1,
                    Mathf.Clamp((float)((t - t0 - In * 0.55) / 0.7), 0f, 1f) * 0.85f);
            }
            // The breath starts when the last panel is 70% through its entry and lasts 0.9*In. The
            // sine then rises from 0 to 1 and falls back to 0. With six panels and At=0, it runs
            // from 1.43 s to 2.69 s.
            var sweep = (float)((t - (At + Stagger * (_n - 1) + In * 0.7)) / (In * 0.9));
            _mat.SetShaderParameter(PSize, s);
            _mat.SetShaderParameter(PSk, sk);
            _mat.SetShaderParameter(POff, _off);
            _mat.SetShaderParameter(PPar, _par);
            _mat.SetShaderParameter(PLogoC, s / 2f);
            _mat.SetShaderParameter(PLogoS, _logo * hp / 900f);
            // The disc makes one full turn every 4.8 s of curtain time.
            _mat.SetShaderParameter(PAngle, (float)(t * Math.PI * 2 / 4.8));
            _mat.SetShaderParameter(PBreath, sweep > 0 && sweep < 1 ? Mathf.Sin(sweep * Mathf.Pi) : 0f);
            for (var i = 0; i < _art.Length && i < 2; i++)
            {
                var tex = _art[i].Tex;
                if (tex == null) continue;
                var sz = 680f * hp / 900f;
                // The art height is 680 at the 900 px reference, and its width keeps the texture's
                // aspect ratio.
                var w = sz * tex.GetWidth() / tex.GetHeight();
                // CenterX is measured on a 1440 px wide reference and scaled to the actual width.
                var cx = _art[i].CenterX * s.X / 1440f; // Vector4 art_ra / art_rb
                _mat.SetShaderParameter(i == 0 ? PArtA : PArtB,
                    new Vector4(cx - w / 2, (hp - sz) / 2, w, sz));
            }
        }
    }
}
