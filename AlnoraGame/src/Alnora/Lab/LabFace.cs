using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Lab;

/// The head's printed features.  [Face] names the portrait to use (or follows the
/// player), and the texture is that portrait's key/mask pair.  The colours underneath
/// are measured from the art: the head fill is the key's median skin, and a grade
/// pulls the figure's skin toward that median.
public static class LabFace
{
    /// <summary>
    /// The .gdshader the face material is built from; the uniform names set in Apply must match the
    /// ones declared there.
    /// </summary>
    public const string ShaderPath = "res://src/Lab/FigLab/shaders/lab_face.gdshader";

    /// Which portrait a head shows: the forced one, or the player's.
    public static string FaceName(FaceP f) => string.IsNullOrEmpty(f.ForceFace) ? Portrait.FaceFor(f.Player) : f.ForceFace;

    public static readonly Shader Shader = LabMats.FromFile(ShaderPath);
    public static string Info = "";

    /// <summary>
    /// Holds one entry per face name for the life of the process, so edits to a face's PNG or JSON
    /// files only show after a restart.
    /// </summary>
    static readonly Dictionary<string, (Texture2D Key, Texture2D Mask, Color Skin, Vector2I Size)> Cache = new();

    static (Texture2D Key, Texture2D Mask, Color Skin, Vector2I Size) Load(string face)
    {
        if (Cache.TryGetValue(face, out var hit)) return hit;
        var key = GD.Load<Texture2D>($"res://assets/players/faces/{face}_key.png");
        var mask = GD.Load<Texture2D>($"res://assets/players/faces/{face}_mask.png");
        // Falls back to the key's own pixel size when the face has no JSON file; the JSON "size"
        // wins when present, so tex_px follows the measured source rather than the stored texture.
        var size = new Vector2I(key.GetWidth(), key.GetHeight());
        using (var f = Godot.FileAccess.Open($"res://assets/players/faces/{face}.json", Godot.FileAccess.ModeFlags.Read))
            if (f != null)
            {
                var j = JsonDocument.Parse(f.GetAsText()).RootElement.GetProperty("size");
                size = new Vector2I(j[0].GetInt32(), j[1].GetInt32());
            }
        // The median is measured once per face and cached with the textures, because the
        // full-image scan is the costly part.
        return Cache[face] = (key, mask, Median(key, mask), size);
    }

    /// Median RGB of the key's middle band, where the mask says it is skin.
    static Color Median(Texture2D key, Texture2D mask)
    {
        var k = key.GetImage(); var m = mask.GetImage();
        // The fallback tone is also used when too few skin pixels are found, so the grade still
        // has a nonzero median to divide by.
        if (k == null || m == null) return new Color(0.6f, 0.4f, 0.25f);
        k.Decompress(); m.Decompress();
        k.Convert(Image.Format.Rgba8); m.Convert(Image.Format.Rgba8);
        var kb = k.GetData(); var mb = m.GetData(); int w = k.GetWidth(), h = k.GetHeight();
        var rs = new List<byte>(); var gs = new List<byte>(); var bs = new List<byte>();
        // Only rows 17% to 58% of the height are sampled; for a 1000 px key that is rows 170 to
        // 579, skipping the cap and the chin.
        for (var y = (int)(h * 0.17f); y < (int)(h * 0.58f); y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                // A pixel counts only where the mask is fully zero in all four channels and the
                // key's alpha is above 250, which drops soft edges.
                if (mb[i] != 0 || mb[i + 1] != 0 || mb[i + 2] != 0 || mb[i + 3] != 0 || kb[i + 3] <= 250) continue;
                float l = (kb[i] + kb[i + 1] + kb[i + 2]) / 3f;
                if (l <= 60 || l >= 225) continue;          // not cap, not beard
                rs.Add(kb[i]); gs.Add(kb[i + 1]); bs.Add(kb[i + 2]);
            }
        // Fewer than 100 samples are treated as unmeasurable.
        if (rs.Count < 100) return new Color(0.6f, 0.4f, 0.25f);
        rs.Sort(); gs.Sort(); bs.Sort();
        int n = rs.Count;
        // Each channel is sorted separately, so the result can mix channels from different pixels;
        // it is a per-channel median, not one pixel's colour.
        return new Color(rs[n / 2] / 255f, gs[n / 2] / 255f, bs[n / 2] / 255f);
    }

    static readonly Dictionary<string, Texture2D> RawCache = new();

    /// The raw photo, face only: the key's alpha decides where the face ends, and the
    /// photo supplies RGB.  Mipmapped at its source size, no upsampling.
    static Texture2D Raw(string face, Texture2D key)
    {
        if (RawCache.TryGetValue(face, out var hit)) return hit;
        var src = Godot.ProjectSettings.GlobalizePath($"res://assets/players/faces_raw/{face}.png");
        if (!System.IO.File.Exists(src)) { GD.Print("LabFace: no raw source for " + face); return null; }
        var photo = Image.LoadFromFile(src);
        if (photo == null || photo.IsEmpty()) return null;
        int w = photo.GetWidth(), h = photo.GetHeight();
        // The photo is cropped to its middle 70% across and its top 80% down; a 1000×1000 photo
        // becomes 700×800.
        int el = (int)(w * 0.15f), er = (int)(w * 0.85f), cutBelow = (int)(h * 0.8f);
        var img = photo.GetRegion(new Rect2I(el, 0, er - el, cutBelow));
        img.Convert(Image.Format.Rgba8);
        var mk = key.GetImage(); mk.Decompress(); mk.Convert(Image.Format.Rgba8);
        // The key is resized to the crop so both byte arrays share the same layout before alpha is
        // copied index for index.
        mk.Resize(img.GetWidth(), img.GetHeight(), Image.Interpolation.Lanczos);
        var d = img.GetData(); var mb = mk.GetData();
        // Only the alpha bytes (every fourth, from index 3) are replaced, so the photo keeps its
        // RGB and the key decides the outline.
        for (var i = 3; i < d.Length; i += 4) d[i] = mb[i];
        var fin = Image.CreateFromData(img.GetWidth(), img.GetHeight(), false, Image.Format.Rgba8, d);
        fin.GenerateMipmaps(false);
        var tex = ImageTexture.CreateFromImage(fin);
        RawCache[face] = tex;
        return tex;
    }

    /// [h] is a head; [skin] is the figure's skin colour.  [R] is the head's scale and
    /// [S] turns units into metres.  [Info] says which texture the rendition used.
    public static void Apply(ShaderMaterial m, HeadP h, Color skin, float R, float S)
    {
        var f = h.Face;
        var face = FaceName(f);
        var (key, mask, median, (tw, th)) = Load(face);
        // Falls back to the key when no raw photo is available.
        var tex = f.Raw ? Raw(face, key) ?? key : key;
        // Scale: texture pixels per source pixel, and source pixels per head unit over
        // the brim-to-chin span.
        float tpx = (float)tex.GetWidth() / tw;
        // Source pixels per scaled head unit; with the defaults (442 - 188) / ((0.42 + 1.04) × R)
        // is about 174 / R.
        float kpu = (f.ChinPx - f.BrimPx) / ((f.BrimZ - f.ChinZ) * R);
        m.SetShaderParameter("face_tex", tex);
        m.SetShaderParameter("mask_tex", mask);
        m.SetShaderParameter("has_face", true);
        m.SetShaderParameter("tex_px", new Vector2(tw, th));
        m.SetShaderParameter("anchor_px", new Vector2(f.CenterPx, f.BrimPx));
        m.SetShaderParameter("anchor_z", f.BrimZ * R);
        m.SetShaderParameter("px_per_unit", kpu);
        m.SetShaderParameter("chin_px", f.ChinPx);
        m.SetShaderParameter("fade0", f.Fade0);
        m.SetShaderParameter("fade1", f.Fade1);
        m.SetShaderParameter("face_shade_k", f.ShadeK);
        m.SetShaderParameter("skin", skin);
        m.SetShaderParameter("hair", Color.FromHtml(h.Hair));
        m.SetShaderParameter("head_r", R);
        // The grade maps the key's median tone onto the figure's skin, blended by [Grade].
        m.SetShaderParameter("grade", new Vector3(Colors.White.R, Colors.White.G, Colors.White.B)
            .Lerp(new Vector3(skin.R / Math.Max(0.02f, median.R), skin.G / Math.Max(0.02f, median.G), skin.B / Math.Max(0.02f, median.B)),
                  Math.Clamp(f.Grade, 0f, 1f)));
        // The hairline traced in the same key (8 points, in source px).
        var line = new Vector2[8];
        for (var i = 0; i < 8; i++)
        {
            var p = h.Hairline[Math.Min(i, h.Hairline.Length - 1)];
            line[i] = new Vector2(p[0], p[1] * R);
        }
        m.SetShaderParameter("hairline", line);
        // Dividing by S turns per-unit into per-metre, with tpx carrying the result from source
        // pixels to texture pixels.
        float pxPerM = kpu * tpx / S;
        Info = $"face {face} ({(f.Raw ? "raw" : "key")} texture {tex.GetWidth()}×{tex.GetHeight()}, source {tw}×{th}): {pxPerM:0} px/m on the head, cheek-to-cheek {216f * tpx:0} px, brim-to-chin {(f.ChinPx - f.BrimPx) * tpx:0} px; median skin {median.ToHtml(false)} vs figure {skin.ToHtml(false)}";
    }
}
