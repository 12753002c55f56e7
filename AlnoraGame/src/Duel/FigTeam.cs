using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>A team's 3D colours (from <see cref="TeamArt"/> = Art.For) plus its wordmark and cap-mark textures;
/// a missing texture just leaves its sprite hidden.</summary>
public sealed class FigTeam
{
    public string Abbr = "";
    public Color Cap, Body, Sleeve, Pants, Num, NumLine, Line;
    public Texture2D Wordmark;
    public Texture2D CapMark;

    /// <summary>Pants colour for the home side.</summary>
    public static readonly Color HomePants = Color.FromHtml("#EDE7DA");
    private static readonly Color NumCream = Color.FromHtml("#F4F1EA");

    public static FigTeam For(Team t, bool home)
    {
        var art = Art.For(t);
        var ft = new FigTeam
        {
            Abbr = t.Abbr,
            Cap = Color.FromHtml(art.Cap), Body = Color.FromHtml(art.Body), Sleeve = Color.FromHtml(art.Sleeves),
            // The line colour is the team's duel colour, lightened.
            Line = DuelArt.TeamColor(t).Lightened(0.3f),
            Wordmark = Art.Wordmark(t.Abbr), CapMark = Art.CapMark(t.Abbr),
        };
        // Away pants take the sleeve colour.
        ft.Pants = home ? HomePants : ft.Sleeve;
        // The number takes whichever of the sleeve colour or cream stands out more against the
        // body, and the outline takes the other. On a tie the sleeve colour wins.
        var cream = Contrast(ft.Sleeve, ft.Body) >= Contrast(NumCream, ft.Body);
        ft.Num = cream ? ft.Sleeve : NumCream;
        ft.NumLine = cream ? NumCream : ft.Sleeve;
        return ft;
    }

    private static float Contrast(Color a, Color b)
    {
        // This is a WCAG-style contrast ratio: the 0.05 offsets keep it finite on black, and the
        // result is always 1 or more.
        var hi = a.Luminance + 0.05f;
        var lo = b.Luminance + 0.05f;
        return System.Math.Max(hi, lo) / System.Math.Min(hi, lo);
    }
}
