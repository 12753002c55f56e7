using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Shared poster-mount vocabulary (palette + ink-styled drawing helpers).
/// </summary>
internal static class SimInk
{
    /// <summary>
    /// Lo is never read in this file.
    /// </summary>
    public const float Lo = 0.48f;

    // ---- Palette extras --------------------
    public static readonly Color Gold2 = Color.FromHtml("#E2B54A");       // shadow accent
    public static readonly Color OnInkDim = Color.FromHtml("#9FA5BE");
    public static readonly Color Rule = new Color(0.11f, 0.14f, 0.25f, 0.13f);
    public static readonly Color PendLine = new Color(0.945f, 0.902f, 0.812f, 0.42f);
    public static readonly Color PendLineMine = new Color(0.945f, 0.902f, 0.812f, 0.5f);
    public static readonly Color RedWash = new Color(0.659f, 0.196f, 0.251f, 0.22f);
    public static readonly Color Dim = new Color(0.11f, 0.14f, 0.25f, 0.58f);

    /// <summary>Padding-0 flat box: fill + optional border + corner radius.</summary>
    private static StyleBoxFlat Box(Color bg, Color? border, int bw, int r)
    {
        var s = new StyleBoxFlat { BgColor = bg, AntiAliasing = true };
        s.SetCornerRadiusAll(r);
        // With no border colour the width is ignored and stays zero, so only the fill is drawn.
        if (border is { } c) { s.BorderColor = c; s.SetBorderWidthAll(bw); }
        return s;
    }

    public static readonly StyleBoxFlat Card = Box(Palette.Card, Palette.Ink, 2, 5);
    public static readonly StyleBoxFlat CardBig = Box(Palette.Card, Palette.Ink, 2, 6);
    /// <summary>
    /// Shadow blocks reuse the card radii (5 and 6), so a shadow drawn at an offset keeps the
    /// card's outline.
    /// </summary>
    public static readonly StyleBoxFlat Shadow = Box(Gold2, null, 0, 5);                // hard offset block
    public static readonly StyleBoxFlat ShadowBig = Box(Gold2, null, 0, 6);
    public static readonly StyleBoxFlat TabRed = Box(Palette.Red, Palette.Ink, 2, 3);
    public static readonly StyleBoxFlat Edge = Box(Palette.PaperDark, null, 0, 3);
    public static readonly StyleBoxFlat Win = Box(Palette.Green, null, 0, 3);
    public static readonly StyleBoxFlat Loss = Box(Palette.Red, null, 0, 3);
    public static readonly StyleBoxFlat SegDone = Box(Palette.Card, Palette.Ink, 2, 4);
    public static readonly StyleBoxFlat SegNow = Box(RedWash, Palette.Red, 2, 4);

    /// <summary>Baseline Y that key-centres <paramref name="f"/> at <paramref name="cy"/>
    /// (ascent/descent key-centre).</summary>
    public static float Base(Font f, int size, float cy)
        => cy + (f.GetAscent(size) - f.GetDescent(size)) / 2f;

    /// <summary>Single DrawString, vertically centred on <paramref name="cy"/>; width ≤ 0 draws unbounded.</summary>
    public static void Text(CanvasItem ci, Font f, int size, float x, float cy, string s, Color c,
        float width = -1, HorizontalAlignment a = HorizontalAlignment.Left)
        => ci.DrawString(f, new Vector2(x, Base(f, size, cy)), s,
            a, width, size, c,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);

    /// <summary>Advance width of <paramref name="s"/>.</summary>
    public static float Width(Font f, int size, string s)
        => f.GetStringSize(s, HorizontalAlignment.Left, -1, size,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;

    /// <summary>Aspect-correct team logo inscribed in <paramref name="box"/>.
    /// <paramref name="ax"/> biases the fit horizontally (0 = left, 1 = right).</summary>
    public static void Logo(CanvasItem ci, Texture2D tex, Rect2 box, float alpha = 1f,
        float ax = 0f)
    {
        if (tex == null) return;
        // The 0.5 vertical anchor centres the logo vertically while ax picks the horizontal slide;
        // MaxValue puts no upper bound on the fitted size.
        Art.DrawLogo(ci, tex, Art.FitRect(tex, box, 0f, ax, 0.5f, float.MaxValue),
            new Color(1, 1, 1, alpha));
    }

    /// <summary>A team logo by abbr, CACHE-ONLY: returns the texture if its logo path is
    /// already loaded, else null (the caller draws its own fallback). Never triggers a
    /// synchronous load.</summary>
    public static Texture2D CachedLogo(string abbr)
        => Art.IsLoaded(Art.LogoPath(abbr)) ? Art.Logo(abbr) : null;

    /// <summary>Dashed frame around <paramref name="r"/> (the inactive series box).</summary>
    public static void Dashed(CanvasItem ci, Rect2 r, Color c, float w = 2f)
    {
        // Corners go clockwise from top-left, so each edge's dash pattern starts at the corner
        // where the previous edge ended.
        Vector2 tl = r.Position, tr = r.Position + new Vector2(r.Size.X, 0), br = r.End, bl = r.Position + new Vector2(0, r.Size.Y);
        ci.DrawDashedLine(tl, tr, c, w, 6f);
        ci.DrawDashedLine(tr, br, c, w, 6f);
        ci.DrawDashedLine(br, bl, c, w, 6f);
        ci.DrawDashedLine(bl, tl, c, w, 6f);
    }

    /// <summary>The lifted red phase tab.</summary>
    public static float Tab(CanvasItem ci, float x, float y, string s, int size, float w, float h)
    {
        ci.DrawStyleBox(TabRed, new Rect2(x, y, w, h));
        // The label spans the full tab width and is centred, so w must be wide enough for the text
        // at this size.
        Text(ci, Fonts.Display, size, x, y + h / 2f, s, Palette.Card, w, HorizontalAlignment.Center);
        // Returning w lets callers lay tabs out in a row by adding the returned widths.
        return w;
    }

    /// <summary>A GAMES-PLAYED dot: green = won, red = lost. <paramref name="s"/>
    /// is the dot side in px.</summary>
    public static void Gp(CanvasItem ci, float x, float cy, bool won, float s = 20f)
    {
        // The dot is a square centred on cy; with the default s of 20 it spans cy - 10 to cy + 10.
        ci.DrawStyleBox(won ? Win : Loss, new Rect2(x, cy - s / 2, s, s));
        // Glyph size is 65% of the side and truncated, so the default 20 px dot uses size 13.
        Text(ci, Fonts.Display, (int)(s * 0.65f), x, cy, won ? "G" : "P", Palette.Card, s, HorizontalAlignment.Center);
    }

    /// <summary>Snappy ease, shared with the poster focus.</summary>
    public static float Ease(float t) => PosterFocus.Crisp(t);
}
