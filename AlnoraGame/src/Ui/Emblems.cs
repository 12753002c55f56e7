/*
 * Maps a club abbreviation to its crest texture by probing assets/emblems/ once per abbreviation
 * and caching the result. It also parses a team's stored colour strings into Colors.
 */
using System.Collections.Generic;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>A club's crest, when one has been provided under assets/emblems/.</summary>
public static class Emblems {
    /// <summary>
    /// Probe order matters: the first extension that exists wins, so a png shadows an svg of the
    /// same name.
    /// </summary>
    static readonly string[] Exts = { "png", "svg", "webp", "jpg", "jpeg" };
    static readonly Dictionary<string, string?> Paths = new();

    public static Texture2D? For(string abbr) {
        if (!Paths.TryGetValue(abbr, out var p)) {
            p = null;
            foreach (var ext in Exts) {
                var q = $"res://assets/emblems/{abbr}.{ext}";
                if (ResourceLoader.Exists(q)) { p = q; break; }
            }
            Paths[abbr] = p;                      // cached per abbr, negatives included
        }
        return p is null ? null : Art.Tex(p);
    }

    public static Color Primary(Team t) => Color.FromHtml(t.PrimaryColor);
    public static Color Secondary(Team t) => Color.FromHtml(t.SecondaryColor);
}
