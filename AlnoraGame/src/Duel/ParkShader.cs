/*
 * Builds, for one stadium, everything a single park shader needs to draw it and fills a
 * ShaderMaterial with it. Build reads the stadium geometry and style and fills a uniform
 * dictionary. It then packs rays, objects, landmarks and per-tile object lists into small RGBA8
 * byte textures, with positions scaled into 0..1 over the same world box. Material loads the logo,
 * wordmark, decal and slogan artwork, calls Build and converts each uniform to a Variant. SetHour
 * can later switch lighting on an existing material. All random placement comes from one seeded
 * generator, so each park comes out the same every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// The GPU park. One shader draws the whole park: seats, walls, field, towers, objects, landmarks,
/// decals and slogans. This class packs everything that shader needs for one stadium into a
/// uniform dictionary and a handful of small data textures (rays, objects, landmarks, tiles).
public static class ParkShader
{
    /// <summary>
    /// Shadow offset cast by an object 10 units tall, rotated into the park's frame by its bearing.
    /// Hour.Noche gives zero, Hour.Tarde a low sun (30°, length 10/tan30 ≈ 17.3), any other hour a
    /// high one (52°, ≈ 7.8). The vector points away from the sun, hence the added 180°.
    /// </summary>
    public static Vector2 SunFor(Hour h, float bearing)
    {
        if (h == Hour.Noche) return Vector2.Zero;
        float azimuth = h == Hour.Tarde ? 255f : 160f;
        float elevation = h == Hour.Tarde ? 30f : 52f;
        float len = 10f / Mathf.Tan(Mathf.DegToRad(elevation));
        float ang = Mathf.DegToRad(azimuth + 180f - bearing);
        return new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * len;
    }

    public static Vector2 SunFor(Hour h, string parkAbbr) => SunFor(h, ParkStyle.For(parkAbbr).Bearing);

    private static Shader? _shader;
    /// <summary>
    /// Loaded on first use and cached for every later material.
    /// </summary>
    public static Shader Shader => _shader ??= GD.Load<Shader>("res://assets/shaders/park.gdshader");

    // ── artwork files ──────────────────────────────────────────────────
    /// Decal atlas for a park, if one ships.
    public static string? DecalsPath(string abbr)
    {
        // Returns the path only when the resource exists, so callers can treat null as "no
        // decals".
        var p = $"res://assets/parks/decals/{abbr}.png";
        return ResourceLoader.Exists(p) ? p : null;
    }

    /// Slogan atlas for a park, if one ships.
    public static string? SlogansPath(string abbr)
    {
        var p = $"res://assets/parks/slogans/{abbr}.png";
        return ResourceLoader.Exists(p) ? p : null;
    }
    /// <summary>
    /// Slogan atlas: rows 128 px tall in a 4096-wide image, glyphs measured at 88 px, and at most
    /// four stands slogans per park.
    /// </summary>
    public const int SloganAtlasW = 4096, SloganAtlasRowH = 128, SloganAtlasEm = 88, MaxStandsSlogans = 4;
    public const float RowDepth = 0.85f; // radial ground one seat row claims
    public const int TilesX = 8, TilesY = 6; // screen-space tile grid — mirrors tiles_*/tile_cap in the shader
    public const int TileCap = 96;           // per-tile slot count; slot 0 holds the tile's object count
    public const float TowerH = 42f;

    /// What gets packed into the uniform dictionary. Separate from `Material` so that one can be
    /// built without a Godot image.
    public sealed record GpuPark(string Abbr, Dictionary<string, object> Uniforms, DataTex Rays, DataTex Objects,
        DataTex Landmarks, float[] LogoRect, string? Decals, int DecalCells, DataTex Tiles, string? Slogans);
    /// <summary>
    /// Raw RGBA8 pixels: Bytes must hold W × H × 4 entries.
    /// </summary>
    public sealed record DataTex(int W, int H, byte[] Bytes);

    /// <summary>
    /// Type codes by use below: 1 building box, 2 tree, 3 palm, 4 light tower. Ab holds half
    /// extents (box) or a radius in X; Param is a 0..1 random value.
    /// </summary>
    private sealed record Obj(int Type, Vector2 C, Vector2 Ab, float Rot, float Hgt, float Param, Color Col);

    // ── slogans ───────────────────────────────────────────────────────
    /// Four Vector4 per stands slogan: arc, (row centre, half depth, text scale, atlas row), ink colour
    /// with a has-background flag, background colour with emphasis.
    public static (Vector4[], int, int) SloganData(ParkGeometry g)
    {
        // Every stands slogan that passes the count check claims a slot in order. If it has no
        // stands arc, its four vectors stay zero but it still counts.
        var st = g.Style;
        var info = new Vector4[MaxStandsSlogans * 4];
        int count = 0;
        foreach (var s in st.Slogans)
        {
            if (s.Where != "stands") continue;
            if (count >= MaxStandsSlogans) break;
            int slot = count++;
            if (Ballpark.StandsArc(g, s) is not { } arc) continue;

            // Rays are 1.5° apart, so the arc's centre bearing picks the nearest ray: a bearing of
            // -30 wraps to 330 and maps to ray 220, modulo the ray count.
            int ray = (int)Mathf.Round(Mathf.PosMod(arc.Item3, 360f) / 1.5f) % g.RayB.Length;
            float depth = g.RayD[ray];
            float roof = g.RaySector[ray] >= 0 ? st.Stands[g.RaySector[ray]].Roof : 0f;
            float size = arc.Item5;
            float half = size * 0.75f;
            float mid = depth * 0.42f;
            // This fitting runs only when there is no roof, or when the default middle (42% of the
            // depth) lies outside the roofed back part of the stand. Example: depth 20 gives 3
            // levels of 6.67, mid 8.4 sits in level 1, lo 8.37, hi 13.33. A size 4 gives half
            // min(3, 2.48) = 2.48 and mid is clamped to 10.85.
            if (!(roof > 0.01f) || !(mid > depth * (1f - roof)))
            {
                // Keep the text inside one seat level, clear of the walkways and the roof.
                int levels = depth > 18f ? 3 : depth > 9f ? 2 : 1;
                float levelD = depth / levels;
                int lv = Math.Min(levels - 1, (int)(mid / levelD));
                float lo = lv * levelD + (lv > 0 ? 1.7f : 0.55f);
                float hi = (lv + 1) * levelD - (lv == levels - 1 ? 0.7f : 0f);
                if (roof > 0.01f) hi = Math.Min(hi, depth * (1f - roof) - 0.8f);
                half = Math.Min(half, (hi - lo) / 2f);
                mid = Math.Clamp(mid, lo + half, hi - half);
                // Snap to whole rows when at least three of them fit.
                float r0 = Mathf.Ceil((mid - half) / RowDepth - 0.001f) * RowDepth;
                float r1 = Mathf.Floor((mid + half) / RowDepth + 0.001f) * RowDepth;
                if (r1 - r0 >= 3f * RowDepth)
                {
                    mid = (r0 + r1) / 2f;
                    half = (r1 - r0) / 2f;
                }
                size = Math.Min(size, half * 2f * 0.8f);
            }

            var font = Fonts.Display;
            float textW = 0f;
            // Width is summed glyph by glyph at the atlas em size, then letter spacing is added
            // between glyphs.
            foreach (var ch in s.Text)
                textW += font.GetStringSize(ch.ToString(), fontSize: SloganAtlasEm).X;
            textW += s.Spacing * SloganAtlasEm * Math.Max(0, s.Text.Length - 1);
            // want is the text length in ems × 1.32 × size. room is 92% of arc.Item4 times
            // arc.Item2 in radians. When want exceeds room, fit scales the text down by room/want.
            float want = textW / SloganAtlasEm * 1.32f * size;
            float room = arc.Item4 * Mathf.DegToRad(arc.Item2) * 0.92f;
            float fit = want > room ? room / want : 1f;
            float scale = 1.32f * size * fit / SloganAtlasEm;

            var col = Color.FromHtml(s.Col);
            bool hasBg = !string.IsNullOrEmpty(s.Bg);
            var bg = hasBg ? Color.FromHtml(s.Bg) : col;
            info[slot * 4] = new Vector4(arc.Item1, arc.Item2, arc.Item3, arc.Item6);
            // The atlas row is the slot number, so atlas row order must follow the order of stands
            // slogans in the style.
            info[slot * 4 + 1] = new Vector4(mid, half, scale, slot);
            info[slot * 4 + 2] = new Vector4(col.R, col.G, col.B, hasBg ? 1f : 0f);
            info[slot * 4 + 3] = new Vector4(bg.R, bg.G, bg.B, Math.Clamp(s.Emphasis, 0f, 1f));
        }
        // The row count is at least 1, so the uniform is never zero.
        return (info, count, Math.Max(1, count));
    }

    /// Index of a decal among the park's decal-carrying landmarks, or -1.
    public static int DecalIndex(ParkStyle st, string name)
    {
        // Only landmarks with a decal advance the index, which makes it the cell number in the
        // decal atlas. A landmark whose decal name matches returns the first match.
        int idx = 0;
        foreach (var l in st.Landmarks)
        {
            if (string.IsNullOrEmpty(l.Decal)) continue;
            if (l.Decal == name) return idx;
            idx++;
        }
        return -1;
    }

    /// Every number and every small array the shader wants for one park, with no Godot image made.
    /// Deterministic: the seed comes from the stadium's abbreviation, so the same park is the same
    /// park every run.
    public static GpuPark Build(string abbr, float logoAspect, float wordmarkAspect)
    {
        var g = new ParkGeometry(StadiumData.For(abbr));
        var st = g.Style;
        // The seed uses only the first and last characters, e.g. "AB" gives 65×7919 + 66×31 =
        // 516781. unchecked lets the product wrap rather than throw.
        int seed = unchecked(abbr[0] * 7919 + abbr[^1] * 31);

        var u = new Dictionary<string, object>
        {
            ["world"] = new Vector4(-200f, -80f, 200f, 200f),
        };
        var fv = new Vector2[12];
        int n = Math.Min(fv.Length, g.FenceTh.Length);
        // Up to 12 fence points; unused slots repeat the last distance at bearing 45 so the array
        // is always full.
        for (int i = 0; i < fv.Length; i++) fv[i] = i < n ? new Vector2(g.FenceTh[i], g.FenceDist[i]) : new Vector2(45f, g.FenceDist[n - 1]);
        u["fence_v"] = fv;
        u["fence_n"] = n;

        var team = Art.Teams.TryGetValue(abbr, out var ta) ? ta : null;
        var paint = st.Team;
        u["paint"] = paint;
        u["shirt"] = team != null ? Color.FromHtml(team.Body) : paint;
        u["wall_col"] = st.Wall;
        // Fallback order: trim, explicit top, then the upper wall colour (or the wall) darkened by
        // 18%.
        u["wall_top"] = st.WallTrim ?? st.WallTop ?? (st.WallUpper?.Item1 ?? st.Wall).Darkened(0.18f);
        u["wall_cap"] = st.WallTrim.HasValue ? 0.5f : 0.78f;
        u["infield_path"] = st.InfieldPath;
        // A negative value means no base-path override.
        u["infield_bp"] = st.InfieldBasePaths is float bp ? bp * 0.5f : -1f;

        var secPos = new Vector2[4];
        var secCol = new Vector3[4];
        for (int i = 0; i < st.WallSections.Count; i++)
        {
            var (from, to, sc) = st.WallSections[i];
            secPos[i] = new Vector2(from, to);
            secCol[i] = new Vector3(sc.R, sc.G, sc.B);
        }
        u["wall_sec_n"] = st.WallSections.Count;
        u["wall_sec"] = secPos;
        u["wall_sec_c"] = secCol;

        var ow = st.OuterWall;
        u["has_owall"] = ow != null;
        u["owall"] = ow != null
            ? new Vector4(Math.Clamp(ow.Gap, 2f, 60f), Math.Clamp(ow.W, 0.3f, 3f), Math.Clamp(ow.H, 1f, 12f),
                ow.Merlons > 0f ? Math.Max(0.6f, ow.Merlons) : 0f)
            : new Vector4(15f, 0.8f, 4f, 0f);
        // An invalid or missing colour string falls back to the fixed default.
        u["owall_col"] = ow != null && Color.HtmlIsValid(ow.Col) ? Color.FromHtml(ow.Col) : Color.FromHtml("#B9C9D6");

        u["wall_up"] = st.WallUpper is { } up ? new Vector4(up.Item1.R, up.Item1.G, up.Item1.B, up.Item2) : Vector4.Zero;
        u["dugout_col"] = st.Dugout;
        u["arch"] = st.Arch;
        u["tower"] = st.Tower;
        u["seats"] = st.Seats;
        u["tower_kind"] = st.Towers switch { TowerKind.Pole => 1, TowerKind.Lattice => 2, _ => 0 };
        u["wear"] = ParkStyle.AutoWear(abbr);
        u["cf_ang"] = (float)g.Field.CfBearing;   // the outfield's own "out" — CF bearing
        u["seed"] = seed;                          // the variation noise — each park keeps its own grain
        u["wm_aspect"] = wordmarkAspect;
        u["apron"] = st.Apron;
        u["has_city"] = st.City != null;
        u["city_rot"] = Mathf.DegToRad(st.City?.Rot ?? 0f);
        u["city_gap"] = st.City?.Gap ?? 64f;
        u["city_fill"] = st.City?.Fill ?? 0.6f;

        // Distinct palette — up to 16 entries, anything past that folds to entry 0.
        var pal = new List<Color>();
        // Colours matching an existing entry approximately reuse its index. Indices must fit in a
        // 4-bit nibble, which is why there are 16 entries.
        int palIndex(Color c) { for (int k = 0; k < pal.Count; k++) if (pal[k].IsEqualApprox(c)) return k; if (pal.Count < 16) { pal.Add(c); return pal.Count - 1; } return 0; }

        // Rays must be built before the palette array is filled, because RaysData adds the palette
        // entries through palIndex.
        var rays = RaysData(g, palIndex);

        // Slots past the used count are filled with gray so the uniform always has 16 entries.
        var palette = new Vector3[16];
        for (int i = 0; i < 16; i++)
        {
            var c = i < pal.Count ? pal[i] : Colors.Gray;
            palette[i] = new Vector3(c.R, c.G, c.B);
        }
        u["palette"] = palette;

        // ObjectsData also fills the per-tower arrays, whose slot k matches tower object k.
        var (objects, nObj, nTow, tiles) = ObjectsData(g, st, seed, out var tInfo, out var tCol, out var tCol2, out var tLamp);
        u["object_count"] = nObj;
        u["tower_count"] = nTow;
        u["tower_info"] = tInfo;
        u["tower_c"] = tCol;
        u["tower_c2"] = tCol2;
        u["tower_lc"] = tLamp;

        var (landmarks, nLm) = LandmarksData(g, st);
        u["landmark_count"] = nLm;

        // Where the logo sits: 30 units tall, 60% of the way out to centre field.
        float sr = 30f, dx = sr * logoAspect;
        // Rectangle (x, y, width, height): e.g. logo aspect 1.5 gives width 45 at y = 0.6 ×
        // CenterField.
        var rect = new[] { 0f, g.CenterField * 0.6f, dx, sr };

        var decals = DecalsPath(abbr);
        // Counts decal-carrying landmarks the same way DecalIndex numbers them, so every index is
        // below this count.
        int cells = st.Landmarks.Count(l => !string.IsNullOrEmpty(l.Decal));
        u["decal_cells"] = Math.Max(1, cells);

        var (slog, slogCount, slogRows) = SloganData(g);
        u["slog"] = slog;
        u["slog_count"] = slogCount;
        u["slog_rows"] = slogRows;

        var gpu = new GpuPark(abbr, u, rays, objects, landmarks, rect, decals, cells, tiles, SlogansPath(abbr));
        return gpu;
    }

    /// `parkOwner` is the club whose stadium this is. Loads the team art, builds the park and hands
    /// every uniform and data texture to a fresh material.
    public static ShaderMaterial Material(Team parkOwner, Hour hour)
    {
        var abbr = parkOwner.Abbr;
        var logo = Art.LogoBig(abbr);
        var word = Art.Wordmark(abbr);
        // Missing art falls back to aspects 1 (logo) and 3 (wordmark).
        var gpu = Build(abbr, logo is null ? 1f : (float)logo.GetWidth() / logo.GetHeight(),
            word is null ? 3f : (float)word.GetWidth() / word.GetHeight());

        var m = new ShaderMaterial { Shader = Shader };
        // Uniform names must match the shader's; Variant turns a Color into a Vector3, dropping
        // alpha.
        foreach (var (name, v) in gpu.Uniforms) m.SetShaderParameter(name, Variant(v));
        m.SetShaderParameter("rays",       Tex(gpu.Rays));
        m.SetShaderParameter("objects",    Tex(gpu.Objects));
        m.SetShaderParameter("landmarks",  Tex(gpu.Landmarks));
        m.SetShaderParameter("tiles",      Tex(gpu.Tiles));
        m.SetShaderParameter("has_logo", logo != null);
        if (logo != null)
        {
            m.SetShaderParameter("logo", logo);
            // logo_rect is only set when a logo exists, matching has_logo.
            m.SetShaderParameter("logo_rect", new Vector4(gpu.LogoRect[0], gpu.LogoRect[1], gpu.LogoRect[2], gpu.LogoRect[3]));
        }
        m.SetShaderParameter("has_wordmark", word != null);
        if (word != null) m.SetShaderParameter("wordmark", word);
        var dt = gpu.Decals is null ? null : Art.Tex(gpu.Decals);
        m.SetShaderParameter("has_decals", dt != null);
        if (dt != null) m.SetShaderParameter("decals", dt);

        var st2 = gpu.Slogans is null ? null : Art.Tex(gpu.Slogans);
        m.SetShaderParameter("has_slogans", st2 != null);
        if (st2 != null) m.SetShaderParameter("slogans", st2);

        var sun = SunFor(hour, ParkStyle.For(abbr).Bearing);
        // night is 1 only for Noche and warm only for Tarde; any other hour sets both to 0.
        SetHour(m, hour == Hour.Noche ? 1f : 0f, hour == Hour.Tarde ? 1f : 0f, sun);
        return m;
    }

    /// What a uniform set needs to be one. The dictionary holds float, int, bool, Color, Vector2,
    /// Vector4 and arrays of them — all but Color are directly assignable to `Variant`.
    private static Variant Variant(object v) => v switch
    {
        float f => f, int i => i, bool b => b,
        Color c => new Vector3(c.R, c.G, c.B),
        Vector2 v2 => v2, Vector4 v4 => v4, float[] fa => fa, Vector2[] v2a => v2a,
        Vector3[] v3a => v3a, Vector4[] v4a => v4a,
        _ => throw new ArgumentException($"uniform {v.GetType()}"),
    };

    /// <summary>
    /// Raw byte layout without mipmaps; d.Bytes length must equal W × H × 4 or image creation
    /// fails.
    /// </summary>
    private static ImageTexture Tex(DataTex d) => ImageTexture.CreateFromImage(Image.CreateFromData(d.W, d.H, false, Image.Format.Rgba8, d.Bytes));

    // ── the hour ──────────────────────────────────────────────────────

    public static void SetHour(ShaderMaterial m, float night, float warm, Vector2 sun)
    {
        m.SetShaderParameter("night", night);
        m.SetShaderParameter("warm", warm);
        m.SetShaderParameter("sun", sun);
    }

    // ── data textures ─────────────────────────────────────────────────
    // 16-bit big-endian in two bytes, from a 0..1 value.
    static void Put16(byte[] d, int i, float v01)
    {
        // Example: 0.5 × 65535 = 32767.5 rounds to even, 32768, stored as bytes 0x80, 0x00. Values
        // outside 0..1 clamp.
        int v = Math.Clamp((int)Math.Round(v01 * 65535f), 0, 65535);
        d[i] = (byte)(v >> 8);
        d[i + 1] = (byte)(v & 255);
    }
    static byte B(float v01) => (byte)Math.Clamp((int)Math.Round(v01 * 255f), 0, 255);

    /// Five rows, one texel per ray: base radius + depth; the stand sector's roof, bench/fascia,
    /// roof colour + flags and second bench colour + split; facade glass and panel count; facade
    /// panel colour; the block silhouette (colour + count, width, stairs).
    static DataTex RaysData(ParkGeometry g, Func<Color, int> pal)
    {
        var nc = g.RayB.Length;
        // Five rows of nc texels, four bytes each; row r starts at byte nc × 4 × r.
        var d = new byte[nc * 5 * 4];
        var st = g.Style;
        for (int i = 0; i < nc; i++)
        {
            // Row 0: base radius and depth, each scaled over 0..400 into 16 bits.
            Put16(d, i * 4, g.RayB[i] / 400f);
            Put16(d, i * 4 + 2, g.RayD[i] / 400f);

            int wi = nc * 4 + i * 4;
            int si = g.RaySector[i];
            int fa = nc * 8 + i * 4, pc = nc * 12 + i * 4, bl = nc * 16 + i * 4;
            // Alpha 255 in the facade and block rows marks "none"; it is overwritten only when
            // that feature is present.
            d[fa + 3] = 255;
            d[pc + 3] = 255;
            d[bl + 3] = 255;
            if (si < 0) { d[wi] = 0; d[wi + 1] = 0; d[wi + 2] = 0; d[wi + 3] = 255; /* no stand */ }
            else
            {
                var o = st.Stands[si];
                // Bits: 1 Eye, 2 Solar, 4 the park-wide Seats, 8 Concrete; they share a byte with
                // the roof colour index in the high nibble.
                int flags = (o.Eye ? 1 : 0) | (o.Solar ? 2 : 0) | (st.Seats ? 4 : 0) | (o.Concrete ? 8 : 0);
                d[wi] = B(o.Roof);
                d[wi + 1] = (byte)(pal(o.Bench) * 16 + pal(o.Fascia));
                d[wi + 2] = (byte)(pal(o.RoofCol) * 16 + flags);
                // Split is clamped to 0..14, so pal×16 + split peaks at 254 and 255 stays free to
                // mean no second bench.
                d[wi + 3] = o.Bench2 is Color b2
                    ? (byte)(pal(b2) * 16 + Math.Clamp((int)Math.Round(o.Split * 14f), 0, 14))
                    : (byte)255;
                if (o.Facade is Color fg)
                {
                    d[fa] = B(fg.R); d[fa + 1] = B(fg.G); d[fa + 2] = B(fg.B);
                    // Panel count × 8 is clamped to 254 so a facade never reads as the 255 "no
                    // facade" marker.
                    d[fa + 3] = (byte)Math.Clamp((int)Math.Round(o.FacadePanels * 8f), 0, 254);
                    var fc = o.FacadePanelCol ?? fg.Darkened(0.25f);
                    d[pc] = B(fc.R); d[pc + 1] = B(fc.G); d[pc + 2] = B(fc.B);
                }
                if (o.BlockCol is Color bc)
                {
                    d[bl] = (byte)(pal(bc) * 16 + Math.Clamp(o.BlockN, 1, 15));
                    d[bl + 1] = B(o.BlockW);
                    // Stairs: 0 when absent, else palette index in the high nibble with 1 as a
                    // present flag.
                    d[bl + 2] = o.BlockStairs is Color bs ? (byte)(pal(bs) * 16 + 1) : (byte)0;
                    // Alpha 0 replaces the 255 default, marking the block silhouette as present.
                    d[bl + 3] = 0;
                }
            }
        }
        return new DataTex(nc, 5, d);
    }

    /// <summary>
    /// Bearing measured from +Y toward +X: Polar(90, 10) is (10, 0).
    /// </summary>
    public static Vector2 Polar(float th, float r)
    {
        float a = Mathf.DegToRad(th);
        return new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r;
    }

    // ── landmarks ─────────────────────────────────────────────────────

    public static int LandmarkType(string t) => t switch
    {
        "block" => 1, "watertower" => 2, "track" => 3, "pitch" => 4, "ballfield" => 5, "pool" => 6,
        "rail" => 7, "road" => 8, "flags" => 9, "monument" => 10, "ridge" => 11, "plaza" => 12, "yard" => 13,
        "fields" => 14, "river" => 15, _ => 0,
    };

    static (DataTex, int) LandmarksData(ParkGeometry g, ParkStyle st)
    {
        // Unknown types map to 0 and are dropped; at most 16 landmarks are kept, in style order.
        var picked = st.Landmarks.Where(l => LandmarkType(l.Type) > 0).Take(16).ToList();
        // Six texels (24 bytes) per landmark, with at least one entry so the texture is never
        // empty.
        var d = new byte[Math.Max(1, picked.Count) * 6 * 4];
        for (int i = 0; i < picked.Count; i++)
        {
            var l = picked[i];
            int k = i * 24;
            int type = LandmarkType(l.Type);
            Vector2 p;
            Vector2 a = Vector2.Zero;
            float w = l.W, h = l.D;
            float rot = Mathf.DegToRad(l.Th + l.Rot);
            // Types 7, 8 and 15 are placed by two end points instead of a bearing and distance.
            bool wide = type is 7 or 8 or 15;  // rail/road/river carry their own endpoints
            if (wide) { p = new Vector2(l.X1, l.Y1); a = new Vector2(l.X2, l.Y2); }
            else p = Polar(l.Th, l.R);
            if (type is 2 or 12) { w = l.Rad * 2f; h = l.Rad * 2f; }  // water tower and plaza are circles
            if (type == 5) { w = l.Size; h = l.Size; }
            if (type == 9) { w = 26f; h = 12f; }      // flags write no w/d
            if (type == 10) { w = 14f; h = 14f; }     // monument too

            // Bytes 0..7: centre over -200..200 and extents over 0..200, 16-bit each. For wide
            // kinds the second extent is l.W again.
            Put16(d, k, (p.X + 200f) / 400f); Put16(d, k + 2, (p.Y + 200f) / 400f);
            Put16(d, k + 4, w / 200f); Put16(d, k + 6, (wide ? l.W : h) / 200f);
            // Rotation as a fraction of a full turn in one byte, so about 1.4° per step.
            d[k + 8] = B(Mathf.PosMod(rot, Mathf.Tau) / Mathf.Tau);
            d[k + 9] = B(l.H / 100f);
            d[k + 10] = B(type / 16f);
            // 255 means no decal, otherwise the atlas cell from DecalIndex.
            d[k + 11] = (byte)(string.IsNullOrEmpty(l.Decal) ? 255 : Math.Max(0, DecalIndex(st, l.Decal)));

            // Default roof and face colours per landmark kind.
            var (bgd, fgd) = type switch
            {
                11 => ("#3F6B3A", "#B8B0A0"), // ridge
                12 => ("#D6CFC0", "#B5462E"), // plaza
                13 => ("#A6A29A", "#9EA4A8"), // yard
                14 => ("#4E7A3A", "#8E6A48"), // fields
                15 => ("#4F7F86", "#4F7F86"), // river
                _ => ("#A9A9A4", "#D8D2C4"),
            };
            // Roof colour falls back to Col, then the kind default. Face colour skips Col for
            // types 11 and up.
            var rf = Color.FromHtml(l.Roof ?? l.Col ?? bgd);
            var rfd = Color.FromHtml(l.Face ?? (type >= 11 ? null : l.Col) ?? fgd);
            d[k + 12] = B(rf.R); d[k + 13] = B(rf.G); d[k + 14] = B(rf.B); d[k + 15] = 255;
            d[k + 16] = B(rfd.R); d[k + 17] = B(rfd.G); d[k + 18] = B(rfd.B); d[k + 19] = 255;
            // Bytes 20..23: the second end point for wide kinds, otherwise window count, size × 10
            // and a face flag.
            if (wide)
            {
                Put16(d, k + 20, (a.X + 200f) / 400f); Put16(d, k + 22, (a.Y + 200f) / 400f);
            }
            else
            {
                d[k + 20] = (byte)Math.Clamp(l.N, 0, 255);                                 // windows
                d[k + 21] = (byte)Math.Clamp((int)Math.Round(l.Size * 10f), 0, 255);       // size
                d[k + 22] = string.IsNullOrEmpty(l.Face) ? (byte)0 : (byte)255;           // face flag
            }
        }
        return (new DataTex(Math.Max(1, picked.Count) * 6, 1, d), picked.Count);
    }

    // ── objects ───────────────────────────────────────────────────────

    /// The point the tower's lamp head sits over, pulled back toward the park by its lean.
    public static Vector2 TowerHead(Vector2 c, TowerSpec t, out float off)
    {
        // Direction from the stands origin outward. A lean capped at 40° moves the head back by 42
        // × sin(lean), e.g. 30° gives 21.
        var dir = (c - ParkGeometry.StandsO).Normalized();
        off = t.Lean > 0f ? TowerH * Mathf.Sin(Mathf.DegToRad(Math.Min(t.Lean, 40f))) : 0f;
        return c - dir * off;
    }

    /// Towers first (each also fills the tower battery arrays), then palms, cluster buildings and
    /// greenery, the city, scattered blocks, trees and palms. Packs up to 256 objects and builds the
    /// tile lists the shader walks.
    static (DataTex, int, int, DataTex) ObjectsData(ParkGeometry g, ParkStyle st, int seed,
        out Vector4[] tInfo, out Vector3[] tCol, out Vector3[] tCol2, out Vector3[] tLamp)
    {
        // One generator is shared by every placement below and by CityBlocks, in a fixed order.
        // Changing any draw or its order moves every later object for that seed.
        var rnd = new System.Random(seed);
        var list = new List<Obj>();
        int nRays = g.RayB.Length;
        tInfo = new Vector4[16];
        tCol = new Vector3[16];
        tCol2 = new Vector3[16];
        tLamp = new Vector3[16];
        var tOff = new float[16];

        foreach (var (c, t) in g.TowerPositions())
        {
            // Towers are added first and capped at 16, so list index k is also the slot in the
            // tower arrays and in tOff.
            if (list.Count >= 16) break;
            var dir = (c - ParkGeometry.StandsO).Normalized();
            var pole = TowerHead(c, t, out var off);
            int k = list.Count;
            list.Add(new Obj(4, pole, new Vector2(4.5f, 1.8f),
                Mathf.PosMod(Mathf.Atan2(dir.X, -dir.Y), Mathf.Tau), 30f, 0f, t.Col));
            int kind = t.Kind switch { TowerKind.Pole => 1, TowerKind.Lattice => 2, _ => 0 };
            // First two values are the offset from the lamp head back to the tower base; the last
            // is 1 when the tower has no lamps.
            tInfo[k] = new Vector4(c.X - pole.X, c.Y - pole.Y, kind, t.Lamps ? 0f : 1f);
            tCol[k] = new Vector3(t.Col.R, t.Col.G, t.Col.B);
            tCol2[k] = new Vector3(t.Col2.R, t.Col2.G, t.Col2.B);
            tLamp[k] = new Vector3(t.Rack.R, t.Rack.G, t.Rack.B);
            tOff[k] = off;
        }
        int nTow = list.Count;

        foreach (var l in st.Landmarks)
        {
            if (l.Type != "palm") continue;
            list.Add(new Obj(3, Polar(l.Th, l.R), new Vector2(2.9f, 0f), (float)rnd.NextDouble() * Mathf.Tau,
                16f, (float)rnd.NextDouble(), Colors.Black));
        }

        var grey = new[] { new Color(0.69f, 0.67f, 0.64f), new Color(0.59f, 0.57f, 0.55f),
            new Color(0.47f, 0.46f, 0.45f), new Color(0.77f, 0.73f, 0.66f), new Color(0.36f, 0.47f, 0.64f) };
        var brick = new[] { new Color(0.66f, 0.36f, 0.27f), new Color(0.72f, 0.45f, 0.33f),
            new Color(0.6f, 0.58f, 0.55f), new Color(0.78f, 0.74f, 0.66f) };
        foreach (var cluster in st.Clusters)
        {
            for (int i = 0; i < cluster.Count; i++)
            {
                // Each cluster member draws a point between its bearings. "blocks" and "houses"
                // become boxes with their own size ranges; any other cluster type becomes a tree.
                var pos = DistPointBehind(cluster.From, cluster.To, cluster.Near, cluster.Far, out var dir);
                switch (cluster.Type)
                {
                    case "blocks":
                        Box(pos, dir, 12f, 30f, 9f, 16f, 10f, 18f, grey);
                        continue;
                    case "houses":
                        Box(pos, dir, 6f, 12f, 6f, 10f, 3f, 5f, brick);
                        continue;
                }
                list.Add(new Obj(2, pos, new Vector2(3.5f + (float)rnd.NextDouble() * 4.5f, 0f), 0f, 12f,
                    0f, Greenery()));
            }
        }

        // The city grid goes after clusters and before scattered blocks, so its random draws fall
        // between theirs.
        if (st.City is { } city) CityBlocks(g, st, city, list, rnd, grey);

        for (int i = 0; i < st.CityBlocks; i++)
        {
            var pos = DistPointDist(10f, 46f, out var dir);
            Box(pos, dir, 10f, 32f, 8f, 22f, 8f, 30f, grey);
        }

        for (int i = 0; i < st.Trees; i++)
        {
            var pos = DistPointDist(3f, 40f, out _);
            list.Add(new Obj(2, pos, new Vector2(3f + (float)rnd.NextDouble() * 4.5f, 0f), 0f,
                12f, 0f, Greenery()));
        }

        for (int i = 0; i < st.Palms; i++)
        {
            var pos = DistPointDist(7f, 21f, out _);
            list.Add(new Obj(3, pos, new Vector2(2.4f + (float)rnd.NextDouble() * 1.4f, 0f),
                (float)rnd.NextDouble() * Mathf.Tau, 16f, (float)rnd.NextDouble(), Colors.Black));
        }

        // Tile entries store object indices as one byte, which limits packing to 256 objects;
        // anything past that is left out.
        int count = Math.Min(256, list.Count);
        // Four texels (16 bytes) per object, with at least four texels so the texture is never
        // empty.
        var d = new byte[Math.Max(4, count * 4) * 4];
        for (int n = 0; n < count; n++)
        {
            var o = list[n];
            int k = n * 16;
            Put16(d, k, (o.C.X + 200f) / 400f);
            Put16(d, k + 2, (o.C.Y + 200f) / 400f);
            Put16(d, k + 4, o.Ab.X / 100f); Put16(d, k + 6, o.Ab.Y / 100f);
            d[k + 8] = B(o.Rot / Mathf.Tau);
            // Heights are scaled over 0..40, so the 30-unit tower head fits and taller boxes clamp
            // to 1.
            d[k + 9] = B(o.Hgt / 40f);
            d[k + 10] = B(o.Type / 8f);
            d[k + 11] = B(o.Param);
            d[k + 12] = B(o.Col.R); d[k + 13] = B(o.Col.G); d[k + 14] = B(o.Col.B);
            d[k + 15] = 255;
        }

        // The tile cache — each tile's object list, built here rather than on the frame. Slot 0 of
        // a tile holds its count, so at most TileCap - 1 objects fit.
        float tileW = ParkGeometry.WorldW / (float)TilesX, tileH = ParkGeometry.WorldH / (float)TilesY;
        // Culling uses the low Tarde sun at bearing 0 (length ≈ 17.3, so sunR ≈ 18.3), the longest
        // shadow SunFor produces.
        var sun = SunFor(Hour.Tarde, 0f);
        float sunR = sun.Length() + 1f;
        var tiles = new byte[TilesX * TilesY * TileCap * 4];
        var counts = new int[TilesX * TilesY];
        for (int n = 0; n < count; n++)
        {
            var o = list[n];
            // Footprint radius by type; towers add their lean offset, which exists only for the
            // first 16 indices.
            float ext = o.Type switch
            {
                1 => o.Ab.Length() + 1f,
                4 => 6f + (n < 16 ? tOff[n] : 0f),
                3 => o.Ab.X + 1f,
                _ => o.Ab.X * 1.5f + 1f,
            };
            float shadow = o.Type switch
            {
                1 => sunR * o.Hgt / 10f,
                4 => sunR * 4.2f + 6f,
                3 => sunR * 1.6f,
                _ => sunR * 0.9f,
            };
            float x0 = o.C.X - ext - shadow, x1 = o.C.X + ext + shadow;
            float y0 = o.C.Y - ext - shadow, y1 = o.C.Y + ext + shadow;
            // The bounds are shifted by the world minimum (-200, -80) and clamped to the grid, so
            // objects off the grid still land in edge tiles.
            int tx0 = Math.Clamp((int)((x0 + 200f) / tileW), 0, TilesX - 1);
            int tx1 = Math.Clamp((int)((x1 + 200f) / tileW), 0, TilesX - 1);
            int ty0 = Math.Clamp((int)((y0 + 80f) / tileH), 0, TilesY - 1);
            int ty1 = Math.Clamp((int)((y1 + 80f) / tileH), 0, TilesY - 1);
            for (int ty = ty0; ty <= ty1; ty++)
                for (int tx = tx0; tx <= tx1; tx++)
                {
                    int t = ty * TilesX + tx;
                    // Slot 0 holds the count, so a tile keeps at most TileCap - 1 (95) objects.
                    // Later objects are dropped from full tiles.
                    if (counts[t] >= TileCap - 1) continue;
                    counts[t]++;
                    tiles[(t * TileCap + counts[t]) * 4] = (byte)n; // index into the objects texture
                }
        }
        // Counts are written into slot 0 only after all tiles are filled; 95 fits in one byte.
        for (int i = 0; i < counts.Length; i++) tiles[i * TileCap * 4] = (byte)counts[i];
        return (
            new DataTex(Math.Max(4, count * 4), 1, d),
            count,
            Math.Min(nTow, count),
            new DataTex(TileCap, TilesX * TilesY, tiles));

        // A point just outside the stands along a random ray.
        Vector2 DistPointDist(float near, float far, out Vector2 dir)
        {
            // Angle measured from +X as (cos, sin), the same convention CityBlocks uses for its
            // ray lookup. The point lands between near and far beyond the stand's outer edge plus
            // 2.5.
            var ri = rnd.Next(nRays);
            float th = Mathf.DegToRad(ri * 1.5f);
            dir = new Vector2(Mathf.Cos(th), Mathf.Sin(th));
            return ParkGeometry.StandsO + dir * (g.RayB[ri] + 2.5f + g.RayD[ri] + near + (float)rnd.NextDouble() * (far - near));
        }

        // A point behind the stands somewhere between two bearings.
        Vector2 DistPointBehind(float from, float to, float near, float far, out Vector2 dir)
        {
            float sweep = Mathf.PosMod(to - from, 360f);
            // Equal bearings are taken as a full circle rather than a zero-width sweep.
            if (sweep == 0) sweep = 360f;
            float th = from + (float)rnd.NextDouble() * sweep;
            var pos = g.BehindStands(th, near + (float)rnd.NextDouble() * (far - near));
            dir = (pos - ParkGeometry.StandsO).Normalized();
            return pos;
        }

        void Box(Vector2 c, Vector2 dir, float wMin, float wMax, float dMin, float dMax, float hMin, float hMax,
            Color[] pal)
        {
            var w = wMin + (float)rnd.NextDouble() * (wMax - wMin);
            var dd = dMin + (float)rnd.NextDouble() * (dMax - dMin);
            var h = hMin + (float)rnd.NextDouble() * (hMax - hMin);
            // Stores half extents and faces the box away from the stands origin; Param and the
            // palette colour are random draws.
            list.Add(new Obj(1, c, new Vector2(w / 2f, dd / 2f), Mathf.PosMod(Mathf.Atan2(dir.X, -dir.Y), Mathf.Tau),
                h, (float)rnd.NextDouble(), pal[rnd.Next(pal.Length)]));
        }

        // Random green: red 48..77, green 82..117, blue 40..59 out of 255.
        Color Greenery() => new((48 + rnd.Next(30)) / 255f, (82 + rnd.Next(36)) / 255f, (40 + rnd.Next(20)) / 255f);
    }

    /// The city behind the park: a rotated grid of cells, each either one or two buildings or, when
    /// thinned out, a patch of trees. Cells too close to the stands or to a landmark stay empty.
    static void CityBlocks(ParkGeometry g, ParkStyle st, ParkData.City city, List<Obj> list, System.Random rnd, Color[] roofs)
    {
        float a = Mathf.DegToRad(city.Rot), s = Mathf.Sin(a), c = Mathf.Cos(a);
        // Rotates a grid-local point by the city angle into world space.
        Vector2 map(Vector2 l) => new(l.X * c - l.Y * s, l.X * s + l.Y * c);
        float gap = city.Gap;
        // Landmarks placed by end points (rail, road, river) have no single centre and are
        // excluded from the keep-clear list.
        var parks = st.Landmarks.Select(l => l.Type is "rail" or "road" or "river" ? (Vector2?)null : Polar(l.Th, l.R))
            .Where(v => v != null).Select(v => v!.Value).ToList();
        int n = g.RayB.Length;
        // A 17 × 17 grid of cells centred on the origin in the rotated frame; only cells inside
        // the world box plus 0.4 of a cell are used.
        for (int i = -8; i <= 8; i++) for (int j = -8; j <= 8; j++)
        {
            var cell = new Vector2((i + .5f) * gap, (j + .5f) * gap);
            var c0 = map(cell);
            if (c0.X < -200 - gap * .4f || c0.X > 200 + gap * .4f || c0.Y < -80 - gap * .4f || c0.Y > 200 + gap * .4f) continue;
            var d = c0 - ParkGeometry.StandsO;
            int ri = (int)Mathf.Round(Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(d.Y, d.X)), 360f) / 1.5f) % n;
            // Cells must clear the stand's outer edge plus the apron (or 5 where the stand is 1
            // deep or less), with 0.72 of a cell as margin.
            float reach = g.RayB[ri] + 2.5f + g.RayD[ri] + (g.RayD[ri] > 1f ? st.Apron : 5f);
            if (d.Length() - gap * .72f < reach) continue;
            if (parks.Any(m => m.DistanceTo(c0) < gap * .75f)) continue;
            // With probability 1 - Fill a cell becomes three trees jittered up to a quarter cell
            // from its centre.
            if (rnd.NextDouble() > city.Fill)
            {
                // A thinned-out cell — a patch of trees instead.
                for (int t = 0; t < 3; t++) list.Add(new Obj(2, c0 + new Vector2((float)rnd.NextDouble() - .5f, (float)rnd.NextDouble() - .5f) * gap * .5f,
                    new Vector2(3 + (float)rnd.NextDouble() * 4, 0), 0f, 12f, 0f, new Color((48 + rnd.Next(30)) / 255f, (82 + rnd.Next(36)) / 255f, (40 + rnd.Next(20)) / 255f)));
            }
            else
            {
                // Example gap 64: side 50. Two buildings sit at ±12.5 along the cell's local x
                // with half width 11.5. One building gets a half width of 17.5..25. Half depth is
                // 13.75..25.
                float side = gap - 14;
                bool two = rnd.NextDouble() < .55;
                for (int k = 0; k < (two ? 2 : 1); k++)
                    list.Add(new Obj(1, map(cell + (two ? new Vector2((k == 0 ? -1 : 1) * (side / 4f), 0f) : Vector2.Zero)),
                        new Vector2((two ? side / 2 - 2 : side * (.7f + (float)rnd.NextDouble() * .3f)) / 2, side * (.55f + (float)rnd.NextDouble() * .45f) / 2),
                        Mathf.PosMod(a, Mathf.Tau),
                        city.HMin + (float)rnd.NextDouble() * (city.HMax - city.HMin), (float)rnd.NextDouble(),
                        roofs[rnd.Next(roofs.Length)]));
            }
        }
    }
}
