/*
 * Builds HUD widgets that show key bindings. HudCap draws one key as a bordered panel with a
 * centred label, and paints an optional secondary key in its bottom-right corner from _Draw.
 * KeyRow keeps a fixed pool of caps with slash labels between them and reuses the pool on every
 * Set. SeatTab is a coloured tab label that stays hidden until it gets a tag. Each widget keeps
 * its StyleBoxFlat in a field, so later calls can change margins, shadow or fill on the live
 * style.
 */
using System;
using System.Linq;
using Godot;
using Alnora.Game;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>한 줌 바인딩 — 테두리·네모 패널(가운데 글씨 / 우하단 보조키 시각화).</summary>
public sealed partial class HudCap : PanelContainer
{
    public readonly Label Text;

    private readonly StyleBoxFlat _box;
    private readonly int _height;
    private readonly int _fontSize;
    private readonly int _minW;
    private string _alt;
    private float _altX;
    private readonly Color _altColor;
    private string _key = "";
    private int _altSize = 8;

    /// <summary>
    /// onInk swaps the scheme: the fill becomes transparent and the border, text and shadow take
    /// the card colour instead of ink.
    /// </summary>
    public HudCap(string key, int height, int fontSize, int minW = 0, string? alt = null, bool onInk = false)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _height = height;
        _fontSize = fontSize;
        _minW = minW;
        _box = ThemeFactory.Box(onInk ? Colors.Transparent : HudKit.Card, onInk ? HudKit.Card : HudKit.Ink,
            2, 4, 0, 0, 0);
        _box.ContentMarginTop = 0;
        _box.ContentMarginBottom = 0;
        _box.ShadowColor = onInk ? HudKit.Card with { A = 0.38f } : HudKit.Ink;
        _box.ShadowOffset = new Vector2(0, 2);
        _box.ShadowSize = 0;
        AddThemeStyleboxOverride("panel", _box);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        Text = HudKit.Lbl(key, fontSize, Fonts.MonoSemi, onInk ? HudKit.Card : HudKit.Ink, HorizontalAlignment.Center);
        Text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(Text);
        _altColor = onInk ? Palette.PaperDark : HudKit.Muted;
        SetKey(key, alt);
    }

    /// <summary>
    /// The early return skips remeasuring and redrawing when nothing changed. Because _key starts
    /// as "" and _alt as null, a cap built with an empty key and no alt keeps its default margins
    /// and minimum size until a different key arrives.
    /// </summary>
    public void SetKey(string key, string? alt = null)
    {
        if (key == _key && alt == _alt) return;
        _key = key;
        _alt = alt;
        // A lone arrow glyph gets tighter side margins (3 instead of 5) and a font two points
        // larger.
        bool arrow = key.Length == 1 && "←→↑↓".Contains(key);
        _box.ContentMarginLeft = arrow ? 3 : 5;
        // 보조키가 들어가면 비대칭(우측 넉넉)을 유지 — 정중앙는 보조키가 흘러내려간다.
        _box.ContentMarginRight = alt != null ? 9 : (arrow ? 3 : 5);
        // The width is never below the height, so height 20 with minW 0 gives a 20×20 square.
        CustomMinimumSize = new Vector2(Math.Max(_minW, _height), _height);
        Text.Text = key;
        Text.AddThemeFontSizeOverride("font_size", arrow ? _fontSize + 2 : _fontSize);
        // The alt width is measured at the same size _Draw uses, so the text can be right-aligned
        // against the panel edge.
        _altSize = alt != null && alt.Length == 1 && "←→↑↓".Contains(alt) ? 10 : 8;
        _altX = alt == null ? 0
            : Fonts.MonoSemi.GetStringSize(alt, HorizontalAlignment.Left, -1, _altSize).X;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_alt == null) return;
        // The alt text ends 2 px inside the right edge, with its baseline 2 px above the bottom.
        // For example, Size.X 30 and _altX 6 put it at x 22.
        DrawString(Fonts.MonoSemi, new Vector2(Size.X - 2 - _altX, Size.Y - 2),
            _alt, HorizontalAlignment.Left, -1, _altSize, _altColor);
    }

    /// <summary>
    /// Only the colour changes; the (0, 2) offset and zero size from the constructor stay.
    /// </summary>
    public void ShadowOn(Color c) => _box.ShadowColor = c;
}

/// <summary>상대 패들 탭 글씨 — 솟은 테두리·색 배경.</summary>
public sealed partial class SeatTab : PanelContainer
{
    private readonly StyleBoxFlat _box;
    private readonly Label _text;

    public SeatTab()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(0, 20);
        _box = ThemeFactory.Box(HudKit.Ink, HudKit.Ink, 3, 5, 8, 0, 0);
        // 면 = 본체(ink) 아래 영역 — PNG 의 솟은 탭처럼 아래 둥근 모서리가 없다.
        _box.BorderWidthBottom = 0;
        _box.CornerRadiusBottomLeft = 0;
        _box.CornerRadiusBottomRight = 0;
        AddThemeStyleboxOverride("panel", _box);
        _text = HudKit.Lbl("", 12, Fonts.Spaced(Fonts.Display, 1), HudKit.Card, HorizontalAlignment.Left);
        AddChild(_text);
        Visible = false;
    }

    /// <summary>
    /// A null tag only hides the tab; the previous text and colour stay. The text tint is derived
    /// from the background through HudKit.OnColor.
    /// </summary>
    public void Set(string? tag, Color color)
    {
        Visible = tag != null;
        if (tag == null) return;
        _text.Text = tag;
        _box.BgColor = color;
        _text.SelfModulate = HudKit.OnColor(color);
    }
}

/// <summary>키 묶음 — 슬래시는 보이는 키 사이에만.</summary>
public sealed partial class KeyRow : HBoxContainer
{
    private const int Max = 4;
    private readonly HudCap[] _caps = new HudCap[Max];
    /// <summary>
    /// Index 0 is never filled; slash i sits left of cap i.
    /// </summary>
    private readonly Label[] _slash = new Label[Max];

    public KeyRow(int height, int fontSize, params string[] keys)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 3);
        for (int i = 0; i < Max; i++)
        {
            _caps[i] = new HudCap("", height, fontSize);
            if (i > 0)
            {
                _slash[i] = HudKit.Lbl("/", 11, Fonts.Mono, HudKit.Muted, HorizontalAlignment.Left);
                AddChild(_slash[i]);
            }
            AddChild(_caps[i]);
        }
        Set(keys);
    }

    /// <summary>
    /// A "/" entry creates no cap; it makes the next cap show its slash. ["A","/","B","C"] shows
    /// slash 1 before B and hides slash 2 before C. A leading "/" is dropped because cap 0 has no
    /// slash.
    /// </summary>
    public void Set(string[] keys)
    {
        int n = 0;
        bool slashPending = false;
        for (int i = 1; i < Max; i++) _slash[i].Visible = false;
        foreach (string k in keys)
        {
            if (k == "/") { slashPending = true; continue; }
            // Keys beyond the fourth cap are ignored.
            if (n >= Max) break;
            // "←1" — 2글자짜리 더블 바인딩은 본 글씨 + 우하단 보조키(시각화).
            string key;
            string? alt;
            // An arrow followed by more text splits into main and corner keys, so "←1" gives key
            // "←" and alt "1".
            if (k.Length > 1 && "←→↑↓".Contains(k[0])) { key = k[..1]; alt = k[1..]; }
            else { key = k; alt = null; }
            _caps[n].SetKey(key, alt);
            _caps[n].Visible = true;
            if (n > 0) _slash[n].Visible = slashPending;
            slashPending = false;
            n++;
        }
        for (int i = n; i < Max; i++) _caps[i].Visible = false;
    }
}
