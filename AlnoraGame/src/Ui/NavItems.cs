using System;
using Godot;

namespace Alnora.Game.Ui;

// The sidebar's remaining affordances. Main still decides what a row does: these only own their input and the
// focus contract (when something IS focused, it has a visible highlight; the mouse and the keyboard are the same
// selection).

#region Nav row
/// <summary>
/// One nav row. A real <see cref="Control"/> so Tab/arrows/Enter reach it: Enter arrives through the `ui_accept`
/// action on <see cref="_GuiInput"/>, a left click activates on release inside the row. The row stops the mouse
/// (<see cref="MouseFilterEnum.Stop"/>).
/// </summary>
internal sealed partial class NavRow : Control
{
    readonly SideNav _nav;
    public readonly string Id;
    string _text = "", _badge = "";
    float _badgeW, _chipX;
    bool _active, _hover;
    public float OnT;                 // eased activation, drawn behind the label
    float _focusT;                    // eased focus presence
    Vector2[] _chip = System.Array.Empty<Vector2>(), _chipShadow = System.Array.Empty<Vector2>();
    Tween _fTw;

    public NavRow(SideNav nav, string id)
    {
        _nav = nav; Id = id;
        Name = "Nav_" + id.Replace("-", "");
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        Size = new Vector2(240f, 36f);
        MouseEntered += () => { _hover = true; _nav.HoverFocus(this); UpdateFocus(); };
        MouseExited += () => { _hover = false; UpdateFocus(); };
        FocusEntered += UpdateFocus;
        FocusExited += UpdateFocus;
    }

    /// <summary>Marks this row as the active screen; its highlight follows, whoever owns focus.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            UpdateFocus();              // active keeps the highlight even when focus moves to the body
            QueueRedraw();
        }
    }

    /// <summary>Set from the outside (Main's RefreshNav); redraws only what actually changed.</summary>
    public void Set(string text, string badge)
    {
        text = text.ToUpperInvariant();
        badge ??= "";
        // Uppercasing comes first so a caller passing the same text in another case costs no
        // redraw.
        if (text == _text && badge == _badge) return;
        _text = text;
        // The chip geometry is rebuilt only when the badge changes, because measuring the string
        // and rounding the polygon are the costly parts.
        if (badge != _badge)
        {
            _badge = badge;
            _badgeW = badge.Length == 0 ? 0 : SideNavKit.Tabular.GetStringSize(badge, fontSize: 15).X;
            // The chip is at least 24 wide with 6 of padding per side and is right-aligned to x =
            // 210; for example a 20-wide badge gives a 32-wide chip starting at 178.
            float chipW = Mathf.Max(24f, _badgeW + 12f);
            _chipX = 210f - chipW;
            var r = new Rect2(_chipX, 8f, chipW, 20f);
            _chip = SideNavKit.Rounded(r, 3f);
            _chipShadow = SideNavKit.Offset(_chip, new Vector2(1.5f, 1.5f));
        }
        QueueRedraw();
    }

    /// <summary>Ease focus presence; an already settled value is not tweened again.</summary>
    public void UpdateFocus()
    {
        // An active row never shows the focus highlight, since its activation highlight (`OnT`)
        // already marks it; a locked nav drops the highlight on every row.
        float to = (HasFocus() || _hover) && !_active && !_nav.Locked ? 1f : 0f;
        // The `_fTw is null` test lets an already settled value skip a new tween, but a running
        // tween is always replaced so a reversal mid-ease starts from the current `_focusT` rather
        // than snapping.
        if (Mathf.Abs(to - _focusT) < 0.001f && _fTw is null) return;
        float from = _focusT;
        _fTw = SideNavKit.Run(this, _fTw, e => { _focusT = from + (to - from) * e; QueueRedraw(); });
    }

    /// <summary>Enter (with focus) and a click both activate; the label surface never carries a drag.</summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            AcceptEvent();
            // Activation fires only on release inside the row, so pressing, dragging off and
            // letting go does nothing; the press is still accepted so the drag never reaches what
            // lies underneath.
            if (!mb.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position) && !_nav.Locked)
            {
                // Focus is dropped before activating so a mouse click leaves no keyboard highlight
                // behind on the row.
                ReleaseFocus();
                _nav.Activate(Id);
            }
        }
        else if (e.IsActionPressed("ui_accept") && !e.IsEcho())
        {
            AcceptEvent();
            if (!_nav.Locked) _nav.Activate(Id);
        }
    }

    /// <summary>
    /// The tween is killed on leaving the tree so its callback never writes to or redraws a freed
    /// row.
    /// </summary>
    public override void _ExitTree() { _fTw?.Kill(); _fTw = null; }
}
#endregion

#region Footer button
/// <summary>
/// A settings/update box (the global gear and the update glyph) that is also a real focus traversal stop —
/// the same contract as <see cref="NavRow"/>.
/// </summary>
internal sealed partial class FootButton : Control
{
    readonly SideNav _nav;
    readonly string _text;
    readonly System.Action _act;
    float _textW, _focusT;
    bool _hover;
    Tween _fTw;
    Vector2[] _box = System.Array.Empty<Vector2>(), _shadow = System.Array.Empty<Vector2>(), _outline = System.Array.Empty<Vector2>();

    public FootButton(SideNav nav, string text, System.Action act, int index)
    {
        _nav = nav; _text = text.ToUpperInvariant(); _act = act;
        Name = "Foot" + index;
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        _textW = SideNavKit.Foot.GetStringSize(_text, fontSize: 15).X;
        MouseEntered += () => { _hover = true; _nav.HoverFocus(this); UpdateFocus(); };
        MouseExited += () => { _hover = false; UpdateFocus(); };
        FocusEntered += UpdateFocus;
        FocusExited += UpdateFocus;
        // The box, shadow and outline depend on Size, so they are built only once the button is
        // sized and rebuilt on every resize.
        Resized += Shape;
    }

    void Shape()
    {
        var r = new Rect2(Vector2.Zero, Size);
        _box = SideNavKit.Rounded(r, 3f);
        _shadow = SideNavKit.Offset(_box, new Vector2(3f, 3f));
        // The ring is inset by 0.75 so the stroke lies inside the box; its first point is appended
        // again to close the polyline.
        var ring = SideNavKit.Rounded(r.Grow(-0.75f), 2.25f);
        _outline = new Vector2[ring.Length + 1];
        ring.CopyTo(_outline, 0);
        _outline[^1] = ring[0];
        QueueRedraw();
    }

    /// <summary>Ease focus presence (the same easing as the row); idle state is not redrawn.</summary>
    public void UpdateFocus()
    {
        float to = (HasFocus() || _hover) && !_nav.Locked ? 1f : 0f;
        if (Mathf.Abs(to - _focusT) < 0.001f && _fTw is null) return;
        float from = _focusT;
        _fTw = SideNavKit.Run(this, _fTw, e => { _focusT = from + (to - from) * e; QueueRedraw(); });
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            AcceptEvent();
            if (!mb.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position) && !_nav.Locked) _act();
        }
        else if (e.IsActionPressed("ui_accept") && !e.IsEcho())
        {
            AcceptEvent();
            if (!_nav.Locked) _act();
        }
    }

    public override void _ExitTree() { _fTw?.Kill(); _fTw = null; }
}
#endregion

#region Update banner plate
/// <summary>
/// The update banner's dark-yellow notched plate (the only art-like shape in the sidebar). Static: redrawn only
/// when it appears or disappears. Decorative — it passes the mouse through to the project strip it overlays.
/// </summary>
internal sealed partial class Lengueta : Control
{
    public const float W = 226f;
    static readonly Vector2[] Shape = { new(0, 0), new(211, 0), new(226, 18), new(211, 36), new(0, 36) };
    static readonly Vector2[] Shade = SideNavKit.Offset(Shape, new Vector2(2, 2));
    static readonly Vector2[] Uvs = UvOf(Shape);
    static Vector2[] UvOf(Vector2[] pts)
    {
        var uv = new Vector2[pts.Length];
        // UVs are the shape's points divided by 96, so the tooth texture tiles every 96 px across
        // the plate; with repeat enabled the 226-wide plate shows about 2.35 tiles.
        for (int i = 0; i < pts.Length; i++) uv[i] = pts[i] / 96f;
        return uv;
    }

    public Lengueta()
    {
        MouseFilter = MouseFilterEnum.Ignore;           // the project strip and its button stay the hit target
        // The extra 2 px in each direction leave room for the shade polygon offset by (2, 2).
        Size = new Vector2(W + 2f, 38f);
        TextureRepeat = TextureRepeatEnum.Enabled;      // the tooth walks instead of squashing
    }

    public override void _Draw()
    {
        // The shade goes first, then the card fill, then the white-modulated tooth texture over
        // the same shape.
        DrawColoredPolygon(Shade, SideNavKit.Shadow);
        DrawColoredPolygon(Shape, Palette.Card);
        DrawColoredPolygon(Shape, Colors.White, Uvs, SideNavKit.Tooth);
    }
}
#endregion
