/*
 * Fills a 3D ballpark with crowd instances read from a binary seat file. Load runs once per
 * process, on first use. It pulls the fan and card meshes and their albedo textures out of two
 * glTF scenes and builds a toon material and a card shader material. Build groups seats by mesh
 * and by 15° sector around the origin. Each group becomes one MultiMeshInstance3D, with a
 * deterministic random scale and, for cards, an atlas offset.
 */
using Godot;
using FileAccess = Godot.FileAccess;
using System;
using System.Collections.Generic;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// Multitud de los parques 3D: mallas de geometría compartida instanciadas por asiento.
/// Fans cercanos: toon; el resto: tarjetas con crowd_card3d.
/// </summary>
public static class Crowd3D
{
    /// <summary>
    /// Horizontal radius, in world units, inside which type-0 seats get a full fan mesh instead of
    /// a flat card.
    /// </summary>
    public const float FanDist = 50f;
    /// <summary>
    /// Keyed by MeshInstance3D node name across both scenes; a later node with the same name
    /// replaces an earlier one.
    /// </summary>
    static readonly Dictionary<string, Mesh> _meshes = new();
    static readonly Dictionary<string, Texture2D> _tex = new();
    static ShaderMaterial _fan, _card;

    public static (ShaderMaterial fan, ShaderMaterial card) Materials() { Load(); return (_fan, _card); }

    static void Load()
    {
        // The fan material doubles as the loaded flag, and it is created even when both scenes
        // fail to load.
        if (_fan != null) return;
        foreach (var (key, path) in new[] { ("fans", "res://assets/parks3d/crowd/crowd_fans.glb"),
            ("cards", "res://assets/parks3d/crowd/crowd_cards.glb") })
        {
            var ps = Plate3DAssets.Scene(path);
            if (ps == null) continue;
            var n = ps.Instantiate();
            foreach (var m in n.FindChildren("*", "MeshInstance3D", true, false))
            {
                var mi = (MeshInstance3D)m;
                _meshes[mi.Name] = mi.Mesh;
                // Only the texture of the last mesh with one is kept per scene key.
                if (mi.GetActiveMaterial(0) is BaseMaterial3D bm && bm.AlbedoTexture is { } t)
                    _tex[key] = t;
            }
            n.Free();
        }
        _fan = new ShaderMaterial { Shader = Kit3D.Toon };
        if (_tex.TryGetValue("fans", out var tf)) { _fan.SetShaderParameter("albedo_tex", tf); _fan.SetShaderParameter("use_tex", true); }
        _fan.SetShaderParameter("tag", 0.21f);
        _fan.SetShaderParameter("rim_amount", 0.25f);
        _fan.SetShaderParameter("sway", 0.02f);
        _fan.SetShaderParameter("grain", 0f);
        _card = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/crowd_card3d.gdshader") };
        if (_tex.TryGetValue("cards", out var tc)) _card.SetShaderParameter("tex", tc);
    }

    /// <summary>bin con un contador y registros de 24 B (floats): pos vec3, giro, variante/atlas, tipo.
    /// Se parte en sectores azimutales de 15° para que el frustum culling de cada instancia
    /// descarte los que quedan fuera del encuadre.</summary>
    public static int Build(Node3D root, string binPath)
    {
        using var f = FileAccess.Open(binPath, FileAccess.ModeFlags.Read);
        if (f is null) return 0;
        Load();
        // Header is a 32-bit record count; each record is 6 floats: x, y, z, yaw in radians,
        // variant/atlas index, type.
        int count = (int)f.Get32();
        var raw = f.GetBuffer((long)count * 24);
        var data = new float[count * 6];
        Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
        var sectors = new Dictionary<(string mesh, int sector), List<int>>();
        for (int i = 0; i < count; i++)
        {
            float x = data[i * 6], z = data[i * 6 + 2];
            // Atan2 gives -180..180°, shifted to 0..360 and cut into 15° slices; a seat at x=0,
            // z=-10 has angle 0°, which lands in sector 12.
            int sector = (int)Mathf.Floor((Mathf.RadToDeg(MathF.Atan2(x, -z)) + 180f) / 15f);
            bool fan = (int)data[i * 6 + 5] == 0 && new Vector2(x, z).Length() <= FanDist;
            // Fan variants map to meshes named Fan_00, Fan_01 and so on; every non-fan seat shares
            // the "Card" group.
            var key = (fan ? $"Fan_{(int)data[i * 6 + 4]:00}" : "Card", sector);
            if (!sectors.TryGetValue(key, out var lst)) sectors[key] = lst = new List<int>();
            lst.Add(i);
        }
        int placed = 0;
        uint rng = 1946;
        foreach (var ((mname, sector), idxs) in sectors)
        {
            bool isCard = mname == "Card";
            // Groups without a matching mesh are dropped and not counted in the return value.
            if (!_meshes.TryGetValue(isCard ? "Card_00" : mname, out var mesh)) continue;
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = isCard, Mesh = mesh, InstanceCount = idxs.Count };
            // 12 floats hold a 3×4 transform per instance; cards add 4 custom-data floats.
            int stride = 12 + (isCard ? 4 : 0);
            var buf = new float[idxs.Count * stride];
            for (int k = 0; k < idxs.Count; k++)
            {
                int i = idxs[k];
                // Linear congruential step from a fixed seed, so the same file always gets the
                // same scales. The top 24 bits divided by 2^24 give a value in [0,1).
                rng = rng * 1664525u + 1013904223u;
                float s = 0.94f + 0.11f * (rng >> 8) / 16777216f;   // escala entre 0.94 y 1.05
                var b = new Basis(Vector3.Up, data[i * 6 + 3]).Scaled(new Vector3(s, s, s));
                int o = k * stride;
                // MultiMesh stores transforms row by row: the three basis columns' x components,
                // then origin x; the next two rows do the same for y and z.
                buf[o] = b.X.X; buf[o + 1] = b.Y.X; buf[o + 2] = b.Z.X; buf[o + 3] = data[i * 6];
                buf[o + 4] = b.X.Y; buf[o + 5] = b.Y.Y; buf[o + 6] = b.Z.Y; buf[o + 7] = data[i * 6 + 1];
                buf[o + 8] = b.X.Z; buf[o + 9] = b.Y.Z; buf[o + 10] = b.Z.Z; buf[o + 11] = data[i * 6 + 2];
                if (isCard)
                {
                    int atlas = (int)data[i * 6 + 4];
                    // Atlas index becomes a cell offset in an 8×4 grid: index 11 gives u=3/8=0.375
                    // and v=1/4=0.25.
                    buf[o + 12] = (atlas % 8) / 8f; buf[o + 13] = (atlas / 8) / 4f;
                }
            }
            // InstanceCount is set first, so the buffer length matches what the MultiMesh expects.
            mm.Buffer = buf;
            root.AddChild(new MultiMeshInstance3D { Multimesh = mm,
                MaterialOverride = isCard ? _card : _fan, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Name = $"Crowd_{mname}_s{sector}" });
            placed += idxs.Count;
        }
        GD.Print($"Crowd3D: {placed} seats in {sectors.Count} sector MultiMeshes");
        return placed;
    }
}
