/*
 * Builds a card that ignores the mouse and stacks three rows: a colored tag, a large uppercase
 * headline and an optional wrapped detail line. The constructor builds the node tree once and
 * keeps the three labels and the tag's style box in fields. Set then only rewrites their text and
 * color, so it can be called again and again.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

// The result card: tag, colossal result, line.
public partial class ResultCard : PanelContainer
{
    private readonly Label _tag, _big, _line;
    private readonly StyleBoxFlat _tagBox;
    public ResultCard()
    {
        // The card and each container it builds use Ignore, so clicks pass through to the controls
        // beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        CustomMinimumSize = new Vector2(400, 0);  // no shrink-wrap
        AddThemeStyleboxOverride("panel", HudKit.CardBox(0, 0));
        var col = Alnora.Game.Ui.UiKit.VBox(0);
        col.MouseFilter = MouseFilterEnum.Ignore;
        // ShrinkBegin keeps the tag box only as wide as its text and pins it to the left, instead
        // of stretching it across the card.
        var tagRow = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        _tagBox = Alnora.Game.Ui.ThemeFactory.Box(HudKit.Red, HudKit.Red, 0, 0, 12, 4, 0);
        _tagBox.ContentMarginTop = 5; _tagBox.ContentMarginBottom = 4;
        tagRow.AddThemeStyleboxOverride("panel", _tagBox);
        _tag = HudKit.Lbl("", 14, Alnora.Game.Ui.Fonts.Spaced(Alnora.Game.Ui.Fonts.Display, 1), HudKit.Card);
        tagRow.AddChild(_tag);
        col.AddChild(tagRow);
        _big = HudKit.Lbl("", 29, Alnora.Game.Ui.Fonts.Display, HudKit.Ink);
        col.AddChild(Margin(_big, 14, 6, 14, 0));
        // autowrap inside a FIXED width, so the card keeps its slimness and long
        // lines wrap anywhere within it
        _line = HudKit.Lbl("", 11, Alnora.Game.Ui.Fonts.Mono, HudKit.Soft);
        _line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _line.CustomMinimumSize = new Vector2(366, 0);
        _line.TooltipText = Help.Tip("calidad");
        col.AddChild(Margin(_line, 14, 2, 14, 10));
        AddChild(col);
    }
    /// <summary>
    /// Pads the control with left, top, right and bottom insets, in that order.
    /// </summary>
    private static MarginContainer Margin(Control c, int l, int t, int r, int b)
    {
        var m = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        m.AddThemeConstantOverride("margin_left", l); m.AddThemeConstantOverride("margin_top", t);
        m.AddThemeConstantOverride("margin_right", r); m.AddThemeConstantOverride("margin_bottom", b);
        m.AddChild(c); return m;
    }
    public void Set(string tag, Color tagColor, string big, string line)
    {
        _tag.Text = tag.ToUpperInvariant();
        // The style box object stays assigned to the tag row, so changing its colors here recolors
        // both fill and border without applying the override again.
        _tagBox.BgColor = _tagBox.BorderColor = tagColor;
        _big.Text = big.ToUpperInvariant();
        _line.Text = line;
        // An empty line hides the label.
        _line.Visible = line.Length > 0;
    }
}
