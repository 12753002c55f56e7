using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

// Fuentes de la skin: una condensada de cartel (Barlow Condensed) para
// marcadores y datos; el resto del texto en Barlow; los números de tabla van
// en IBM Plex Mono. Se cargan del resource; si falta alguno se carga el TTF
// directo de disco.
public static class Fonts
{
    /// <summary>
    /// Keyed by file name; a font that failed to load caches the fallback too, so it is not
    /// retried.
    /// </summary>
    static readonly Dictionary<string, Font> Cache = [];

    static Font Load(string file)
    {
        if (Cache.TryGetValue(file, out var cached))
        {
            return cached;
        }
        string res = "res://assets/fonts/" + file;
        Font f;
        if (ResourceLoader.Exists(res))
        {
            f = GD.Load<FontFile>(res);
        }
        else
        {
            // sin recurso importado, la fuente se lee de disco; si tampoco
            // está, queda la de reserva del tema
            var dynFont = new FontFile();
            f = dynFont.LoadDynamicFont(ProjectSettings.GlobalizePath(res)) == Error.Ok ? dynFont : ThemeDB.FallbackFont;
        }
        // The cache is never cleared, so each font file is read at most once per run.
        Cache[file] = f;
        return f;
    }

    // qué glifos rasterizó cada fuente y cuánto pesa en VRAM
    public static List<(string font, int sizes, int textures, double vramMB, string list)> DebugGlyphs()
    {
        var rows = new List<(string, int, int, double, string)>();
        foreach (var (file, f) in Cache)
        {
            // Only FontFile entries hold glyph caches; the theme fallback may be another Font type
            // and is skipped.
            if (f is not FontFile ff)
            {
                continue;
            }
            int sizes = 0, textures = 0;
            double vram = 0;
            var keys = new List<string>();
            for (int i = 0; i < ff.GetCacheCount(); i++)
            {
                foreach (var sz in ff.GetSizeCacheList(i))
                {
                    sizes++;
                    // A size vector with Y > 0 carries an outline size, printed as "size/outline".
                    keys.Add(sz.Y > 0 ? $"{sz.X}/{sz.Y}" : $"{sz.X}");
                    int n = ff.GetTextureCount(i, sz);
                    textures += n;
                    for (int j = 0; j < n; j++)
                    {
                        var img = ff.GetTextureImage(i, sz, j);
                        if (img != null)
                        {
                            // Two bytes per pixel for La8, four for any other format; e.g. a
                            // 256x256 La8 texture counts 0.125 MB.
                            vram += (double)img.GetWidth() * img.GetHeight() * (img.GetFormat() == Image.Format.La8 ? 2 : 4) / 1048576.0;
                        }
                    }
                }
            }
            rows.Add((file, sizes, textures, vram, string.Join(" ", keys)));
        }
        return rows;
    }

    // Los tamaños rasterizados como claves «fuente:tamaño»
    public static void DebugSizeKeys(HashSet<string> into)
    {
        foreach (var (file, f) in Cache)
        {
            if (f is not FontFile ff)
            {
                continue;
            }
            for (int i = 0; i < ff.GetCacheCount(); i++)
            {
                foreach (var sz in ff.GetSizeCacheList(i))
                {
                    // Example key: "Barlow-Regular:16", or "Barlow-Regular:16/2" with an outline.
                    into.Add($"{file.Replace(".ttf", "")}:{sz.X}{(sz.Y > 0 ? "/" + sz.Y : "")}");
                }
            }
        }
    }

    public static Font Display => Load("BarlowCondensed-ExtraBold.ttf");
    public static Font DisplayBold => Load("BarlowCondensed-Bold.ttf");
    public static Font Body => Load("Barlow-Regular.ttf");
    public static Font BodySemi => Load("Barlow-SemiBold.ttf");
    public static Font BodyBold => Load("Barlow-Bold.ttf");
    public static Font Mono => Load("IBMPlexMono-Regular.ttf");
    public static Font MonoSemi => Load("IBMPlexMono-SemiBold.ttf");

    static readonly Dictionary<(Font, int), Font> SpacedCache = [];

    // Tracking de letra: el wrapper vive en un caché por (fuente, tracking); sin tracking dado, 1 px
    public static Font Spaced(Font f, int px = 1)
    {
        // Reusing one wrapper per (font, tracking) pair means repeated calls never build a new
        // FontVariation.
        if (SpacedCache.TryGetValue((f, px), out var existing))
        {
            return existing;
        }
        var variation = new FontVariation { BaseFont = f };
        variation.SetSpacing(TextServer.SpacingType.Glyph, px);
        SpacedCache[(f, px)] = variation;
        return variation;
    }
}
