/*
 * Builds a clickable head-to-head banner: the away club's panel on the left, the home club's on
 * the right, a paper strip between them, and a centred tab-and-plaque stack over the seam, with an
 * optional caption block below. The constructor builds everything once and keeps the labels and
 * panels in fields. SetTexts uses those fields to change text in place, and LinkTeams uses them
 * with the stored team ids to wrap the panels. Inner controls ignore the mouse, so a left press
 * reaches _GuiInput on the card and raises Clicked.
 */
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

public partial class MatchupCard : VBoxContainer
{
    private readonly Label _main;
    /// <summary>
    /// Each is null when the matching constructor argument left that label unbuilt, and SetTexts
    /// then skips it.
    /// </summary>
    private readonly Label? _sub, _caption, _captionMono;
    private readonly BleedPanel _left, _right;
    private readonly int _awayId, _homeId;
    public event System.Action? Clicked;

    /// <summary>
    /// Lets a caption shrink to a 40 px floor and end in an ellipsis instead of widening the card
    /// when its text is long.
    /// </summary>
    private static Label Trim(Label l)
    {
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        l.CustomMinimumSize = new Vector2(40, 0);
        return l;
    }

    public MatchupCard(QualeNix.Models.Team away, QualeNix.Models.Team home, string tab,
        string main, string sub, string? caption = null, string? captionMono = null,
        int height = 150, Color? tabColor = null)
    {
        AddThemeConstantOverride("separation", 0);
        MouseFilter = MouseFilterEnum.Stop;
        _awayId = away.Id;
        _homeId = home.Id;
        AddChild(UiKit.Rule(4));

        // This fixed-height stage places its children by anchors, not by container layout. It
        // ignores the mouse, so presses over it land on the card itself.
        var scene = new Control { CustomMinimumSize = new Vector2(0, height), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddChild(scene);
        AddChild(UiKit.Rule(4));

        _left = new BleedPanel(away, true, 0.08f);
        _left.SetAnchorsPreset(LayoutPreset.LeftWide);
        _left.AnchorRight = 0.41f;
        scene.AddChild(_left);
        _right = new BleedPanel(home, false, 0.08f);
        _right.SetAnchorsPreset(LayoutPreset.RightWide);
        _right.AnchorLeft = 0.65f;
        scene.AddChild(_right);

        var panel = new PaperBackground { MouseFilter = MouseFilterEnum.Ignore, AnchorLeft = 0.41f, AnchorRight = 0.65f, AnchorTop = 0, AnchorBottom = 1,
            OffsetTop = 0, OffsetBottom = 0, OffsetRight = 0, OffsetLeft = 0 };
        scene.AddChild(panel);

        var children = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        children.AddThemeConstantOverride("separation", 0);
        // 0.53 is the midpoint of 0.41 and 0.65, the edges of the paper strip. With zero-size
        // anchors that grow in both directions, the stack stays centred on that point at any size.
        children.AnchorLeft = children.AnchorRight = 0.53f;
        children.AnchorTop = children.AnchorBottom = 0.5f;
        children.GrowHorizontal = GrowDirection.Both;
        children.GrowVertical = GrowDirection.Both;
        scene.AddChild(children);

        // Tab on top of the seam
        var seam = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Every size choice keys off height 130. The default of 150 gets tab text 16, plaque width
        // 230, main 42 and sub 18, while 120 gets 13, 190, 30 and 14.
        seam.AddChild(UiKit.Tab(tab, tabColor, height >= 130 ? 16 : 13));
        children.AddChild(seam);

        var plaque = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        plaque.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 18, 6, 4));
        plaque.CustomMinimumSize = new Vector2(height >= 130 ? 230 : 190, 0);
        var vBox = UiKit.VBox(-4);
        vBox.MouseFilter = MouseFilterEnum.Ignore;
        vBox.AddChild(_main = UiKit.Label(main.ToUpperInvariant(), height >= 130 ? 42 : 30, Palette.Ink,
            Fonts.Display, HorizontalAlignment.Center));
        // An empty sub adds no label. An empty caption below still does, because captions are
        // tested only for null.
        if (!string.IsNullOrEmpty(sub))
        {
            vBox.AddChild(_sub = UiKit.Label(sub, height >= 130 ? 18 : 14, Palette.Red, Fonts.MonoSemi,
                HorizontalAlignment.Center));
        }
        plaque.AddChild(vBox);
        children.AddChild(plaque);

        if (caption != null || captionMono != null)
        {
            var m = new MarginContainer();
            m.AddThemeConstantOverride("margin_left", 8);
            m.AddThemeConstantOverride("margin_top", 4);
            m.AddThemeConstantOverride("margin_bottom", 6);
            var content = UiKit.VBox();
            if (caption != null)
            {
                content.AddChild(_caption = Trim(UiKit.Label(caption, 16, Palette.Ink, Fonts.BodyBold)));
            }
            if (captionMono != null)
            {
                content.AddChild(_captionMono = Trim(UiKit.Mono(captionMono, 14)));
            }
            m.AddChild(content);
            AddChild(m);
        }
    }

    public void SetTexts(string main, string? sub = null, string? caption = null, string? captionMono = null)
    {
        _main.Text = main.ToUpperInvariant();
        if (sub != null && _sub != null) _sub.Text = sub;
        if (caption != null && _caption != null) _caption.Text = caption;
        if (captionMono != null && _captionMono != null) _captionMono.Text = captionMono;
    }

    /// Links both clubs on the card to their team hub.
    public MatchupCard LinkTeams()
    {
        CardLink.WrapInPlace(_left, CardRef.Team(_awayId));
        CardLink.WrapInPlace(_right, CardRef.Team(_homeId));
        return this;
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only the press fires, not the release. AcceptEvent keeps the click from also reaching
        // controls behind the card.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            Clicked?.Invoke();
            AcceptEvent();
        }
    }
}
