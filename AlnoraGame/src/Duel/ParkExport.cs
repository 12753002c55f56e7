/*
 * Builds one JSON snapshot of every province's park by combining shader data, stadium geometry,
 * and board and banner placement, then writes it to a file. For each province it computes logo and
 * wordmark aspect ratios and feeds them to ParkShader.Build. It also builds a ParkGeometry from
 * the stadium data and reads placements from Ballpark. Godot values are flattened into float
 * arrays, hex strings and base64 blobs, so the output holds only primitive JSON types.
 */
namespace Alnora.Game.Duel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Exporta a JSON todos los parques: uniforms y texturas de datos del shader, sol, radio de la cerca,
///  posiciones de pizarras, lemas y pancartas, y la geometría del estadio.</summary>
public static class ParkExport
{
    public static void Write(string path)
    {
        var parks = new List<object>();
        foreach (var p in QualeNix.Generation.LeagueData.Provinces)
        {
            var abbr = p.Abbr;
            var logo = Alnora.Game.Ui.Art.LogoBig(abbr); var wm = Alnora.Game.Ui.Art.Wordmark(abbr);
            // Aspect ratios are width over height, so a 256×128 logo gives 2; a missing logo falls
            // back to 1 and a missing wordmark to 3.
            var gpu = ParkShader.Build(abbr, logo is null ? 1f : (float)logo.GetWidth() / logo.GetHeight(), wm is null ? 3f : (float)wm.GetWidth() / wm.GetHeight());
            var geo = new ParkGeometry(QualeNix.Generation.StadiumData.For(abbr));
            var sk = geo.Style;
            var uniforms = new Dictionary<string, object>();
            // Each uniform value goes through Plain, so the serializer sees arrays rather than
            // Godot structs.
            foreach (var (k, v) in gpu.Uniforms) uniforms[k] = Plain(v);
            var boardPos = Ballpark.BoardPos(geo, sk.Board);
            var banners = Ballpark.PlaceBanners(geo);
            // fenceR samples FenceR at 181 angles from -45 to 45 in 0.5 steps: i 0 gives -45, i 90
            // gives 0 and i 180 gives 45. The slogans array keeps one entry per style slogan, with
            // null for slogans not on the stands or without an arc, so its indexes line up with
            // the source list.
            parks.Add(new
            {
                abbr, province = p.Province, nick = p.Nickname, zone = p.Zone.ToString(), primary = p.Primary,
                bearing = sk.Bearing, boardAngle = sk.Board.Angle,
                uniforms,
                rays = Tex(gpu.Rays), objects = Tex(gpu.Objects), landmarks = Tex(gpu.Landmarks), tiles = Tex(gpu.Tiles),
                logoRect = gpu.LogoRect, decals = gpu.Decals is not null, decalCells = gpu.DecalCells, slogans = gpu.Slogans is not null,
                sun = new { dia = V(ParkShader.SunFor(Hour.Dia, sk.Bearing)), tarde = V(ParkShader.SunFor(Hour.Tarde, sk.Bearing)) },
                fenceR = Enumerable.Range(0, 181).Select(i => geo.FenceR(-45f + i * 0.5f)).ToArray(),
                vitrine = new
                {
                    board = V(boardPos),
                    board2 = sk.Board2 is null ? null : V(Ballpark.BoardPos(geo, sk.Board2)),
                    extra = sk.ExtraBoards.Select(e => V(Ballpark.BoardPos(geo, e.Angle, 0f))).ToArray(),
                    slogans = sk.Slogans.Select(sl => sl.Where is "stands" && Ballpark.StandsArc(geo, sl) is { } arc ? (object)new { fromA = arc.Item1, toA = arc.Item2, rMid = arc.Item3, rMax = arc.Item4, z0 = arc.Item5, z1 = arc.Item6 } : null).ToArray(),
                    banners = banners.Select(bn => new { tower = bn.Tower, pos = V(bn.Pos), rot = bn.Rot, w = bn.W, h = bn.H, lines = bn.Lines, ink = Hex(bn.Ink), cloth = Hex(bn.Cloth), tie = Hex(bn.TieCol), flag = bn.Flag, portrait = bn.Portrait, back = bn.Back, drop = bn.Drop, z0 = bn.Z0, z1 = bn.Z1 }).ToArray(),
                },
                geometry = new { name = geo.Profile.Name, nickname = geo.Profile.Nickname, city = geo.Profile.City, opened = geo.Profile.Opened, capacity = geo.Profile.Capacity, fencesFt = geo.Profile.FencesFt, pending = geo.Profile.Pending, drawFencesFt = geo.Profile.DrawFencesFt, fence = geo.Profile.Fence?.Select(v => new double[] { v.Th, v.Ft }).ToArray() },
            });
        }
        // The output is unindented, and WriteAllText replaces any existing file at path.
        var json = JsonSerializer.Serialize(new { parks }, new JsonSerializerOptions { WriteIndented = false });
        System.IO.File.WriteAllText(path, json);
        Godot.GD.Print($"Parques exportados: {path} ({parks.Count})");
    }

    private static float[] V(Godot.Vector2 v) => new[] { v.X, v.Y };

    /// <summary>
    /// Colours keep only R, G and B, dropping alpha; any type not listed, such as a float or an
    /// int, passes through unchanged to the serializer.
    /// </summary>
    private static object Plain(object v) => v switch
    {
        Godot.Color c => new float[] { c.R, c.G, c.B },
        Godot.Vector2 v2 => new float[] { v2.X, v2.Y },
        Godot.Vector2[] v2s => v2s.Select(x => new float[] { x.X, x.Y }).ToArray(),
        Godot.Vector4 v4 => new float[] { v4.X, v4.Y, v4.Z, v4.W },
        Godot.Vector3[] v3s => v3s.Select(x => new float[] { x.X, x.Y, x.Z }).ToArray(),
        Godot.Vector4[] v4s => v4s.Select(x => new float[] { x.X, x.Y, x.Z, x.W }).ToArray(),
        _ => v,
    };

    /// <summary>
    /// Texture bytes travel as base64 together with their width and height, so the grid can be
    /// rebuilt from the export.
    /// </summary>
    private static object Tex(ParkShader.DataTex d) => new { w = d.W, h = d.H, b64 = Convert.ToBase64String(d.Bytes) };
    /// <summary>
    /// ToHtml(false) omits alpha, so the result is "#" followed by six hex digits.
    /// </summary>
    internal static string Hex(Godot.Color c) => "#" + c.ToHtml(false);
}
