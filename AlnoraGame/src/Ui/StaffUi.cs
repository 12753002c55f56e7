using System;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Staff;

namespace Alnora.Game.Ui;

/// <summary>The staff advancement block: a rule, the "ÁRBOL" heading with the member's
/// current tier, the clickable ladder, and a key hint that turns red while focused.</summary>
public partial class StaffTreeBlock : VBoxContainer
{
    readonly Label _tier;
    readonly Label _hint;
    readonly Label _key;
    readonly PanelContainer _kbd;
    readonly StaffLadder _ladder;
    readonly HBoxContainer _hintRow;
    bool _focused;

    public StaffTreeBlock(Action open)
    {
        AddThemeConstantOverride("separation", 6);
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(new ColorRect
        {
            Color = new Color(Palette.Ink, 0.25f),
            CustomMinimumSize = new Vector2(0, 1),
            MouseFilter = MouseFilterEnum.Ignore,
        });
        _tier = UiKit.Label("", 11, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1), HorizontalAlignment.Left);
        var head = UiKit.HBox(8, new Control[]
        {
            UiKit.Label("ÁRBOL", 11, Palette.Ink, Fonts.Spaced(Fonts.Mono, 1), HorizontalAlignment.Left),
            UiKit.Spacer(true, false, 0f),
            _tier,
        });
        AddChild(head);
        _ladder = new StaffLadder(10f, 12f, true) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _ladder.Clicked += open;
        AddChild(_ladder);
        _kbd = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _key = UiKit.Label("A", 11, Palette.InkSoft, Fonts.MonoSemi, HorizontalAlignment.Left);
        _kbd.AddChild(_key);
        _hint = UiKit.Label("Ver el árbol", 15, Palette.InkSoft, Fonts.DisplayBold, HorizontalAlignment.Left);
        _hintRow = UiKit.HBox(8, new Control[] { _kbd, _hint });
        AddChild(_hintRow);
        // Paint runs once here so the hint starts in the unfocused colour before any SetFocused
        // call.
        Paint();
    }

    public void Set(StaffMember m)
    {
        _ladder.Set(m);
        // A null member clears the tier text; the ladder is still handed the null.
        _tier.Text = m == null ? "" : $"P{m.Tier}/P10";
    }

    public bool HintVisible
    {
        get => _hintRow.Visible;
        set => _hintRow.Visible = value;
    }

    public void SetFocused(bool on)
    {
        // Repainting only on a real change avoids replacing the theme overrides on every call.
        if (on == _focused) return;
        _focused = on;
        Paint();
    }

    // the key box, the key letter and the hint share one colour: red while focused
    void Paint()
    {
        Color c = _focused ? Palette.Red : Palette.InkSoft;
        _kbd.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), c, 1, 3, 5, 0, 0));
        _key.AddThemeColorOverride("font_color", c);
        _hint.AddThemeColorOverride("font_color", c);
    }
}

/// <summary>A slot showing one staff member's portrait. Staff still at a club in the
/// league wear that club's kit; everyone else wears street clothes over the fallback
/// team. The portrait is created once and re-dressed in place.</summary>
public partial class StaffPortraitSlot : Control
{
    readonly float _height;
    readonly bool _bust;
    Portrait _portrait;
    StaffMember _m;
    Team _team;                 // the team whose colours the portrait wears

    public StaffPortraitSlot(float height, bool bust, float? slotHeight = null)
    {
        _height = height;
        _bust = bust;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        CustomMinimumSize = new Vector2(
            Mathf.Ceil(height * (bust ? 1.34f : 1.1f)),
            slotHeight ?? height);
        // Re-placing on every resize keeps the portrait bottom-aligned and centred as the slot's
        // size changes.
        Resized += Place;
    }

    /// <summary>The team whose kit the member wears: his league team, and only while he is
    /// not free and that team is still in the league; otherwise null.</summary>
    public static Team UniformOf(League league, StaffMember m) =>
        !m.Free && league.Teams.Any(x => x.Id == m.TeamId) ? league.Team(m.TeamId) : null;

    /// <summary>Request the member's face and, when he wears a team's kit, that team's cap
    /// mark and wordmark.</summary>
    public static void Request(League league, StaffMember m)
    {
        Portrait.RequestFace(Portrait.StaffFace(m.Face));
        var u = UniformOf(league, m);
        if (u != null)
        {
            Art.Request(Art.CapMarkPath(u.Abbr));
            Art.Request(Art.WordmarkPath(u.Abbr));
        }
    }

    /// <summary>Dress the slot for one member. `fallback` is the team used when the member
    /// has no uniform of his own; he then wears street clothes.</summary>
    public void Show(League league, StaffMember m, Team fallback)
    {
        _m = m;
        var uniform = UniformOf(league, m);
        // The fallback only supplies colours for the portrait; whether the kit is worn still
        // follows uniform, not _team.
        _team = uniform ?? fallback;
        string face = Portrait.StaffFace(m.Face);
        if (_portrait == null)
        {
            _portrait = new Portrait(_team, face, _bust, _height);
            AddChild(_portrait);
        }
        else _portrait.ApplyFace(_team, face);   // swaps the face in place
        // Street clothes are keyed by the member's Id, so the same member should look the same on
        // every Show; a uniformed member is instead shown fully revealed.
        if (uniform == null) _portrait.StreetClothes(m.Id);   // street clothes, never the kit
        else _portrait.Reveal = 1f;
        Place();
    }

    /// <summary>Hide the portrait until the next Show.</summary>
    public void Clear()
    {
        _m = null;
        if (_portrait != null) _portrait.Visible = false;
    }

    // the portrait sits on the slot's bottom edge, centred horizontally
    void Place()
    {
        if (_portrait == null) return;
        // Visibility is decided here rather than in Clear, so a resize after Clear keeps the
        // portrait hidden and the next Show brings it back.
        _portrait.Visible = _m != null;
        var min = _portrait.CustomMinimumSize;
        _portrait.Size = min;
        // When the slot is narrower than the portrait, the X offset goes negative and ClipContents
        // trims both sides evenly.
        _portrait.Position = new Vector2(Mathf.Round((Size.X - min.X) / 2), Size.Y - min.Y);
    }
}

/// <summary>A horizontal progress bar: a track, an ink value fill, a square outline, and
/// two red marks labelled C (met) and S (beat). All three values are clamped to [0,1].</summary>
public partial class GoalBar : Control
{
    float _v, _c, _s;         // the value, the met mark, the beat mark ([0,1])

    public GoalBar()
    {
        CustomMinimumSize = new Vector2(80, 26);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(float value, float met, float beat)
    {
        _v = Mathf.Clamp(value, 0, 1);
        _c = Mathf.Clamp(met, 0, 1);
        _s = Mathf.Clamp(beat, 0, 1);
        QueueRedraw();
    }

    public override void _Draw()
    {
        float y = 14, h = 10, w = Size.X;
        DrawRect(new Rect2(0, y, w, h), Palette.PaperDark);          // the track
        DrawRect(new Rect2(0, y, w * _v, h), Palette.Ink);           // the value bar (ink)
        DrawRect(new Rect2(0, y, w, h), Palette.Ink, false, 1.5f);   // the square outline
        Mark(w * _c, "C", y, h);
        // The beat mark is pulled in to w - 2 so its 2-pixel rect stays inside the bar at 1; the
        // met mark is not, so at 1 it overhangs the right edge by a pixel.
        Mark(Mathf.Min(w * _s, w - 2), "S", y, h);
    }

    // a red vertical mark with its letter above
    void Mark(float x, string l, float y, float h)
    {
        DrawRect(new Rect2(x - 1, y - 5, 2, h + 10), Palette.Red);
        // The letter is centred in a 40-pixel box around x, so the label stays centred over its
        // mark.
        DrawString(Fonts.MonoSemi, new Vector2(x - 20, y - 6), l,
                   HorizontalAlignment.Center, 40, 10, Palette.Red);
    }
}
