using System.Collections.Generic;
using Godot;
using FigMesh = Alnora.Lab.LabMesh;

namespace Alnora.Game.Duel;

/// <summary>One MeshInstance for the whole active set, built from the core parts (<see cref="FigMeshes.Lo"/>)
/// with one surface per body colour.</summary>
public sealed partial class FigField3D : MeshInstance3D
{
    public FigField3D()
    {
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        MaterialOverlay = FigMats.Ink; // the shared ink linework
    }

    /// <summary>Bake the active actors' core bodies into ONE combined surface-per-colour ArrayMesh.
    /// <paramref name="n"/> = how many <paramref name="actors"/> go in.</summary>
    public void Build(FigActor[] actors, int n, float s)
    {
        // Parts are grouped by colour so the combined mesh has one surface and one material per
        // colour, not one per actor.
        var byColor = new Dictionary<Color, FigMeshData>();
        var lo = FigMeshes.Lo;
        for (int a = 0; a < n; a++)
        {
            var act = actors[a];
            // Actors without a kit add nothing; only the first n entries are read.
            if (act.Kit == null) continue;
            var root = FigParts.Root(act, s);
            for (int i = 0; i < 30; i++)
            {
                var id = (FigParts.Id)i;
                if (!FigParts.Used(id, act)) continue;
                var c = FigParts.ColorOf(id, act.Kit);
                if (!byColor.TryGetValue(c, out var d)) byColor[c] = d = new FigMeshData();
                var mesh = FigParts.MeshOf(id);
                if (mesh == FigMesh.Glove && act.Role == FigRole.FirstBase) mesh = FigMesh.Glove1B; // the first baseman wears the long mitt
                // Vertices are baked in world pose through root times part transform, so the mesh
                // must be rebuilt whenever an actor moves.
                d.Append(lo[(int)mesh], root * FigParts.Xf(act, id));
            }
        }
        var arr = new ArrayMesh();
        foreach (var (c, d) in byColor)
        {
            // Empty groups are skipped so no empty surface is added.
            if (d.I.Count == 0) continue;
            arr.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, d.Arrays());
            // The new surface is always the last one, so its index is the surface count minus one.
            arr.SurfaceSetMaterial(arr.GetSurfaceCount() - 1, FigMats.Fill(c));
        }
        Mesh = arr;
    }
}
