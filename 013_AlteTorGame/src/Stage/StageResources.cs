using Godot;

namespace AlteTor.Game.Stage;

/// <summary>The GPU resources of the stage, created once.</summary>
public sealed class StageResources
{
    /// <summary>The unit ribbon of an orbit, a strip along Y</summary>
    public ArrayMesh OrbitStrip { get; }
    /// <summary>The shared orbit material, additive and unshaded</summary>
    public ShaderMaterial OrbitMaterial { get; }
    /// <summary>The camera-facing impostor of a wide planet</summary>
    public QuadMesh ImpostorQuad { get; }

    /// <summary>Loads a configured shader of the game</summary>
    internal static Shader Load(string name) =>
        GD.Load<Shader>("res://shaders/stage/" + name + ".gdshader")
        ?? throw new InvalidOperationException($"The {name} shader is missing (run the import).");

    public StageResources()
    {
        // The strip's vertex positions stay at zero; only its UVs carry the layout.
        OrbitStrip = Strip();
        OrbitMaterial = new ShaderMaterial { Shader = StageResources.Load("orbit_ribbon") };
        // Sorts this material after transparent materials of priority 0.
        OrbitMaterial.RenderPriority = 1;
        // QuadMesh is centred on the origin, so a size of 2 gives a half-extent of 1 on each axis.
        ImpostorQuad = new QuadMesh { Size = new Vector2(2f, 2f) };
    }

    private static ArrayMesh Strip()
    {
        const int segments = 256;
        // 256 segments give 257 vertex pairs, 514 vertices, drawn as 512 triangles.
        var vertices = new Vector3[(segments + 1) * 2];
        var uvs = new Vector2[(segments + 1) * 2];
        for (var i = 0; i <= segments; i++)
        {
            var v = i / (float)segments;
            // UV.x runs 0 to 1 along the strip; UV.y is -1 on one edge and +1 on the other. Pairs
            // alternate edges so the triangle strip zigzags across.
            uvs[i * 2] = new Vector2(v, -1f);
            uvs[i * 2 + 1] = new Vector2(v, 1f);
        }
        var arrays = new Godot.Collections.Array();
        // AddSurfaceFromArrays expects one slot per ArrayType; unused slots stay null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.TriangleStrip, arrays);
        return mesh;
    }
}
