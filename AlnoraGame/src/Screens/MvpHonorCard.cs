/*
 * Builds and animates a player-of-the-season honour card on a fixed 446x332 layout. The
 * constructor puts an EntryRow (Stage) around a canvas holding a team-coloured radial wash, a
 * laurel drawn through a reveal shader, a portrait, a clipped red ribbon and a column of staggered
 * info rows parsed from the detail string. Fill loads the laurel textures and lays everything out,
 * and Layout runs again whenever the canvas resizes. Enter resets every animated value and plays
 * one parallel tween. Skip jumps straight to the end state, and Seek steps a paused tween started
 * by Enter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Cartón del "jugador más valioso". Aterriza animado: el retrato y la capa de
/// color suben desde abajo, el laurel se dibuja siguiendo su orden de revelado
/// (reveal_order), la cinta roja se despliega y la ficha aparece escalonada. Al terminar
/// queda quieta. Todo relativo a una plantilla de 446x332.</summary>
public partial class MvpHonorCard : Godot.Control
{
    /// <summary>
    /// The order texture is passed to the reveal shader as order_tex in Fill, and progress sweeps
    /// the laurel from 0 to 1.
    /// </summary>
    public const string LaurelPath = "res://assets/premios/laurel.png";
    public const string LaurelOrderPath = "res://assets/premios/laurel_order.png";
    private const string RevealShader = "res://assets/shaders/reveal_order.gdshader";

    public const float CardHeight = 332f;
    /// <summary>
    /// The laurel and ribbon tracks in Enter both end at 1.6 s and the first info row at 1.65 s;
    /// each further row ends 0.06 s later.
    /// </summary>
    public const double SettleAt = 1.65; // instante en el que queda el cuadro quieto

    /// <summary>
    /// Template coordinates: the ribbon starts at x 280 and y 20 and is 46 high, the info column
    /// starts at x 296, and PortraitH is the height given to PortraitSlot.
    /// </summary>
    private const float Ribbon0 = 280f, Info0 = 296f, RibbonH = 46f, Top = 20f, PortraitH = 262f;

    public readonly EntryRow Stage;        // host de las entradas
    /// <summary>
    /// All artwork lives in this canvas, and its Resized event re-runs Layout.
    /// </summary>
    private readonly Control _canvas = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly TextureRect _wash;    // color del equipo bajo el retrato
    private readonly TextureRect _laurel;
    private readonly ShaderMaterial _reveal;
    private readonly PortraitSlot _portrait;
    private readonly Control _ribbon = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    private readonly RibbonShape _ribbonShape = new();
    private readonly VBoxContainer _info = new() { MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>
    /// Rows are appended by Item in display order, and Enter staggers their entrance by this index.
    /// </summary>
    private readonly List<Slide> _items = [];

    // Tweenables: los setters de más abajo los anima la timeline.
    private float _ribbonP = 1f, _portraitDy;
    /// <summary>
    /// Null until Enter; it is killed by Enter, Skip and on leaving the tree.
    /// </summary>
    private Tween _tw;

    public MvpHonorCard(Team team, Player player, string detail, bool mine, Action open)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(446f, CardHeight);
        // mine switches the card background to the highlight colour; the two style boxes below
        // differ only in their second colour.
        Color cardBg = mine ? Palette.Highlight : Palette.Card;

        Stage = new EntryRow(ThemeFactory.BoxCached(cardBg, Palette.Ink, 3, 6, 3, 3, 6),
                             ThemeFactory.BoxCached(cardBg, Palette.Red, 3, 6, 3, 3, 6), open)
        { ClipContents = true };
        AddChild(Stage);
        Stage.SetAnchorsPreset(LayoutPreset.FullRect);

        Stage.AddChild(_canvas);
        Color c = Art.Bleed(team);
        _wash = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = new Gradient
                {
                    Offsets = [0f, 1f, 0.55f, 0.7f, 0.72f],
                    Colors = [new Color(c, 0.33f), new Color(c, 0.0f), new Color(c, 0.33f),
                              new Color(c, 0.13f), new Color(c, 0.0f)]
                },
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0.0f),
                Width = 256, Height = 256
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            Position = new Vector2(44f, 58f), Size = new Vector2(212f, 212f),
            MouseFilter = MouseFilterEnum.Ignore
        };
        _canvas.AddChild(_wash);

        _reveal = new ShaderMaterial { Shader = GD.Load<Shader>(RevealShader) };
        _reveal.SetShaderParameter("soft", 0.04f);
        // progress starts at 1, so without Enter the laurel is shown fully drawn once Fill assigns
        // its textures.
        _reveal.SetShaderParameter("progress", 1f);
        _laurel = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            Position = Vector2.Zero, Size = new Vector2(300f, CardHeight),
            Material = _reveal, MouseFilter = MouseFilterEnum.Ignore
        };
        _canvas.AddChild(_laurel);

        // Layout later reads this slot's CustomMinimumSize to size and centre it.
        _portrait = new PortraitSlot(team, player.Id, false, PortraitH);
        _canvas.AddChild(_portrait);

        _ribbon.AddChild(_ribbonShape);
        var badgeFont = Fonts.Spaced(Fonts.Display, 1);
        var badge = UiKit.Label("JUGADOR\nMÁS VALIOSO", 17, Palette.Card, badgeFont);
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.AddThemeConstantOverride("line_spacing", -5);
        badge.Position = new Vector2(18f, 3f);
        badge.MouseFilter = MouseFilterEnum.Ignore;
        _ribbon.AddChild(badge);
        _canvas.AddChild(_ribbon);

        _info.AddThemeConstantOverride("separation", 2);
        _canvas.AddChild(_info);

        BuildInfo(team, player, detail);

        _canvas.Resized += Layout;
        // Stage starts fully transparent; only Enter (fade) or Skip (White) makes it visible.
        Stage.Modulate = new Color(1f, 1f, 1f, 0f); // las entradas aportan el resto de la presentación
    }

    /// <summary>Item con margen superior opcional detrás de MarginContainer explícito.</summary>
    private void Item(Control c, int marginTop = 0)
    {
        Control inner = c;
        // A MarginContainer is added only for a positive margin; every row is then wrapped in a
        // Slide, whose Offset and alpha Enter animates.
        if (marginTop > 0)
        {
            var mc = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            mc.AddThemeConstantOverride("margin_top", marginTop);
            mc.AddChild(c);
            inner = mc;
        }
        var s = new Slide(inner) { MouseFilter = MouseFilterEnum.Ignore };
        _items.Add(s);
        _info.AddChild(s);
    }

    private static Label L(string text, int size, Color col, Font font, bool ell = true)
    {
        var l = UiKit.Label(text, size, col, font);
        l.MouseFilter = MouseFilterEnum.Ignore; // el texto clicable es el chip del equipo
        // ell routes the label through PremiosUi.Ell; the big numbers pass false.
        return ell ? PremiosUi.Ell(l) : l;
    }

    private static Control Big(string token) // "5" → "5", o "2-1" → "2" + "-1" pequeño
    {
        var (num, small) = PremiosUi.SplitScore(token);
        var wrap = UiKit.HBox(3, L(num, 34, Palette.Ink, Fonts.Display, false),
                                 L(small, 10, Palette.InkSoft, Fonts.Mono, false));
        wrap.Alignment = BoxContainer.AlignmentMode.Begin; // -1 pegado a la base del número
        // Both labels are bottom-aligned so the small part sits on the number's baseline.
        foreach (var ch in wrap.GetChildren())
            ((Label)ch).VerticalAlignment = VerticalAlignment.Bottom;
        wrap.MouseFilter = MouseFilterEnum.Ignore;
        return wrap;
    }

    /// <summary>Ficha: logo del equipo y dorsal con posición, nombre y apellido en
    /// mayúsculas, la línea de temporada y sus números destacados.</summary>
    private void BuildInfo(Team team, Player p, string detail)
    {
        // Example: "0.300/0.400/0.500, 30 HR, 100 RBI" splits into three pieces; the first
        // contains '/', so it is a progression line.
        string[] parts = detail.Split(", ", StringSplitOptions.RemoveEmptyEntries);
        bool progression = parts.Length > 0 && parts[0].Contains('/');
        // gp is "" for an empty detail and is still added as a row at the end.
        string gp = parts.Length > 0 ? parts[0] : "";

        Item(UiKit.HBox(6, CardLink.Wrap(PremiosUi.LogoFit(team.Abbr, 30f, 22f), CardRef.Team(team.Id)),
            L($"#{p.JerseyNumber} · {PositionInfo.Abbr(p.Position)}", 11, Palette.InkSoft, Fonts.Mono)), 8);
        Item(L(p.FirstName.ToUpperInvariant(), 22, Palette.Ink, Fonts.DisplayBold));
        Item(L(p.LastName.ToUpperInvariant(), 32, Palette.Ink, Fonts.Display));

        // Hasta dos números grandes; si la línea es de progresión ("a/b/c"), se añade el OPS (b + c).
        var pair = UiKit.HBox(12);
        pair.MouseFilter = MouseFilterEnum.Ignore;
        string hero = "";
        if (progression)
        {
            // In a progression line every piece after the first is a number candidate, and at most
            // two are kept.
            for (int i = 1; i < parts.Length && pair.GetChildCount() < 2; i++)
                pair.AddChild(Big(parts[i]));
            string[] g = gp.Split('/');
            // An OPS line is produced only when there are exactly three slash pieces and the
            // second and third parse in invariant culture.
            if (g.Length == 3 && double.TryParse(g[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double gg)
                              && double.TryParse(g[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double hh))
            {
                double tot = gg + hh;
                // 0.400 + 0.500 = 0.9 gives ".900 OPS", which drops the leading zero; a total of
                // 1.05 gives "1.050 OPS".
                hero = (gg + hh >= 1 ? tot.ToString("0.000", CultureInfo.InvariantCulture)
                                     : tot.ToString(".000", CultureInfo.InvariantCulture)) + " OPS";
            }
        }
        else
        {
            // Otherwise the second piece is the red highlight text, and numbers come from the
            // third piece on.
            if (parts.Length > 1) hero = parts[1];
            for (int i = 2; i < parts.Length && pair.GetChildCount() < 2; i++)
            {
                // For example, "0 HR" is skipped, and the next piece is tried instead.
                if (parts[i].StartsWith("0 ", StringComparison.Ordinal)) continue; // espuria a cero
                pair.AddChild(Big(parts[i]));
            }
        }
        Item(L(gp, 13, Palette.Ink, Fonts.MonoSemi), 6);
        // The divider rule and the number pair are added only when at least one number was kept.
        if (pair.GetChildCount() > 0)
        {
            var block = UiKit.VBox(4,
                new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(0, 2),
                                MouseFilter = MouseFilterEnum.Ignore },
                pair);
            block.MouseFilter = MouseFilterEnum.Ignore;
            Item(block, 8);
        }
        // The highlight row is added last, so it gets the largest stagger delay.
        if (hero != "")
            Item(L(hero, 12, Palette.Red, Fonts.MonoSemi), 0);
    }

    /// <summary>Geometría fija en la plantilla.</summary>
    private void Layout()
    {
        Vector2 cs = _canvas.Size;
        Vector2 ps = _portrait.CustomMinimumSize;
        _portrait.Size = ps;
        // The portrait is centred on x 150 (a width of 200 gives x 50), and its bottom sits on the
        // canvas bottom plus the animated offset.
        _portrait.Position = new Vector2(Mathf.Round(150f - ps.X / 2f), cs.Y - ps.Y + _portraitDy);

        // On a 446-wide canvas rw = 166. The shape keeps the full width while the clipping parent
        // shows rw * _ribbonP, which reveals it from left to right.
        float rw = Mathf.Max(0f, cs.X - Ribbon0);
        _ribbonShape.Size = new Vector2(rw, RibbonH);
        _ribbon.Position = new Vector2(Ribbon0, Top);
        _ribbon.Size = new Vector2(rw * _ribbonP, RibbonH);

        _info.Position = new Vector2(Info0, 68f);
        // Width is at least 40 (446 - 296 - 14 = 136 here); a height of 0 lets the VBox grow to
        // fit its rows.
        _info.Size = new Vector2(Mathf.Max(40f, cs.X - Info0 - 14f), 0f);
    }

    /// <summary>Aplica medios reales sin animar por defecto; Enter() añade el tiempo.</summary>
    public void Fill()
    {
        // Textures are loaded here rather than in the constructor, and Layout is called directly
        // so positions are correct even if no resize follows.
        _portrait.Fill();
        _laurel.Texture = Art.Tex(LaurelPath);
        _reveal.SetShaderParameter("order_tex", Art.Tex(LaurelOrderPath));
        Layout();
    }

    // Carril de animación: setters que anima la timeline.
    private void SetRibbon(float p) { _ribbonP = p; _ribbon.Size = new Vector2(_ribbonShape.Size.X * p, RibbonH); }
    private void SetPortraitDy(float dy) { _portraitDy = dy; _portrait.Position = new Vector2(_portrait.Position.X, _canvas.Size.Y - _portrait.Size.Y + dy); }
    private void SetProgress(float p) => _reveal.SetShaderParameter("progress", p);

    /// <summary>Presentación animada: retrato y capa de color suben y aparecen, el laurel
    /// se dibuja, la cinta se despliega y la ficha entra escalonada.</summary>
    public void Enter()
    {
        // Every track is reset to its start value before the new tween is built, so a replay never
        // begins from a half-animated state.
        _tw?.Kill(); _tw = null; // reentrar/reconstruir mata el pulido previo (no acumular tweens divergentes)
        Stage.Modulate = new Color(1f, 1f, 1f, 0f);
        _wash.Modulate = new Color(1f, 1f, 1f, 0f);
        _portrait.Modulate = new Color(1f, 1f, 1f, 0f);
        SetPortraitDy(14f);
        SetProgress(0f);
        SetRibbon(0f);
        foreach (var it in _items) { it.Modulate = new Color(1f, 1f, 1f, 0f); it.Offset = new Vector2(12f, 0f); }

        // SetParallel starts all tracks together and only SetDelay orders them: Stage runs 0–0.25
        // s, wash 0.1–0.7 s, portrait 0.2–0.85 s, laurel 0.45–1.6 s and ribbon 1.1–1.6 s.
        _tw = CreateTween().SetParallel();
        _tw.TweenProperty(Stage, "modulate:a", 1d, 0.25).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenProperty(_wash, "modulate:a", 1d, 0.6).SetDelay(0.1).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenProperty(_portrait, "modulate:a", 1d, 0.65).SetDelay(0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenMethod(Callable.From<float>(SetPortraitDy), 14f, 0f, 0.65).SetDelay(0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenMethod(Callable.From<float>(SetProgress), 0f, 1f, 1.15).SetDelay(0.45).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        _tw.TweenMethod(Callable.From<float>(SetRibbon), 0f, 1f, 0.5).SetDelay(1.1).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        for (int i = 0; i < _items.Count; i++)
        {
            Slide it = _items[i];
            // Row i starts at 1.3 + 0.06·i; for example, row 3 runs from 1.48 s to 1.83 s.
            double d = 1.3 + i * 0.06;
            _tw.TweenProperty(it, "modulate:a", 1d, 0.35).SetDelay(d).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _tw.TweenMethod(Callable.From<float>(it.SetOffsetX), 12f, 0f, 0.35).SetDelay(d).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
    }

    /// <summary>Estado final del pulido sin animar (para saltar la presentación).</summary>
    public void Skip()
    {
        // The tween is stopped first so it cannot overwrite the final values written here.
        _tw?.Kill(); _tw = null;
        Stage.Modulate = Colors.White;
        _wash.Modulate = Colors.White;
        _portrait.Modulate = Colors.White;
        SetPortraitDy(0f);
        SetProgress(1f);
        SetRibbon(1f);
        foreach (var it in _items) { it.Modulate = Colors.White; it.Offset = Vector2.Zero; }
    }

    /// <summary>Muestra el pulido en el tiempo `t` sin reproducirlo (pausa y CustomStep).</summary>
    public void Seek(double t)
    {
        // Seek does nothing before Enter. CustomStep advances the paused tween by t seconds from
        // its current position, which equals timeline time t only on a freshly started tween.
        if (_tw == null) return;
        _tw.Pause();
        _tw.CustomStep(t);
    }

    /// <summary>
    /// Stops the running presentation when the card leaves the tree.
    /// </summary>
    public override void _ExitTree() => _tw?.Kill();

    /// <summary>Cinta roja con muescas hacia dentro en ambos extremos.</summary>
    private sealed partial class RibbonShape : Control
    {
        /// <summary>
        /// This point buffer is reused on every draw.
        /// </summary>
        private readonly Vector2[] _pts = new Vector2[6];

        public RibbonShape()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            // Layout changes this control's size on every pass, and each resize queues a new draw.
            Resized += QueueRedraw;
        }

        public override void _Draw()
        {
            float w = Size.X;
            float h = Size.Y;
            // A zero width (canvas not wider than 280) draws nothing.
            if (w <= 0f) return;
            _pts[0] = new Vector2(0f, 0f);
            _pts[1] = new Vector2(w, 0f);
            // The notch tips sit at 92% and 6% of the width at mid-height; for w = 166 they fall
            // at x ≈ 152.7 and x ≈ 10.0.
            _pts[2] = new Vector2(w * 0.92f, h / 2f);
            _pts[3] = new Vector2(w, h);
            _pts[4] = new Vector2(0f, h);
            _pts[5] = new Vector2(w * 0.06f, h / 2f);
            DrawColoredPolygon(_pts, Palette.Red);
        }
    }
}
