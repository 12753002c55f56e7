using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

// Sdílené prvky novinového vzhledu: kicker nad nadpisem, nadpis, řádkové boxy,
// klubová loga a stavové odznaky.
public static class Ledger
{
    public static readonly Color RuleInk = new(0.11f, 0.14f, 0.25f, 0.11f);
    public static readonly Color Margin = new(0.66f, 0.2f, 0.25f, 0.6f);

    /// <summary>
    /// Cache key is (mine, padLeft, selected); every caller with the same key shares one
    /// StyleBoxFlat, so a returned box must not be edited in place.
    /// </summary>
    static readonly Dictionary<(bool, int, bool), StyleBoxFlat> RowBoxes = [];

    // Proužek řádku: podklad podle stavu (vlastní / vybraný), vybraný dostane
    // červené pero vlevo. Boxy se drží v cache podle kombinace parametrů.
    public static StyleBoxFlat RowBox(bool mine = false, int padLeft = 16, bool selected = false)
    {
        if (RowBoxes.TryGetValue((mine, padLeft, selected), out var s)) return s;
        // Mine wins over selected for the fill: a row that is both gets the highlight, while the
        // red border and left rule still come from selected.
        s = ThemeFactory.Box(mine ? Palette.Highlight : selected ? Palette.RowAlt : new Color(0, 0, 0, 0),
            border: selected ? Palette.Red : RuleInk);
        s.BorderWidthBottom = 1; // pod radkem jde linka
        if (selected) { s.BorderWidthLeft = 5; s.BorderColor = Palette.Red; }
        // The 5 px left border sits inside the padding, so text starts at the same x as unselected
        // rows; padLeft 16 gives 11 px of margin plus 5 px of pen.
        s.ContentMarginLeft = padLeft - (selected ? 5 : 0); // levé pero vybraného řádku ubírá z odsazení
        RowBoxes[(mine, padLeft, selected)] = s;
        return s;
    }

    /// <summary>
    /// Small caps-style kicker above a heading: uppercased, red by default, display bold with 1 px
    /// letter spacing.
    /// </summary>
    public static Label Kick(string text, int size = 13, Color? color = null) =>
        UiKit.Label(text.ToUpperInvariant(), size, color ?? Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));

    // Nadpis pole (karty): displejové písmo, verzálky.
    public static Label H2(string text, int size = 20) =>
        UiKit.Label(text.ToUpperInvariant(), size, Palette.Ink, Fonts.Display);

    // Jméno, které neumí zalomit (zápas mezi bloky, hlavička tabulky vedle popisu),
    // se zkrátí výpustkou.
    public static Label Ell(Label l, int minW = 20)
    { l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; l.ClipText = true; l.CustomMinimumSize = new Vector2(minW, 0); l.MouseFilter = Control.MouseFilterEnum.Ignore; return l; }

    // Control se v kontejneru sám nezarovná: obalí ho HBox zarovnaný na střed nebo ke konci.
    public static Control Align(Control c, HorizontalAlignment a)
    {
        // Left needs no wrapper because a control already starts at the left of its cell.
        if (a == HorizontalAlignment.Left) return c;
        // The wrapper ignores the mouse so clicks pass through to the row beneath it.
        var box = new HBoxContainer { Alignment = a == HorizontalAlignment.Center ? BoxContainer.AlignmentMode.Center : BoxContainer.AlignmentMode.End, MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddChild(c);
        return box;
    }

    /// Klubové logo podle zkratky, volitelně zprůhledněné.
    public static TextureRect Logo(string abbr, float w, float h, float alpha = 1f)
    {
        // Art.Picture takes height before width, the reverse of this method's parameters.
        var r = Art.Picture(Art.Logo(abbr), h, w);
        r.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        r.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        // Only values below 1 set Modulate; at 1 the default modulate is kept untouched.
        if (alpha < 1) r.Modulate = new Color(1, 1, 1, alpha);
        return r;
    }

    /// <summary>
    /// Swaps the logo of an existing rect; a null abbr clears the texture, and when the rect is
    /// wrapped in a CardLink its target is repointed too.
    /// </summary>
    public static void SetLogo(TextureRect r, string abbr)
    {
        r.Texture = abbr == null ? null : Art.Logo(abbr);
        if (r.GetParent() is CardLink link) link.Target = CardRef.TeamOf(abbr);
    }

    // Obal karty klubu pro už postavené logo. Vrací obal, ne logo. Bez zkratky zůstane odkaz
    // prázdný, dokud ho SetLogo nenasměruje.
    public static CardLink Link(TextureRect logo, string abbr = null) => CardLink.Wrap(logo, CardRef.TeamOf(abbr));

    // Samostatné logo klubu s kartou, v místě kde je logo jediná věc na dlaždici.
    public static CardLink TeamLogo(string abbr, float w, float h, float alpha = 1f) =>
        Link(Logo(abbr, w, h, alpha), abbr);

    // Stavový odznak: štítek v podložce, tón a text nastaví SetPill.
    public static PanelContainer Pill(out Label label, int size = 12)
    {
        var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        label = UiKit.Label("", size, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 1));
        p.AddChild(label);
        return p;
    }

    /// <summary>
    /// k picks the tone from 0 to 4; any other value falls back to the transparent muted style. The
    /// tuple is (fill, border colour, border width, text colour).
    /// </summary>
    public static void SetPill(PanelContainer p, Label l, string text, int k)
    {
        l.Text = text;
        var tones = k switch
        {
            4 => (Palette.Ink, Palette.Ink, 0, Palette.Gold),                                            // inkoustový odznak, zlaté písmo
            3 => (Palette.Red, Palette.Red, 0, Palette.Card),                                            // červený odznak, písmo barvy karty
            2 => (Palette.Card, Palette.Ink, 2, Palette.Ink),                                            // karta s inkoustovým okrajem a písmem
            1 => (Palette.PaperDark, Palette.PaperDark, 0, Palette.Ink),                                 // tmavší papír, inkoustové písmo
            _ => (new Color(0, 0, 0, 0), Palette.PaperDark, 0, Palette.Muted),                           // průhledný, tlumené písmo
        };
        // Boxes come from the shared cache, so pills with the same tone reuse one style object.
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(tones.Item1, tones.Item2, tones.Item3, 3, 6, 0, 0));
        l.AddThemeColorOverride("font_color", tones.Item4);
    }

    // "73 SN" — sezóna v textu; v kódu zůstává Season prostým int.
    public static string Sn(int season) => $"{season} SN";
}
