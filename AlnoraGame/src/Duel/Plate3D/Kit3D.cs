/*
 * Builds and recolours the toon shader materials for a figure model. For turns each source surface
 * material into a ShaderMaterial, cached by lowercased resource name so figures sharing a Kit3D
 * share one material per zone, with skin optionally split per SkinOwner. Make seeds each new
 * material from the source material and adds zone-specific parameters. Apply and SetSkin write
 * only into materials that For has already created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// A figure's kit (2026-08-13): the toon materials of a match GLB, coloured from the team
/// and the kit.
///
/// One material per zone name, shared by every figure that wears it. Only the skin tone is
/// per-owner.
/// </summary>
public sealed class Kit3D
{
    public static readonly Shader Toon = GD.Load<Shader>("res://assets/shaders/toon3d.gdshader");
    /// <summary>
    /// Shared materials keyed by lowercased source name; a null or unnamed source falls under the
    /// empty key.
    /// </summary>
    private readonly Dictionary<string, ShaderMaterial> _m = new();
    /// <summary>
    /// Per-owner skin materials, keyed by the SkinOwner value at the moment For created them.
    /// </summary>
    private readonly Dictionary<int, ShaderMaterial> _skins = new();
    private static Texture2D _digits;
    public static Texture2D Digits => _digits ??= GD.Load<Texture2D>("res://assets/players3d/tex/digits.png");

    private static readonly Vector4 NumRect = new(0.25585938f, 0.8642578f, 0.015136719f, 0.66015625f);
    private static readonly Vector4 WmRect = new(0.78808594f, 0.85498047f, 0.5698242f, 0.76953125f);

    /// <summary>
    /// Chooses the zone-texture prefix, so Zone("Jersey") resolves to
    /// player_pitcher_Jersey_zones.png or player_Jersey_zones.png.
    /// </summary>
    public Kit3D(bool pitcherGlb) => _zones = pitcherGlb ? "player_pitcher" : "player";
    private readonly string _zones;  // per-GLB zone textures
    /// <summary>
    /// Set this before calling For on an own-skin surface; materials already made stay under the
    /// owner they were made for.
    /// </summary>
    public int SkinOwner; // per-owner skins

    /// <summary>
    /// Returns the cached material for src's name, creating it with Make on first request; a "skin"
    /// surface with ownSkin goes to the per-owner table, so two owners get two skin materials while
    /// every other zone stays shared.
    /// </summary>
    public ShaderMaterial For(Material src, bool ownSkin)
    {
        var name = ((src as Resource)?.ResourceName ?? "").ToLowerInvariant();
        if (name == "skin" && ownSkin)
        {
            if (!_skins.TryGetValue(SkinOwner, out var m)) _skins[SkinOwner] = m = Make(src, name);
            return m;
        }
        return _m.TryGetValue(name, out var s) ? s : _m[name] = Make(src, name);
    }

    /// <summary>
    /// A source that is not a BaseMaterial3D, or has an unrecognised name, still gets a toon
    /// material, with white albedo in the first case and no zone setup in the second.
    /// </summary>
    private ShaderMaterial Make(Material src, string nm)
    {
        var m = new ShaderMaterial { Shader = Toon };
        var albedo = Colors.White;
        Texture2D tex = null;
        if (src is BaseMaterial3D std)
        {
            albedo = std.AlbedoColor;
            tex = std.AlbedoTexture;
            if (std.NormalEnabled && std.NormalTexture != null)
            {
                m.SetShaderParameter("normal_tex", std.NormalTexture);
                m.SetShaderParameter("use_normal", true);
            }
        }
        m.SetShaderParameter("albedo", albedo);
        if (tex != null)
        {
            m.SetShaderParameter("albedo_tex", tex);
            m.SetShaderParameter("use_tex", true);
        }
        // The hard pieces may shine.
        if (nm.Contains("cap") || nm.Contains("helmet") || nm.Contains("shoe") || nm.Contains("bat"))
            m.SetShaderParameter("gloss", 0.35f);
        // Cloth with its own image keeps its folds.
        if (tex != null && (nm == "jersey" || nm == "jerseysleeves" || nm == "pants" || nm == "undersleeve"))
            m.SetShaderParameter("use_folds", true);
        // Exact-name cases. The helmet case replaces the 0.35 gloss set above with 0.3, and
        // undersleeve enables zones without loading a zones texture.
        switch (nm)
        {
            case "jersey":
                m.SetShaderParameter("use_zones", true);
                m.SetShaderParameter("zones_tex", Zone("Jersey"));
                m.SetShaderParameter("brightness", 0.8f);
                m.SetShaderParameter("use_digits", true);
                m.SetShaderParameter("digits_tex", Digits);
                m.SetShaderParameter("num_rect", NumRect);
                m.SetShaderParameter("mark_rect", WmRect);
                m.SetShaderParameter("rect_aspect", WmRectAspect);
                break;
            case "jerseysleeves":
                m.SetShaderParameter("use_zones", true);
                m.SetShaderParameter("zones_tex", Zone("JerseySleeves"));
                break;
            case "pants":
                m.SetShaderParameter("use_zones", true);
                m.SetShaderParameter("zones_tex", Zone("Pants"));
                break;
            case "undersleeve":
                m.SetShaderParameter("use_zones", true);
                break;
            case "helmet":
                m.SetShaderParameter("use_key", true);
                m.SetShaderParameter("key_col", HelmetKey);
                m.SetShaderParameter("key_rect", HelmetMark);
                m.SetShaderParameter("gloss", 0.3f);
                m.SetShaderParameter("gloss_size", 0.965f);
                break;
            case "cap":
                m.SetShaderParameter("use_key", true);
                m.SetShaderParameter("key_col", CapKey);
                m.SetShaderParameter("key_rect", CapMarkRect);
                m.SetShaderParameter("rect_aspect",
                    (CapMarkRect.Z - CapMarkRect.X) / (CapMarkRect.W - CapMarkRect.Y));
                break;
            case "skin":
                m.SetShaderParameter("rim_amount", 0.3f);
                m.SetShaderParameter("tone_soft", 0.14f);
                m.SetShaderParameter("hi_edge", 0.5f);
                m.SetShaderParameter("mid_level", 0.8f);
                m.SetShaderParameter("tone_edge", 0f);
                m.SetShaderParameter("tag", 0.31f);
                m.SetShaderParameter("grain", 0.015f);
                m.SetShaderParameter("sh_lo", 0.12f);
                m.SetShaderParameter("sh_hi", 0.88f);
                break;
            case "eye":
                m.SetShaderParameter("tag", 0.31f);
                m.SetShaderParameter("tone_edge", -0.6f);
                m.SetShaderParameter("hi_edge", -0.4f);
                m.SetShaderParameter("brightness", 1.15f);
                m.SetShaderParameter("rim_amount", 0f);
                m.SetShaderParameter("grain", 0f);
                break;
        }
        return m;
    }

    private Texture2D Zone(string piece)
        => GD.Load<Texture2D>($"res://assets/players3d/tex/{_zones}_{piece}_zones.png");

    private void P(string zone, string key, Variant v)
    {
        if (_m.TryGetValue(zone, out var m)) m.SetShaderParameter(key, v);
    }

    private static readonly Color HelmetKey = Color.Color8(0xC8, 0x10, 0x2E);
    private static readonly Color CapKey = Color.Color8(0x2A, 0x5B, 0xC4);
    private static readonly Vector4 HelmetMark = new(0.41992188f, 0.703125f, 0.5800781f, 0.7734375f);
    public static readonly Vector4 CapMarkRect = new(0.4296875f, 0.328125f, 0.5703125f, 0.5957031f);
    private static readonly Color Cream = Color.FromHtml("#F4F1EA");

    private const float WmRectAspect = 2.5542858f;

    /// <summary>
    /// Splits a jersey number into tens and units, with -1 meaning no digit: "23" gives (2, 3), "7"
    /// gives (-1, 7), "123" wraps modulo 100 to (2, 3), and null, empty, non-numeric or negative
    /// input gives (-1, -1).
    /// </summary>
    private static Vector2 Digits2(string num)
    {
        if (string.IsNullOrEmpty(num) || !int.TryParse(num, out var n) || n < 0) return new Vector2(-1, -1);
        n %= 100;
        return n >= 10 ? new Vector2(n / 10, n % 10) : new Vector2(-1, n);
    }

    /// <summary>Apply the team's colours and the kit to the shared materials in place.</summary>
    public void Apply(FigTeam t, FigKit k, bool mirror, bool home)
    {
        // One printed colour per face: the sleeve where it reads against the body, cream otherwise.
        var sleeveRead = Contrast(t.Sleeve, t.Body) > 1.4f ? t.Sleeve : Cream;   // letters on the shirt
        // Away pants stripes use the body colour when it stands out from the pants and cream
        // otherwise; home uses the shirt-letter choice.
        var readColor = home ? sleeveRead
            : Contrast(t.Body, t.Pants) > 1.4f ? t.Body : Cream;
        // The belt takes the darker of cap and sleeve.
        var band = t.Cap.Luminance < t.Sleeve.Luminance ? t.Cap : t.Sleeve;
        // Each P call does nothing when For never created that zone, so Apply has to run after the
        // figures using this kit are built.
        P("jersey", "z_base", t.Body);
        P("jersey", "z_trim", sleeveRead);
        P("jersey", "z_num", t.Num);
        P("jersey", "z_num_line", t.NumLine);
        // use_mark is written every time, so a team without a wordmark turns off a mark left by an
        // earlier Apply.
        P("jersey", "use_mark", t.Wordmark != null);
        if (t.Wordmark != null)
        {
            P("jersey", "mark_tex", t.Wordmark);
            P("jersey", "mark_aspect", (float)t.Wordmark.GetWidth() / t.Wordmark.GetHeight());
        }
        P("jersey", "num_digits", Digits2(k?.Num));
        P("jersey", "mark_mirror", mirror);
        P("jerseysleeves", "z_base", t.Sleeve);
        P("jerseysleeves", "z_trim", sleeveRead);
        P("undersleeve", "z_base", t.Sleeve);
        P("pants", "z_base", t.Pants);
        P("pants", "z_stripe", readColor);
        // Socks, belt and capbrim get no zone setup in Make, so they are coloured through plain
        // albedo.
        P("socks", "albedo", t.Sleeve);
        P("belt", "albedo", band);
        P("helmet", "z_base", t.Cap);
        P("helmet", "mark_mirror", mirror);
        P("cap", "z_base", t.Cap);
        P("capbrim", "albedo", t.Cap);
        P("cap", "mark_mirror", mirror);
        P("cap", "use_mark", t.CapMark != null);
        if (t.CapMark != null)
        {
            P("cap", "mark_tex", t.CapMark);
            P("cap", "mark_aspect", (float)t.CapMark.GetWidth() / t.CapMark.GetHeight());
        }
        // With a kit, every skin material this kit holds takes the kit's tone; with a null kit,
        // the skins keep their current colour.
        if (k != null) SetSkin(-1, k.Skin);
    }

    /// <summary>Set a skin tone: on one owner's skin, or with a negative owner on every skin.</summary>
    public void SetSkin(int i, int tone)
    {
        // Out-of-range tones clamp to the ends of FigKit.Skins, so 99 takes the last entry and -3
        // the first. A non-negative owner that has no material of its own is ignored.
        var c = FigKit.Skins[Math.Clamp(tone, 0, FigKit.Skins.Length - 1)];
        if (i < 0)
        {
            foreach (var s in _skins.Values) s.SetShaderParameter("albedo", c);
            if (_m.TryGetValue("skin", out var shared)) shared.SetShaderParameter("albedo", c);
        }
        else if (_skins.TryGetValue(i, out var own))
            own.SetShaderParameter("albedo", c);
    }

    /// <summary>The contrast ratio of two colours' luminances.</summary>
    private static float Contrast(Color a, Color b)
    {
        // Adds 0.05 to each luminance and divides larger by smaller, so the ratio is at least 1:
        // luminances 0.2 and 0.3 give 0.35 / 0.25 = 1.4, which the > 1.4 tests in Apply still
        // reject.
        var ax = a.Luminance + 0.05f;
        var bx = b.Luminance + 0.05f;
        return Math.Max(ax, bx) / Math.Min(ax, bx);
    }

    /// <summary>
    /// Every material this kit has made: the shared table followed by the per-owner skins.
    /// </summary>
    public IEnumerable<ShaderMaterial> All => _m.Values.Concat(_skins.Values);
}
