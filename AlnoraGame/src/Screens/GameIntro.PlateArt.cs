/*
 * Builds the drawn pieces of the game intro: small static helpers that assemble chips, labels,
 * tags and frames, plus custom Controls that paint themselves in _Draw. Pill, TapeRow, RingDial,
 * BleedHalf and SpinLogo expose a property that the intro timeline sets on every frame. Their
 * setters keep the last value they applied and only rewrite a label or call QueueRedraw when that
 * value changes. Colours, the Nums string cache and LetterboxH come from the shared static members
 * of GameIntro. Most pieces set MouseFilter to Ignore, so they never catch clicks meant for the
 * intro itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

#region Piezas dibujadas
/// <summary>Ayudas de maquetación y piezas dibujadas de la intro.</summary>
partial class GameIntro
{
    /// <summary>
    /// Default chip style, with a Card background and a Gold shadow. The three-argument overload
    /// below lets the ticker choose both colours, for example to highlight standings.
    /// </summary>
    static ChipBox Chip(params Control[] parts) => new(parts, Card, Gold);

    static ChipBox Chip(Control[] parts, Color bg, Color shadow) => new(parts, bg, shadow);

    static Control Logo(string abbr)
    {
        // Logos are drawn 30 px tall. ShrinkCenter keeps them vertically centred inside a chip's
        // HBox instead of stretching them to the row height.
        Control logo = Art.Picture(Art.Logo(abbr), 30);
        logo.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return logo;
    }

    /// <summary>
    /// When text is given it replaces the run count, which is how standings show "W–L" and leaders
    /// show their value. A losing score uses Ink at 0.48 alpha.
    /// </summary>
    static Label Score(int runs, bool win, string text = null) =>
        Lbl(text ?? runs.ToString(), 22, win ? Ink : new Color(Ink, 0.48f), Fonts.Display);

    static Control Corner(string text, Color bg, float x)
    {
        // The y offset of -10 lifts the tag over the chip's top edge. The caller picks x: chip
        // width minus 64 for extra innings, 8 for a leader category.
        var tag = new PanelContainer { Position = new(x, -10), MouseFilter = MouseFilterEnum.Ignore };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, null, 0, 0, 5, 1, 0));
        tag.AddChild(Lbl(text, 11, Card, Fonts.DisplayBold));
        return tag;
    }

    static Control Coin(int pos) => new CoinMark(pos) { Size = new(22, 22), Position = new(-9, -11) };

    static Label Lbl(string text, int size, Color color, Font font) => UiKit.Label(text, size, color, font);

    /// <summary>
    /// The shadow argument sets both offsets, so 8 places a 33% black shadow 8 px right and 8 px
    /// down from the panel.
    /// </summary>
    static Panel MkPanel(Color bg, Color border, int bw, int shadow)
    {
        StyleBoxFlat sb = ThemeFactory.Box(bg, border, bw, 0, 0, 0, 0);
        sb.ShadowColor = new Color(0, 0, 0, 0.33f);
        sb.ShadowOffset = new(shadow, shadow);
        sb.ShadowSize = 0;
        var panel = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", sb);
        return panel;
    }

    /// <summary>
    /// ResetSize runs first so GetCombinedMinimumSize reflects the label. The tag is then centred
    /// on x = 300, the middle of the 600 px title card it is added to, and raised 20 px above that
    /// card's top.
    /// </summary>
    static Control TabTag(string text, Color bg)
    {
        var tag = new PanelContainer();
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, null, 0, 0, 16, 5, 0));
        tag.AddChild(Lbl(text, 20, Card, Fonts.Spaced(Fonts.DisplayBold, 2)));
        tag.ResetSize();
        tag.Position = new(300 - tag.GetCombinedMinimumSize().X / 2, -20);
        return tag;
    }

    /// <summary>
    /// The rect grows 4 px on every side to match the 4 px border, so the outline sits just outside
    /// the framed area. For example, (22, 26, 204, 128) gives a frame at (18, 22) that is 212×136.
    /// The fill is fully transparent.
    /// </summary>
    static Control Border(Rect2 r)
    {
        Control frame = new Panel();
        frame.Position = r.Position - new Vector2(4, 4);
        frame.Size = r.Size + new Vector2(8, 8);
        frame.MouseFilter = MouseFilterEnum.Ignore;
        frame.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Ink, 4, 0, 0, 0, 0));
        return frame;
    }

    /// <summary>Fila de la alineación: orden, cara, nombre, posición, mano y tres pastillas.</summary>
    sealed partial class LineRow : Control
    {
        /// <summary>
        /// Zero-based batting order index. It drives the printed number (i + 1) and the stripe
        /// colour. Index 8 is treated as the last row, and Board adds at most nine rows.
        /// </summary>
        readonly int _i;
        /// <summary>
        /// Public so Board can drive each pill's K counter. Slots are filled in the order CON, POD,
        /// VEL.
        /// </summary>
        public readonly Pill[] Pills = new Pill[3];

        public LineRow(Team t, IntroData.Bat b, int i)
        {
            int D(double v) => RatingMath.Display(v);
            _i = i;
            MouseFilter = MouseFilterEnum.Ignore;
            var hb = UiKit.HBox(8);
            hb.Position = new(10, 2);
            hb.Size = new(648, 46);
            Label num = Lbl((i + 1).ToString(), 28, Red, Fonts.Display);
            num.CustomMinimumSize = new(30, 0);
            num.HorizontalAlignment = HorizontalAlignment.Center;
            hb.AddChild(num);
            // A 50×45 clipping frame. It centres the 45 px portrait horizontally and crops
            // anything that overflows.
            var frame = new Control { CustomMinimumSize = new(50, 45), ClipContents = true, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            var face = new Portrait(t, b.P.Id, true, 45);
            face.Size = face.CustomMinimumSize;
            face.Position = new((50 - face.Size.X) / 2, 0);
            frame.AddChild(face);
            hb.AddChild(frame);
            Label name = Lbl(b.P.ShortName.ToUpperInvariant(), 24, Ink, Fonts.DisplayBold);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.ClipText = true;
            hb.AddChild(name);
            var pos = new PanelContainer { CustomMinimumSize = new(44, 26), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            pos.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, null, 0, 0, 2, 2, 0));
            Label posLbl = Lbl(b.Pos, 18, Card, Fonts.Display);
            posLbl.HorizontalAlignment = HorizontalAlignment.Center;
            pos.AddChild(posLbl);
            hb.AddChild(pos);
            // Handedness letter: L maps to "Z", S maps to "A", and any other value maps to "D".
            Label bats = Lbl(b.P.Bats == Hand.L ? "Z" : b.P.Bats == Hand.S ? "A" : "D", 15, Soft, Fonts.MonoSemi);
            bats.CustomMinimumSize = new(22, 0);
            bats.HorizontalAlignment = HorizontalAlignment.Center;
            hb.AddChild(bats);
            (string k, int v)[] stats = { ("CON", D(b.P.Bat.Contact)), ("POD", D(b.P.Bat.Power)), ("VEL", D(b.P.Bat.Speed)) };
            for (int n = 0; n < 3; n++)
            {
                Pills[n] = new Pill(stats[n].k, stats[n].v) { CustomMinimumSize = new(92, 38), SizeFlagsVertical = SizeFlags.ShrinkCenter };
                hb.AddChild(Pills[n]);
            }
            AddChild(hb);
        }

        public override void _Draw()
        {
            // Even rows use Row and odd rows use Card, which gives alternating stripes. Each row
            // also draws 4 px Ink bars on both sides, so stacked rows form one boxed table.
            DrawRect(new Rect2(Vector2.Zero, Size), _i % 2 == 0 ? Row : Card);
            DrawRect(new Rect2(0, 0, 4, Size.Y), Ink);
            DrawRect(new Rect2(Size.X - 4, 0, 4, Size.Y), Ink);
            // The ninth row closes the table with a 4 px Ink bottom edge. Every other row gets a 1
            // px faint separator.
            bool last = _i == 8;
            DrawRect(new Rect2(0, Size.Y - (last ? 4 : 1), Size.X, last ? 4 : 1), last ? Ink : new Color(Ink, 0.12f));
        }
    }

    /// <summary>Pastilla de un atributo 1–20: número contado y barra de 20 celdas.</summary>
    sealed partial class Pill : Control
    {
        readonly int _v;
        readonly Color _c;
        readonly Label _val;
        /// <summary>
        /// Both caches start at -1, so the first K assignment always updates the label and requests
        /// a redraw, even when K is 0.
        /// </summary>
        int _shown = -1;
        int _filled = -1;

        /// <summary>
        /// Write-only progress from 0 to 1. The number rounds and the bar floors. With v = 13 and K
        /// = 0.6, 7.8 shows "8" while 7 cells are filled. Values stay within 0..20, so Nums
        /// indexing is in range.
        /// </summary>
        public float K
        {
            set
            {
                int shown = Mathf.RoundToInt(_v * value);
                int filled = Mathf.FloorToInt(_v * value);
                if (shown != _shown) { _shown = shown; _val.Text = Nums[shown]; }
                if (filled != _filled) { _filled = filled; QueueRedraw(); }
            }
        }

        public Pill(string k, int v)
        {
            // Clamping to 1..20 keeps the counter inside Nums and the filled count within the 20
            // drawn cells. It also gives BandColor a value in that range.
            _v = Math.Clamp(v, 1, 20);
            _c = DataTable.BandColor(_v);
            MouseFilter = MouseFilterEnum.Ignore;
            Label key = Lbl(k, 11, Soft, Fonts.Mono);
            key.Position = new(6, 1);
            AddChild(key);
            _val = Lbl("0", 22, _c, Fonts.Display);
            _val.HorizontalAlignment = HorizontalAlignment.Right;
            _val.Position = new(30, -4);
            _val.Size = new(56, 26);
            AddChild(_val);
        }

        public override void _Draw()
        {
            Vector2 s = Size;
            DrawRect(new Rect2(Vector2.Zero, s), Card);
            DrawRect(new Rect2(Vector2.Zero, s), new Color(Ink, 0.18f), false, 1.5f);
            float x0 = 6;
            // Twenty cells with 1 px gaps between them and 6 px margins on each side. A 92 px pill
            // gives (92 - 12 - 19) / 20 = 3.05 px per cell. The bar is 7 px tall and sits 12 px
            // above the bottom.
            float cell = (s.X - 12 - 19) / 20;
            float y = s.Y - 12;
            for (int i = 0; i < 20; i++)
                DrawRect(new Rect2(x0 + i * (cell + 1), y, cell, 7), i < _filled ? _c : new Color(Ink, 0.11f));
        }
    }

    sealed partial class TapeHead : Control
    {
        readonly string _a;
        readonly string _b;

        public TapeHead(string a, string b)
        {
            _a = a;
            _b = b;
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Ink);
            DrawString(Fonts.Display, new Vector2(20, 34), _a, HorizontalAlignment.Left, -1, 30, Card);
            // The home abbreviation is right-aligned inside a width of Size.X - 20, which leaves a
            // 20 px margin on the right to match the 20 px left margin of the away abbreviation.
            DrawString(Fonts.Display, new Vector2(0, 34), _b, HorizontalAlignment.Right, Size.X - 20, 30, Card);
            DrawString(Fonts.MonoSemi, new Vector2(0, 28), "LA BARRA SE INCLINA HACIA QUIEN VA DELANTE", HorizontalAlignment.Center, Size.X, 13, new Color(Card, 0.8f));
        }
    }

    /// <summary>Fila de la cinta: dos cifras contadas y una barra que se inclina hacia quien va delante.</summary>
    sealed partial class TapeRow : Control
    {
        readonly IntroData.Row _r;
        readonly int _i;
        readonly int _n;
        /// <summary>
        /// Precomputed display strings for every step from 0 up to the final value. Counting up
        /// then only indexes an array and never formats numbers during the animation.
        /// </summary>
        readonly string[] _sa;
        readonly string[] _sb;
        readonly Label _va;
        readonly Label _vb;
        readonly Label _gap;
        /// <summary>
        /// Set to -1 when A leads, 1 when B leads, and 0 on a tie or for a neutral row. A 0 keeps
        /// both figures at full Ink and keeps the gap hidden.
        /// </summary>
        readonly int _lead;
        float _k;
        int _ia = -1;
        int _ib = -1;

        public float K
        {
            set
            {
                // Skips work when K has not changed. The _ia >= 0 check forces the very first
                // assignment through, even when that value equals the initial _k of 0.
                if (Mathf.IsEqualApprox(value, _k) && _ia >= 0) return;
                _k = value;
                // Each side maps K onto its own string list. For A = 4.5 with decimals, there are
                // 46 strings from "0.0" to "4.5", and K = 0.4 selects index round(18.0) = 18,
                // which shows "1.8". Min guards the top index.
                int ia = Math.Min(_sa.Length - 1, (int)Math.Round((_sa.Length - 1) * _k));
                int ib = Math.Min(_sb.Length - 1, (int)Math.Round((_sb.Length - 1) * _k));
                if (ia != _ia) { _ia = ia; _va.Text = _sa[ia]; }
                if (ib != _ib) { _ib = ib; _vb.Text = _sb[ib]; }
                // The "+difference" badge appears only near the end of the count, and only when
                // one side leads.
                bool showGap = _k > 0.95f && _lead != 0;
                if (_gap.Visible != showGap) _gap.Visible = showGap;
                QueueRedraw();
            }
        }

        public TapeRow(IntroData.Row r, int i, int n)
        {
            _r = r;
            _i = i;
            _n = n;
            MouseFilter = MouseFilterEnum.Ignore;
            string f = r.Dec == 0 ? "0" : "0.0";
            double step = r.Dec == 0 ? 1 : 0.1;
            // Math.Round absorbs floating-point error in the division, for example 4.5 / 0.1, and
            // the +1 includes zero. So the list always runs from "0" to the final value.
            _sa = Enumerable.Range(0, (int)Math.Round(r.A / step) + 1).Select(x => (x * step).ToString(f)).ToArray();
            _sb = Enumerable.Range(0, (int)Math.Round(r.B / step) + 1).Select(x => (x * step).ToString(f)).ToArray();
            _lead = r.Neutral ? 0 : r.A > r.B ? -1 : r.B > r.A ? 1 : 0;
            var dim = new Color(Ink, 0.53f);
            // The trailing side is dimmed to 0.53 alpha. A is dimmed when B leads, and B when A
            // leads.
            _va = Lbl("0", 36, _lead == 1 ? dim : Ink, Fonts.Display);
            _va.Position = new(16, 4);
            _va.Size = new(90, 46);
            AddChild(_va);
            _vb = Lbl("0", 36, _lead == -1 ? dim : Ink, Fonts.Display);
            _vb.HorizontalAlignment = HorizontalAlignment.Right;
            _vb.Position = new(894, 4);
            _vb.Size = new(90, 46);
            AddChild(_vb);
            _gap = Lbl("+" + Math.Abs(r.A - r.B).ToString(f), 13, Palette.Green, Fonts.MonoSemi);
            _gap.Visible = false;
            // The badge sits beside the leader's final figure. For B it goes in a right-aligned 50
            // px box ending 8 px left of B's text, measured back from the label's right edge at
            // 894 + 90 = 984. For A it starts 8 px after A's text.
            _gap.Position = _lead >= 0
                ? new Vector2(984 - Fonts.Display.GetStringSize(_sb[^1], HorizontalAlignment.Left, -1, 36).X - 8 - 50, 18)
                : new Vector2(16 + Fonts.Display.GetStringSize(_sa[^1], HorizontalAlignment.Left, -1, 36).X + 8, 18);
            if (_lead > 0)
            {
                _gap.HorizontalAlignment = HorizontalAlignment.Right;
                _gap.Size = new(50, 20);
            }
            AddChild(_gap);
            var caption = UiKit.HBox(8);
            caption.Alignment = BoxContainer.AlignmentMode.Center;
            caption.Position = new(128, 2);
            caption.Size = new(744, 22);
            caption.AddChild(Lbl(r.Label, 13, Soft, Fonts.Spaced(Fonts.MonoSemi, 2)));
            caption.AddChild(Lbl(r.Unit, 11, new Color(Soft, 0.8f), Fonts.Mono));
            AddChild(caption);
        }

        public override void _Draw()
        {
            Vector2 s = Size;
            DrawRect(new Rect2(Vector2.Zero, s), _i % 2 == 0 ? Row : Card);
            DrawRect(new Rect2(0, 0, 4, s.Y), Ink);
            DrawRect(new Rect2(s.X - 4, 0, 4, s.Y), Ink);
            bool last = _i == _n - 1;
            DrawRect(new Rect2(0, s.Y - (last ? 4 : 1), s.X, last ? 4 : 1), last ? Ink : new Color(Ink, 0.12f));
            float x0 = 128;
            float width = s.X - 128 - x0;
            // Max keeps the sum away from zero, so a row where A and B are both 0 does not divide
            // by zero.
            float share = (float)(_r.A / Math.Max(1e-6, _r.A + _r.B));
            // The split starts at the midpoint and moves toward A's share as K goes from 0 to 1.
            // With A = 6 and B = 2, the share is 0.75, so at K = 1 the left colour covers 75% of
            // the 744 px bar in a 1000 px row. The centre tick marks the 50% line.
            float split = 0.5f + (share - 0.5f) * _k;
            DrawRect(new Rect2(x0, 28, width, 14), _r.Neutral ? NeutralB : ArtRed);
            DrawRect(new Rect2(x0, 28, width * split, 14), _r.Neutral ? Soft : SspBlue);
            DrawRect(new Rect2(x0 + width / 2 - 1, 24, 2, 22), Ink);
        }
    }

    /// <summary>Dial circular de un atributo del abridor.</summary>
    sealed partial class RingDial : Control
    {
        readonly int _v;
        readonly Color _c;
        readonly Label _num;
        float _k;
        int _shown = -1;

        public float K
        {
            set
            {
                // Same skip rule as TapeRow: nothing is redrawn unless K changes, but the first
                // assignment always applies.
                if (Mathf.IsEqualApprox(value, _k) && _shown >= 0) return;
                _k = value;
                int shown = Mathf.RoundToInt(_v * value);
                if (shown != _shown) { _shown = shown; _num.Text = Nums[shown]; }
                QueueRedraw();
            }
        }

        public RingDial(string k, int v, Color c)
        {
            _v = Math.Clamp(v, 1, 20);
            _c = c;
            MouseFilter = MouseFilterEnum.Ignore;
            _num = Lbl("0", 24, Ink, Fonts.Display);
            _num.HorizontalAlignment = HorizontalAlignment.Center;
            _num.Position = new(0, 14);
            _num.Size = new(62, 34);
            AddChild(_num);
            Label key = Lbl(k, 12, Ink, Fonts.MonoSemi);
            key.HorizontalAlignment = HorizontalAlignment.Center;
            key.Position = new(0, 62);
            key.Size = new(62, 18);
            AddChild(key);
        }

        public override void _Draw()
        {
            var center = new Vector2(31, 31);
            DrawArc(center, 26, 0, Mathf.Tau, 48, new Color(Ink, 0.12f), 6, true);
            // The arc fills v / 20 of the ring, scaled by K. For v = 15 at K = 1, 0.75 of the
            // circle is drawn, starting at the top (-π/2) and sweeping 270°.
            float frac = _v / 20f * _k;
            if (frac > 0)
                DrawArc(center, 26, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * frac, 48, _c, 6, true);
        }
    }

    sealed partial class ChipBox : Control
    {
        public readonly PanelContainer Box = new();

        public ChipBox(Control[] parts, Color bg, Color shadow)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            var sb = new StyleBoxFlat
            {
                BgColor = bg, BorderColor = Ink,
                ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6,
                ShadowColor = shadow, ShadowOffset = new(3, 3), ShadowSize = 0,
            };
            sb.SetBorderWidthAll(2);
            Box.AddThemeStyleboxOverride("panel", sb);
            var hb = UiKit.HBox(6);
            foreach (Control c in parts) hb.AddChild(c);
            Box.AddChild(hb);
            AddChild(Box);
            // The box takes its content's minimum width at a fixed height of 50. The outer control
            // reserves 3 extra px in each direction so the 3 px shadow offset still fits in the
            // layout.
            Vector2 min = Box.GetCombinedMinimumSize();
            Box.Size = new(min.X, 50);
            CustomMinimumSize = new(min.X + 3, 53);
            SizeFlagsVertical = SizeFlags.ShrinkCenter;
        }

        /// <summary>
        /// Extra marks are added to the ChipBox rather than to Box. They are positioned relative to
        /// the chip and drawn above it, for example corner tags and ranking coins.
        /// </summary>
        public void Mark(Control c) => AddChild(c);
    }

    sealed partial class CoinMark : Control
    {
        readonly string _s;

        public CoinMark(int n)
        {
            _s = n.ToString();
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // A gold disc with a smaller Ink disc on top leaves a 2 px gold ring. The number is
            // centred across the 22 px width.
            DrawCircle(new Vector2(11, 11), 11, Gold);
            DrawCircle(new Vector2(11, 11), 9, Ink);
            DrawString(Fonts.DisplayBold, new Vector2(0, 16), _s, HorizontalAlignment.Center, 22, 13, Card);
        }
    }

    /// <summary>Mitad de pantalla con el color y el logo del club, rayado y oscurecido.</summary>
    sealed partial class BleedHalf : Control
    {
        /// <summary>
        /// The logo drifts at most this many pixels to either side of its fitted position.
        /// GameIntro animates the drift from -40 to +40.
        /// </summary>
        public const float DriftMax = 40;
        readonly Texture2D _logo;
        readonly Color _bg;
        readonly bool _left;
        float _drift;
        float _dim;

        public float Drift
        {
            get => _drift;
            set
            {
                if (Mathf.IsEqualApprox(value, _drift)) return;
                _drift = value;
                QueueRedraw();
            }
        }

        public float DimA
        {
            get => _dim;
            set
            {
                if (Mathf.IsEqualApprox(value, _dim)) return;
                _dim = value;
                QueueRedraw();
            }
        }

        /// <summary>
        /// Used only as an identity key. It lets the dimming animation get its own channel,
        /// separate from the drift channel, which is keyed by the BleedHalf itself.
        /// </summary>
        public readonly object Dim = new();

        public BleedHalf(Team t, bool left)
        {
            _logo = Art.LogoBig(t.Abbr);
            _bg = Art.Bleed(t);
            _left = left;
            ClipContents = true;
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            Vector2 s = Size;
            DrawRect(new Rect2(Vector2.Zero, s), _bg);
            if (_logo != null)
            {
                // The logo is fitted below the top letterbox in a region 180 px shorter than the
                // half, which is two letterbox heights. It is then shifted horizontally by the
                // current drift.
                Rect2 r = Art.FitRect(_logo, new Rect2(0, LetterboxH, s.X, s.Y - 180), 56, 0.5f, 0.5f, float.MaxValue);
                r.Position += new Vector2(_drift, 0);
                Art.DrawLogo(this, _logo, r);
            }
            var hatch = new Color(1, 1, 1, 0.05f);
            // Diagonal 45° stripes every 20 px. Starting at x = -s.Y makes the lines that begin
            // left of the control still reach across its lower-left corner.
            for (float x = -s.Y; x < s.X; x += 20)
                DrawLine(new Vector2(x, s.Y), new Vector2(x + s.Y, 0), hatch, 2);
            // A dark overlay whose alpha is the animated dim value. At 0 nothing is drawn.
            if (_dim > 0)
                DrawRect(new Rect2(Vector2.Zero, s), new Color(0.047f, 0.063f, 0.133f, _dim));
        }
    }

    /// <summary>Haz de luz rayado, recortado a un cono.</summary>
    sealed partial class Beam : Control
    {
        readonly Vector2[] _segs;

        public Beam()
        {
            Size = new(260, 1500);
            MouseFilter = MouseFilterEnum.Ignore;
            // The cone is 32 px wide at the bottom (x 114 to 146) and widens to the full 260 px at
            // the top.
            Vector2[] cone = { new(114, 1500), new(146, 1500), new(260, 0), new(0, 0) };
            var segs = new List<Vector2>();
            // Diagonal lines every 11 px are clipped to the cone once, in the constructor. Only
            // two-point pieces are kept, stored flat as start/end pairs that _Draw reads two at a
            // time.
            for (float x = -1500; x < 260; x += 11)
                foreach (Vector2[] piece in Geometry2D.IntersectPolylineWithPolygon(new[] { new Vector2(x, 1500), new Vector2(x + 1500, 0) }, cone))
                    if (piece.Length == 2)
                    {
                        segs.Add(piece[0]);
                        segs.Add(piece[1]);
                    }
            _segs = segs.ToArray();
        }

        public override void _Draw()
        {
            var c = new Color(Card, 0.2f);
            for (int i = 0; i + 1 < _segs.Length; i += 2)
                DrawLine(_segs[i], _segs[i + 1], c, 3);
        }
    }

    sealed partial class Letterbox : Control
    {
        readonly bool _bottom;

        public Letterbox(bool bottom)
        {
            _bottom = bottom;
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Ink);
            // A 3 px gold line on the inner edge: the bottom edge of the top bar and the top edge
            // of the bottom bar.
            DrawRect(new Rect2(0, _bottom ? 0 : Size.Y - 3, Size.X, 3), Gold);
        }
    }

    /// <summary>Logo de la liga: el disco gira, las letras quedan fijas.</summary>
    sealed partial class SpinLogo : Control
    {
        float _a;

        /// <summary>
        /// Angle in radians. Every assignment requests a redraw, with no equality check.
        /// </summary>
        public float Angle
        {
            get => _a;
            set
            {
                _a = value;
                QueueRedraw();
            }
        }

        /// <summary>
        /// Both textures load when the control is constructed, and _Draw skips either one if it is
        /// null.
        /// </summary>
        readonly Texture2D _disc = Art.Tex("res://assets/league/ALNORA_Manager_disc.png");
        readonly Texture2D _letters = Art.Tex("res://assets/league/ALNORA_Manager_letters.png");

        public SpinLogo()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            float r = Size.X / 2;
            Vector2 mid = Size / 2;
            if (_disc != null)
            {
                // Only the disc rotates about the centre. The transform is reset afterwards so the
                // letters are drawn unrotated over the full size.
                DrawSetTransform(mid, _a, Vector2.One);
                DrawTextureRect(_disc, new Rect2(-r, -r, 2 * r, 2 * r), false);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
            if (_letters != null)
                DrawTextureRect(_letters, new Rect2(Vector2.Zero, Size), false);
        }
    }
}
#endregion
