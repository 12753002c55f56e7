/*
 * Gathers shared menu building blocks: a full-screen shader paper backdrop, keycap and tag badges,
 * and a row of key hints, plus the logo path and two brand colours. Each helper returns a fresh
 * control, while the keycap style box is built once and reused.
 */
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

public static class MenuParts
{
    public const string GameLogo = "res://assets/league/ALNORA_Manager_logo.png";
    public static readonly Color Navy = Color.FromHtml("#141A31");
    public static readonly Color BandGold = Color.FromHtml("#E2B54A");

    public static ColorRect Page(int mode = 2)
    {
        var p = new ColorRect { Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore };
        p.Material = PosterFocus.NewPaper(mode);
        p.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The shader needs the rect's pixel size, so it is pushed on every resize. Because of the
        // cast, Material must stay a ShaderMaterial.
        p.Resized += () => ((ShaderMaterial)p.Material).SetShaderParameter("size", p.Size);
        return p;
    }

    public static void RequestCommon()
    {
        // These are the same three image paths that SpinLogo and MenuTopBar load through Art.Tex.
        Art.Request("res://assets/league/ALNORA_Manager_disc.png");
        Art.Request("res://assets/league/ALNORA_Manager_letters.png");
        Art.Request(GameLogo);
    }

    public static PanelContainer Key(string k)
    {
        var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        p.AddThemeStyleboxOverride("panel", KeyBox);
        p.AddChild(UiKit.Label(k, 14, Palette.Ink, Fonts.MonoSemi, HorizontalAlignment.Center));
        return p;
    }

    private static StyleBoxFlat? _keyBox;
    private static StyleBoxFlat KeyBox
    {
        get
        {
            if (_keyBox != null)
            {
                return _keyBox;
            }
            // This box is built with Box rather than BoxCached, and its bottom border is then set
            // to 4 px. The one mutated instance is stored and shared by every Key panel.
            _keyBox = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 5, 8, 1, 0);
            _keyBox.BorderWidthBottom = 4;
            return _keyBox;
        }
    }

    public static PanelContainer Tag(string text, bool red = false)
    {
        var p = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(red ? Palette.Red : Palette.PaperDark, Palette.Ink, 2, 3, 7, 2, 0));
        p.AddChild(UiKit.Label(text.ToUpperInvariant(), 13, red ? Palette.Card : Palette.Ink, Fonts.Spaced(Fonts.Display, 1), HorizontalAlignment.Left));
        return p;
    }

    public static HBoxContainer Hint(Color keyColor, Color wordColor, params string[] pairs)
    {
        var box = UiKit.HBox();
        box.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Reads the array as pairs of key then word, and drops a trailing odd item.
        // ("Enter","pick","Esc","back") gives Enter pick · Esc back, with the dot placed before
        // every pair except the first.
        for (int i = 0; i + 1 < pairs.Length; i += 2)
        {
            if (i > 0)
            {
                box.AddChild(UiKit.Label("  ·  ", 13, wordColor, Fonts.Mono));
            }
            box.AddChild(UiKit.Label(pairs[i], 13, keyColor, Fonts.MonoSemi));
            box.AddChild(UiKit.Label(" " + pairs[i + 1], 13, wordColor, Fonts.Mono));
        }
        return box;
    }
}
