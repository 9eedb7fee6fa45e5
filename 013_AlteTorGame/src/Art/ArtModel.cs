using System.Collections.Generic;
using AlteTor.Stage.Art;
using Godot;

namespace AlteTor.Game.Art;

/// <summary>An asset's imported levels of detail, finest first.</summary>
public sealed record ArtModel(ArtAsset Asset, IReadOnlyList<Mesh> Levels)
{
    /// <summary>The triangles a mesh draws, over all its surfaces.</summary>
    public static int Triangles(Mesh mesh)
    {
        var triangles = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var arrays = mesh.SurfaceGetArrays(surface);
            var indices = arrays[(int)Mesh.ArrayType.Index];
            // An unindexed surface draws its vertices three at a time.
            triangles += (indices.VariantType == Variant.Type.Nil
                ? arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length
                : indices.AsInt32Array().Length) / 3;
        }

        return triangles;
    }
}
