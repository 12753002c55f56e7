using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Generation;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Lab;

/// <summary>
/// Team kit helpers for the lab: builds a team's colours from the league data and applies
/// per-field colour overrides.
/// </summary>
public static class LabKit
{
    /// <summary>Build a team from its province's uniform, then force colour overrides
    /// (`cap`, `body`, `sleeve`, `pants`, `num`, `numLine`) over the top.</summary>
    public static FigTeam Team(string abbr, bool home = true, Dictionary<string, string> over = null)
    {
        // Throws if no province has this abbreviation.
        var def = LeagueData.Provinces.First(x => x.Abbr == abbr);
        var t = new FigTeam
        {
            Abbr = abbr,
            Cap = Color.FromHtml(def.Uniform.Cap),           // cap/jersey/sleeves: synth's own uniform
            Body = Color.FromHtml(def.Uniform.Body),
            Sleeve = Color.FromHtml(def.Uniform.Sleeves),
            Line = Color.FromHtml(def.Primary).Lightened(0.3f),
            Wordmark = Art.Wordmark(abbr), CapMark = Art.CapMark(abbr),
        };
        t.Cap = Ov("cap", t.Cap);
        t.Body = Ov("body", t.Body);
        t.Sleeve = Ov("sleeve", t.Sleeve);
        // Away teams wear pants matching the sleeve; an earlier sleeve override carries into them.
        t.Pants = Ov("pants", home ? FigTeam.HomePants : t.Sleeve);
        // number takes the higher-contrast of sleeve/cream against the body; override via `num:`/`numLine:`
        bool useSleeve = Contrast(t.Sleeve, t.Body) >= Contrast(NumCream, t.Body);
        // Num and NumLine always take opposite colours unless overridden, so the outline stays
        // visible against the number.
        t.Num = Ov("num", useSleeve ? t.Sleeve : NumCream);
        t.NumLine = Ov("numLine", useSleeve ? NumCream : t.Sleeve);
        return t;

        // Override from the team spec dict (key matched case-insensitively; a valid HTML colour
        // → its value, anything else → leave default rather than throw).
        Color Ov(string key, Color c)
        {
            if (over == null) return c;
            // The first matching key with a valid colour wins; invalid values fall through to
            // later matches or the default.
            foreach (var (k, v) in over)
                if (string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(v) && Color.HtmlIsValid(v))
                    return Color.FromHtml(v);
            return c;
        }
    }

    private static float Contrast(Color a, Color b)
    {
        // The 0.05 offset keeps the ratio finite for black; black against white gives 1.05 / 0.05
        // = 21.
        float la = a.Luminance + 0.05f, lb = b.Luminance + 0.05f;
        return Math.Max(la, lb) / Math.Min(la, lb);
    }

    private static readonly Color NumCream = Color.FromHtml("#F4F1EA");
}
