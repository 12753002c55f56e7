using Godot;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;

namespace Alnora.Game.Ui;

/// <summary>Clickable link around a control: a live link turns its text red on hover, draws a red underline
/// under the text and opens its target card when clicked. Two usages:
/// ① Wrap an existing control;
/// ② Name() creates a label and wraps it.
/// A link that is not live behaves as plain text.</summary>
public partial class CardLink : MarginContainer {
    // The wrapped content; _label is set when the content is a Label.
    private readonly Label _label;
    private readonly Control _content;
    private CardRef? _target;
    private Color _labelColor;
    private bool _hover;
    /// <summary>
    /// Holds the click action; when set, Activate runs it instead of opening the target card.
    /// </summary>
    private System.Action _onOpen;
    public System.Action OnOpen { get => _onOpen; set { _onOpen = value; Refresh(); } }
    // Measured text width for the underline; -1 means not measured yet.
    private float _lineW = -1f;
    private bool _enabled = true;

    public CardLink(Control content, CardRef? target = null) {
        _label = content as Label;
        _content = content;
        FocusMode = FocusModeEnum.None;
        SizeFlagsVertical = content.SizeFlagsVertical;
        SizeFlagsHorizontal = content.SizeFlagsHorizontal;
        content.MouseFilter = MouseFilterEnum.Ignore;
        // Draws the content behind this node, so the underline drawn in _Draw stays on top of the
        // text.
        content.ShowBehindParent = true;
        AddChild(content);
        // Keeps the label's own color so that leaving hover can restore it.
        if (_label != null) _labelColor = _label.GetThemeColor("font_color");
        MouseEntered += () => SetHover(true);
        MouseExited += () => SetHover(false);
        Target = target;
    }

    /// <summary>Creates a label with the given text and wraps it in a link.</summary>
    public static CardLink Name(string text, int size, CardRef? target,
        Font font = null, Color? color = null, bool fill = true) {
        var l = UiKit.Label(text, size, color ?? Palette.Ink, font ?? Fonts.Display);
        // Without fill, the link shrinks to its content, so the underline and the hover area stay
        // as wide as the text.
        if (!fill) return new CardLink(l, target) { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        // A filling label may get narrower than its text, so the text is trimmed with an ellipsis
        // instead of widening the row.
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.ClipText = true;
        // A small minimum width lets the label shrink in a tight row while staying visible.
        l.CustomMinimumSize = new Vector2(10, 0);
        return new CardLink(l, target) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    }

    /// <summary>Wraps any control (e.g. an HBox holding several labels). Without a target the link
    /// stays plain until Point gives it one.</summary>
    public static CardLink Wrap(Control content, CardRef? target = null) => new(content, target);

    /// <summary>Shows or hides content together with the link wrapping it, if any.</summary>
    public static void SetShown(Control content, bool on) {
        content.Visible = on;
        // Hides the wrapping link too; otherwise an empty live link would still catch clicks and
        // show the hand cursor.
        if (content.GetParent() is CardLink l) l.Visible = on;
    }

    /// <summary>Changes the target of the link wrapping content, if any.</summary>
    public static void Point(Control content, CardRef? target) {
        // Content that is not wrapped is left unchanged.
        if (content.GetParent() is CardLink l)
            l.Target = target;
    }

    /// <summary>Replaces content in its parent with a link wrapping it, keeping its anchors, offsets and index.</summary>
    public static CardLink WrapInPlace(Control content, CardRef? target) {
        var parent = content.GetParent();
        int idx = content.GetIndex();
        float al = content.AnchorLeft, ar = content.AnchorRight, at = content.AnchorTop, ab = content.AnchorBottom;
        float ol = content.OffsetLeft, or2 = content.OffsetRight, ot = content.OffsetTop, ob = content.OffsetBottom;
        // The content has to leave its parent before the link can adopt it as a child.
        parent.RemoveChild(content);
        // Inside the link the content fills the whole area; the old layout moves onto the link.
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var link = new CardLink(content, target);
        link.AnchorLeft = al; link.AnchorRight = ar; link.AnchorTop = at; link.AnchorBottom = ab;
        link.OffsetLeft = ol; link.OffsetRight = or2; link.OffsetTop = ot; link.OffsetBottom = ob;
        parent.AddChild(link);
        // AddChild appends at the end, so the link is moved back to the content's old index to
        // keep the sibling order.
        parent.MoveChild(link, idx);
        return link;
    }

    public CardRef? Target { get => _target; set { _target = value; Refresh(); } }
    /// When false, clicks and hover are ignored.
    public bool Enabled {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Refresh(); }
    }
    /// Whether the hover highlight is currently on.
    internal bool QaHover => _hover;
    /// <summary>
    /// A link is live only when enabled and holding a target or a click action.
    /// </summary>
    private bool Live => _enabled && (_target != null || _onOpen != null);

    /// Only a live link catches the mouse; otherwise the mouse passes through
    /// to the containers behind it.
    private void Refresh() {
        bool live = Live;
        MouseFilter = live ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        MouseDefaultCursorShape = live ? CursorShape.PointingHand : CursorShape.Arrow;
        // A link that stops being live mid-hover drops its highlight and restores the label color.
        if (!live) SetHover(false);
    }

    /// Passes through to the wrapped label; a change resets the measured width.
    public string Text {
        get => _label?.Text ?? "";
        set {
            if (_label == null || _label.Text == value) return;
            _label.Text = value;
            _lineW = -1f;
            // When hovered, the width is measured again at once so the underline follows the new
            // text.
            if (_hover) Measure();
            QueueRedraw();
        }
    }

    public void Activate() {
        if (!Live) return;
        // The click action takes priority over the target.
        if (_onOpen != null) _onOpen();
        else if (_target is CardRef r) CardOpen.Open(r);
    }

    public override void _GuiInput(InputEvent e) {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
            && Live) {
            AcceptEvent();   // keeps parent containers from handling the same click
            Activate();
        }
    }

    /// <summary>Turns the label text red on hover and restores its color afterwards;
    /// the underline itself is drawn in _Draw.</summary>
    private void SetHover(bool on) {
        if (on == _hover) return;
        _hover = on;
        if (_label != null) {
            if (on) {
                // Read again on each hover, so a color changed since construction is the one
                // restored later.
                _labelColor = _label.GetThemeColor("font_color");
                _label.AddThemeColorOverride("font_color", Palette.Red);
                Measure();              // measured on first hover, cached until Text changes
            } else {
                _label.AddThemeColorOverride("font_color", _labelColor);
            }
        }
        QueueRedraw();
    }

    /// Measures the label text width once; it stays valid until Text changes.
    private void Measure() {
        if (_label == null || _lineW >= 0f) return;
        var font = _label.GetThemeFont("font");
        int size = _label.GetThemeFontSize("font_size");
        // The -1 width argument means no width limit, so this is the full single-line text width.
        _lineW = font.GetStringSize(_label.Text,
            HorizontalAlignment.Left, -1, size,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
    }

    /// <summary>Draws a red underline as wide as the text.</summary>
    public override void _Draw() {
        if (!_hover) return;
        // A label may be wider than its text, so the measured text width is used when known.
        float w = _label != null ? (_lineW >= 0f ? Mathf.Min(Size.X, _lineW) : Size.X)
                                 : _content.Size.X;
        // Follow the label's horizontal alignment.
        float x = _label != null ? 0 : _content.Position.X;
        if (_label != null && _label.HorizontalAlignment == HorizontalAlignment.Right)
            x = Size.X - w;
        else if (_label != null && _label.HorizontalAlignment == HorizontalAlignment.Center)
            x = (Size.X - w) / 2f;
        // Place the line just below the vertically centered text, never below the node.
        float y = _label != null
            ? Mathf.Min(Size.Y - 2, Size.Y / 2f + _label.GetThemeFontSize("font_size") * 0.55f)
            : Mathf.Min(Size.Y - 2, _content.Position.Y + _content.Size.Y);
        // Rounding to whole pixels keeps the 2-pixel line sharp.
        DrawRect(new Rect2(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), 2f), Palette.Red);
    }
}
