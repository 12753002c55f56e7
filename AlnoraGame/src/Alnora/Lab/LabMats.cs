/*
 * Builds and caches the shader materials the figure uses: flat toon fills keyed by colour, one
 * shared ink material, one shared face material, and a registered list of jersey materials. The
 * module keeps the current focal length, pixel scale, sun direction and jersey parameters. It
 * stamps them on every new jersey material and pushes later changes to all registered ones.
 * Setters and creation order can run either way round, because new materials copy the current
 * values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Alnora.Game.Duel;

namespace Alnora.Lab;

/// <summary>Shared materials: flat toon fills, the ink outline, the jersey materials and the face.</summary>
public static class LabMats
{
    /// <summary>
    /// Each path is globalized and read straight from disk by File.ReadAllText, so the shader files
    /// must exist as plain files under the project folder.
    /// </summary>
    public const string ToonPath = "res://src/Lab/FigLab/shaders/lab_toon.gdshader";
    public const string InkPath = "res://src/Lab/FigLab/shaders/lab_ink.gdshader";
    public const string JerseyPath = "res://src/Lab/FigLab/shaders/lab_jersey.gdshader";
    /// <summary>Compiles a shader from its source file.</summary>
    public static Godot.Shader FromFile(string res) =>
        new() { Code = File.ReadAllText(ProjectSettings.GlobalizePath(res)) };
    /// <summary>
    /// These initializers read the files when the class initializes, so an unreadable shader fails
    /// the first access to any LabMats member.
    /// </summary>
    public static readonly Shader Toon = FromFile(ToonPath);
    public static readonly Shader InkShader = FromFile(InkPath);
    public static readonly Shader Jersey = FromFile(JerseyPath);

    public static readonly Color Shoe = Color.FromHtml("#141414");
    public static readonly Color Leather = Color.FromHtml("#8A5426");
    public static readonly Color BatC = Color.FromHtml("#CFA56A");
    public static readonly Color Hair = Color.FromHtml("#1E1712");

    /// <summary>
    /// A single ink material is created on first use and shared by every caller; its focal_px and
    /// px_scale are set only through SetFocal and SetPxScale.
    /// </summary>
    public static ShaderMaterial Ink { get { ink ??= Make(InkShader); return ink; } }
    private static ShaderMaterial ink, face;
    /// <summary>
    /// Current camera values, copied into each new jersey material and pushed by the setters below.
    /// </summary>
    private static float focal = 4000, pxScale = 1;
    /// <summary>
    /// Returns one cached material per distinct colour, so pieces of the same colour share an
    /// instance and a parameter change on it reaches all of them.
    /// </summary>
    public static ShaderMaterial Fill(Color c)
    {
        if (Fills.TryGetValue(c, out var m)) return m;
        m = Make(Toon); m.SetShaderParameter("albedo", c); Fills[c] = m; return m;
    }

    /// <summary>
    /// Every material JerseyMat returns is kept here and never removed, so later focal, scale, sun
    /// and parameter changes reach it.
    /// </summary>
    private static readonly List<ShaderMaterial> Jerseys = new();
    private static ShaderMaterial Make(Shader sh) => new() { Shader = sh };
    public static ShaderMaterial JerseyMat(int part)
    {
        var m = Make(Jersey);
        m.SetShaderParameter("part", part);
        m.SetShaderParameter("focal_px", focal);
        m.SetShaderParameter("px_scale", pxScale);
        m.SetShaderParameter("sun_dir", sun);
        foreach (var (k, v) in jersey) m.SetShaderParameter(k, v);               // kit identity on birth
        Jerseys.Add(m);
        return m;
    }
    /// <summary>
    /// Resets keys missing from p first, while jersey still holds the old set. It then copies p, so
    /// later edits to the caller's dictionary have no effect. Example: old keys {a, b}, new {b}
    /// resets a on every material, then sets b.
    /// </summary>
    public static void ApplyJersey(Dictionary<string, float> p)
    {
        foreach (var k in jersey.Keys) if (!p.ContainsKey(k))       // dropped key → back to the shader default
                foreach (var m in Jerseys) m.SetShaderParameter(k, default(Variant));
        jersey = new Dictionary<string, float>(p);
        foreach (var m in Jerseys) foreach (var (k, v) in jersey) m.SetShaderParameter(k, v);
    }

    /// <summary>Pixel scale shared by the ink and jersey materials.</summary>
    public static void SetPxScale(float k)
    {
        // The ink null check makes the first call always create the ink material and push the
        // value, even when k equals the stored default.
        if (k == pxScale && ink != null) return;
        pxScale = k;
        Ink.SetShaderParameter("px_scale", k);
        foreach (var m in Jerseys) m.SetShaderParameter("px_scale", k);
    }
    public static void SetFocal(float px)
    {
        if (px == focal && ink != null) return;
        focal = px;
        Ink.SetShaderParameter("focal_px", px);
        foreach (var m in Jerseys) m.SetShaderParameter("focal_px", px);
    }
    private static Vector3 sun = new(-0.55f, 1f, -0.42f);
    /// <summary>Sun direction for the jersey and face materials.</summary>
    public static void SetSun(Vector3 s)
    {
        sun = s;
        foreach (var m in Jerseys) m.SetShaderParameter("sun_dir", s);
        // The face is updated only if it already exists; otherwise the Face getter copies the
        // stored sun when it creates it.
        face?.SetShaderParameter("sun_dir", s);
    }

    /// <summary>
    /// Created lazily from LabFace.Shader and shared, with the current sun direction stamped at
    /// creation.
    /// </summary>
    public static ShaderMaterial Face
    {
        get
        {
            if (face != null) return face;
            face = new ShaderMaterial { Shader = LabFace.Shader };
            face.SetShaderParameter("sun_dir", sun);
            return face;
        }
    }
    private static readonly Dictionary<Color, ShaderMaterial> Fills = new();
    /// <summary>Current jersey parameters, applied to every jersey material.</summary>
    private static Dictionary<string, float> jersey = new();
}
