using Godot;

namespace Alnora.Game.Ui;

// Tiskovina: list s inkoustovým okrajem, vodorovnými linkami a svislou linkou okraje.
// Jednotná forma pro karty (sekce, dialogy) i pole.
public partial class LedgerCard : PanelContainer
{
    /// <summary>
    /// Both values are fixed at construction; _Draw reads them on every redraw.
    /// </summary>
    readonly int _step; readonly float _marginX;

    public LedgerCard(Control content, int step = 28, float marginX = 18f, int padLeft = 30,
        int padV = 10, bool mine = false, int border = 2)
    {
        _step = step; _marginX = marginX;
        // Mine zvedne list červeným stínem, padLeft přepíše levé odsazení obsahu.
        var box = ThemeFactory.BoxCached(Palette.Card, Palette.Ink, border, 6, 14, padV, mine ? 4 : 0);
        // The cached box is duplicated before any change so the shared instance stays unchanged
        // for other cards.
        if (mine) { box = (StyleBoxFlat)box.Duplicate(); box.ShadowColor = Palette.Red; }
        // 14 is the left padding the cached box already has, so a copy is made only when a
        // different value is requested.
        if (padLeft != 14) { box = (StyleBoxFlat)box.Duplicate(); box.ContentMarginLeft = padLeft; }
        AddThemeStyleboxOverride("panel", box);
        // Clipping keeps the ruled lines and content inside the rounded border.
        ClipContents = true;
        AddChild(content);
        // The lines depend on Size, so every resize must trigger a redraw.
        Resized += QueueRedraw;
    }

    // Vodorovné linky po _step přes šířku listu a svislá linka okraje na _marginX.
    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        // A step of 0 or less draws no horizontal lines; with step 28 lines fall at y = 27, 55, 83
        // and onward while y stays below h - 2.
        if (_step > 0)
            for (float y = _step - 1; y < h - 2; y += _step)
                DrawRect(new Rect2(2, y, w - 4, 1), Ledger.RuleInk);
        // The margin line is 2 px wide and inset 2 px top and bottom, inside the border.
        if (_marginX > 0) DrawRect(new Rect2(_marginX, 2, 2, h - 4), Ledger.Margin);
    }

    // Nadpis s podtitulkem nahoře, pod ním tělo, které vyplní zbytek.
    public static LedgerCard Titled(string title, string sub, Control body, out Label subLabel, int titleSize = 20)
    {
        var head = UiKit.HBox(10, Ledger.H2(title, titleSize));
        subLabel = UiKit.Mono(sub ?? "", 12);
        head.AddChild(subLabel);
        var col = UiKit.VBox(6, head, body);
        // Set after building the column, the body takes up the height left below the heading row.
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        return new LedgerCard(col);
    }
}
