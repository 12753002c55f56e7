using System;
using System.Collections.Generic;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Helpers genéricos de dibujo para Calendario (fuentes con interletra,
/// cajas, medición/truncado, marcas, logo y silueta).
/// </summary>
internal static class CalDraw
{
    // Tokens de color (mismo significado que Components).
    public static readonly Color Ink = Palette.Ink;
    public static readonly Color Ink2 = Color.FromHtml("#2C3658");
    public static readonly Color Card = Palette.Card;
    public static readonly Color Row = Palette.RowAlt;
    public static readonly Color PaperD = Palette.PaperDark;
    public static readonly Color Red = Palette.Red;
    public static readonly Color Green = Palette.Green;
    public static readonly Color Ochre = Color.FromHtml("#B07A1E");
    public static readonly Color Bien = Color.FromHtml("#4E7A3A"); // forma verde “en seguida/resuelta”
    public static readonly Color Gold2 = Color.FromHtml("#E2B54A");
    public static readonly Color Dim = Color.FromHtml("#A39DB0");
    public static readonly Color Rule = new Color(0.11f, 0.14f, 0.25f, 0.16f);
    public static readonly Color Clear = new Color(0, 0, 0, 0);

    // Fuentes: mapa directo sobre los tokens.
    public static Font BC8 => Fonts.Display;   // display
    public static Font BC7 => Fonts.DisplayBold; // display w7
    public static Font B6 => Fonts.BodySemi;     // cuerpo 600
    public static Font B5 => Fonts.Body;         // cuerpo 500
    public static Font M6 => Fonts.MonoSemi;     // mono 600

    /// <summary>Interletra: fuente con espaciado de <paramref name="px"/> (1 si no se da).
    /// px≤0 ⇒ misma fuente sin espaciado.</summary>
    public static Font Sp(Font f, int px = 1)
        => px <= 0 ? f : Fonts.Spaced(f, px);

    // ═══ Cajas ══════════════════════════════════════════════════════════════════
    private static readonly Dictionary<(Color bg, Color border, int bw, int radius, int corners), StyleBoxFlat> Boxes = new();

    /// <summary>
    /// Style boxes are cached per (bg, border, bw, radius, corners), so each call with the same
    /// arguments returns the same shared instance; callers must not mutate the result or every user
    /// of that key changes.
    /// </summary>
    public static StyleBoxFlat Flat(Color bg, Color border, int bw, int radius, int corners = 0)
    {
        var key = (bg, border, bw, radius, corners);
        if (Boxes.TryGetValue(key, out var s)) return s;
        s = new StyleBoxFlat { BgColor = bg, BorderColor = border, AntiAliasing = true };
        s.SetBorderWidthAll(bw);
        // corners == 1 rounds only the top corners (used by Tab so the tab sits flat on the
        // content below); any other value rounds all four.
        if (corners == 1) { s.CornerRadiusTopLeft = radius; s.CornerRadiusTopRight = radius; }
        else s.SetCornerRadiusAll(radius);
        Boxes[key] = s;
        return s;
    }

    /// <summary>Sombra dura (x+shadow,y+shadow, ink) + caja relleno/borde.</summary>
    public static void Box(CanvasItem ci, Rect2 r, Color bg, Color border, int bw = 3, int radius = 6, float shadow = 4f)
    {
        // The shadow is the same box shape filled with Ink and offset by shadow px down and right;
        // it is drawn first so the real box covers it, leaving only the offset edge visible.
        if (shadow > 0) ci.DrawStyleBox(Flat(Ink, Ink, 0, radius, 0), new Rect2(r.Position + new Vector2(shadow, shadow), r.Size));
        ci.DrawStyleBox(Flat(bg, border, bw, radius), r);
    }

    /// <summary>Texto centrado verticalmente en la línea [top, top+lineH], con la línea base
    /// calculada a partir de ascendente y descendente y redondeada al píxel.</summary>
    public static void Text(CanvasItem ci, Font f, int size, string s, float x, float top, float lineH,
        Color c, HorizontalAlignment al = HorizontalAlignment.Left, float width = -1f)
    {
        // Empty strings return early; a null string would throw here, so callers must pass ""
        // rather than null.
        if (s.Length == 0) return;
        float asc = f.GetAscent(size), desc = f.GetDescent(size);
        // Centres the glyph block (ascent + descent) in the line and rounds the baseline, e.g. top
        // 10, lineH 20, asc 12, desc 4 gives 10 + 2 + 12 = 24.
        float baseline = MathF.Round(top + (lineH - (asc + desc)) / 2f + asc);
        ci.DrawString(f, new Vector2(MathF.Round(x), baseline), s, al, width, size, c);
    }

    /// <summary>Ancho del texto.</summary>
    public static float W(Font f, int size, string s)
        => s.Length == 0 ? 0f : f.GetStringSize(s, HorizontalAlignment.Left, -1, size).X;

    /// <summary>Trunca con “…” si supera maxW.</summary>
    public static string Ellipsis(Font f, int size, string s, float maxW)
    {
        if (W(f, size, s) <= maxW) return s;
        // Stops at i = 2, so at least two characters are kept before "…"; if even that does not
        // fit, a bare "…" is returned, which may itself exceed maxW.
        for (var i = s.Length - 1; i > 1; i--)
        {
            // Trailing spaces are trimmed so the ellipsis never follows a blank.
            var c = s.Substring(0, i).TrimEnd() + "…";
            if (W(f, size, c) <= maxW) return c;
        }
        return "…";
    }

    /// <summary>Reduce el tamaño hasta caber; si no cabe ni a min, lo
    /// devuelve a min truncado con “…”.</summary>
    public static (string text, int size) Fit(Font f, int size, int min, string s, float maxW)
    {
        // Tries every size from size down to min inclusive; if min > size the loop never runs and
        // the text is truncated at min.
        for (var sz = size; sz >= min; sz--)
            if (W(f, sz, s) <= maxW) return (s, sz);
        return (Ellipsis(f, min, s, maxW), min);
    }

    /// <summary>Marca G/P verde/roja con letra en color tarjeta.</summary>
    public static void GP(CanvasItem ci, Rect2 r, bool win, int size)
    {
        ci.DrawStyleBox(Flat(win ? Green : Red, win ? Green : Red, 0, 3), r);
        Text(ci, BC8, size, win ? "G" : "P", r.Position.X, r.Position.Y + 1, r.Size.Y, Card, HorizontalAlignment.Center, r.Size.X);
    }

    /// <summary>Pestaña con padding 10px, alto 21 y esquinas superiores redondeadas;
    /// si alignRight, borde derecho en <paramref name="x"/>. Devuelve el ancho.</summary>
    public static float Tab(CanvasItem ci, float x, float bottom, string text, Color bg, Color fg,
        Font f, int size, bool alignRight = false)
    {
        // 20 adds 10 px padding on each side; the text width is rounded up so the tab never clips
        // the text.
        float w = MathF.Ceiling(W(f, size, text)) + 20f;
        const float h = 21f;
        if (alignRight) x -= w;
        var r = new Rect2(x, bottom - h, w, h);
        ci.DrawStyleBox(Flat(bg, bg, 0, 4, 1), r);
        // Text line is 17 px starting 3 px below the tab top, leaving 1 px below it inside the 21
        // px height.
        Text(ci, f, size, text, x + 10, r.Position.Y + 3, 17, fg);
        return w;
    }

    // ═══ Logo ══════════════════════════════════════════════════════════════════
    /// <summary>Logo ajustado a la caja, con alpha opcional para estados
    /// sin partido. ax=0.5 centra; ax=0 ancla a la izquierda.</summary>
    public static void Logo(CanvasItem ci, Texture2D tex, Rect2 box, float alpha = 1f, float ax = 0.5f)
    {
        if (tex == null) return;
        var r = Art.FitRect(tex, box, 0f, ax, 0.5f);
        // Only alpha below 1 passes a modulate colour; at full opacity null is passed so no tint
        // is applied.
        Art.DrawLogo(ci, tex, r, alpha < 1f ? new Color(1, 1, 1, alpha) : null);
    }

    /// <summary>Línea horizontal.</summary>
    public static void HLine(CanvasItem ci, float x0, float x1, float y, Color c, float w = 1f)
    {
        ci.DrawLine(new Vector2(x0, y), new Vector2(x1, y), c, w);
    }

    /// <summary>Cabeza de la silueta (contorno elíptico) en la caja.</summary>
    public static Vector2[] Silhouette(Rect2 box)
    {
        // Scale maps a 100-unit design width onto 88% of the box width, centred horizontally; e.g.
        // box width 50 gives s = 0.44 and a 44 px figure.
        float s = box.Size.X * 0.88f / 100f;
        float x0 = box.Position.X + (box.Size.X - 100f * s) / 2f;
        // The figure is 110 design units tall and anchored to the box bottom, so a short box lets
        // the head rise above its top.
        float by = box.End.Y - 110f * s;
        var head = new List<Vector2>();
        for (var i = 0; i < 24; i++)
        {
            float t = i / 24f * MathF.Tau;
            head.Add(new Vector2(x0 + (50f + 21f * MathF.Cos(t)) * s,
                by + (43.5f + 25.5f * MathF.Sin(t)) * s));
        }
        return head.ToArray();
    }

    /// <summary>Hombros de la silueta (arco superior + base).</summary>
    public static Vector2[] Shoulders(Rect2 box)
    {
        float s = box.Size.X * 0.88f / 100f;
        float x0 = box.Position.X + (box.Size.X - 100f * s) / 2f;
        float by = box.End.Y - 110f * s;
        var pts = new List<Vector2> { new(x0 + 8 * s, by + 110 * s) };
        for (var i = 1; i < 12; i++)
        {
            // Angles run from π to 2π, the upper half of the ellipse, so the arc bulges upward
            // from the base line at by + 110·s.
            float t = MathF.PI + i / 12f * MathF.PI;
            pts.Add(new Vector2(x0 + (50f + 42f * MathF.Cos(t)) * s,
                by + (110f + 33.5f * MathF.Sin(t)) * s));
        }
        pts.Add(new Vector2(x0 + 92 * s, by + 110 * s));
        return pts.ToArray();
    }

    // ═══ Ease/mix ══════════════════════════════════════════════════════════════
    public static float Ease(float t) => PosterFocus.Crisp(t);
    /// <summary>
    /// t is clamped to [0, 1] so out-of-range progress never extrapolates past either colour.
    /// </summary>
    public static Color Mix(Color a, Color b, float t) => a.Lerp(b, Math.Clamp(t, 0f, 1f));

}
