// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// No geometry is kept. ArrayMesh records only the primitive, vertex count, bounds and tangent flag
/// of each surface, SurfaceTool hands its vertex positions to AddSurface on Commit, and primitive
/// meshes compute centred bounds from their size properties.
/// </summary>
public class Mesh : Resource
{
    public enum ArrayType : long
    {
        Vertex = 0,
        TexUV = 4,
        Index = 12,
        Max = 13,
    }

    public enum PrimitiveType : long
    {
        Triangles = 3,
    }

    [Flags]
    public enum ArrayFormat : long
    {
    }

    private readonly Dictionary<int, Material> _surfaceMaterials = new();

    public void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (surfIdx < 0 || surfIdx >= SurfaceCount)
        {
            GD.PushError($"Mesh.SurfaceSetMaterial: surface {surfIdx} out of range.");
            return;
        }
        _surfaceMaterials[surfIdx] = material;
    }

    internal virtual int SurfaceCount => 1;
    internal virtual Aabb Bounds => new Aabb(Vector3.Zero, Vector3.Zero);

    internal static Aabb Centered(Vector3 size) => new Aabb(size * -0.5f, size);
}

public class ArrayMesh : Mesh
{
    private readonly List<(PrimitiveType Primitive, int Vertices, Aabb Bounds, bool Tangents)> _surfaces = new();

    internal override int SurfaceCount => _surfaces.Count;

    internal override Aabb Bounds
    {
        get
        {
            if (_surfaces.Count == 0) return new Aabb(Vector3.Zero, Vector3.Zero);
            var bounds = _surfaces[0].Bounds;
            foreach (var s in _surfaces) bounds = bounds.Expand(s.Bounds.Position).Expand(s.Bounds.Position + s.Bounds.Size);
            return bounds;
        }
    }

    /// <summary>
    /// Only the vertex array, given as Vector3 or Vector2 positions, is used. Indices, UVs,
    /// normals, blend shapes, LODs and flags are dropped, whereas Godot stores them in the surface.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Array<Godot.Collections.Array> blendShapes = null,
        Godot.Collections.Dictionary lods = null, ArrayFormat flags = (ArrayFormat)0)
    {
        var points = new List<Vector3>();
        object vertices = arrays != null && arrays.Count > (int)ArrayType.Vertex ? arrays[(int)ArrayType.Vertex].Obj : null;
        if (vertices is Vector3[] v3) points.AddRange(v3);
        else if (vertices is Vector2[] v2) foreach (var p in v2) points.Add(new Vector3(p.X, p.Y, 0));
        else
        {
            GD.PushError("ArrayMesh.AddSurfaceFromArrays: the arrays hold no vertex array.");
            return;
        }
        AddSurface(primitive, points, false);
    }

    internal void AddSurface(PrimitiveType primitive, List<Vector3> points, bool tangents)
    {
        var bounds = new Aabb(points.Count > 0 ? points[0] : Vector3.Zero, Vector3.Zero);
        foreach (var p in points) bounds = bounds.Expand(p);
        _surfaces.Add((primitive, points.Count, bounds, tangents));
    }
}

public class SurfaceTool : RefCounted
{
    private readonly List<(Vector3 Vertex, Color? Color, Vector3? Normal, Vector2? UV)> _vertices = new();
    private Mesh.PrimitiveType _primitive;
    private bool _begun;
    private bool _tangents;
    private Color? _color;
    private Vector3? _normal;
    private Vector2? _uv;

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _vertices.Clear();
        _primitive = primitive;
        _begun = true;
        _tangents = false;
        _color = null;
        _normal = null;
        _uv = null;
    }

    public void SetColor(Color color) => _color = color;
    public void SetNormal(Vector3 normal) => _normal = normal;
    public void SetUV(Vector2 uV) => _uv = uV;

    public void AddVertex(Vector3 vertex)
    {
        if (!_begun)
        {
            GD.PushError("SurfaceTool.AddVertex: Begin was not called.");
            return;
        }
        _vertices.Add((vertex, _color, _normal, _uv));
    }

    // Flat normals of each triangle, as Godot computes them before smoothing.
    public void GenerateNormals(bool flip = false)
    {
        if (_primitive != Mesh.PrimitiveType.Triangles)
        {
            GD.PushError("SurfaceTool.GenerateNormals: only triangle surfaces have normals.");
            return;
        }
        for (int i = 0; i + 2 < _vertices.Count; i += 3)
        {
            var a = _vertices[i].Vertex;
            var b = _vertices[i + 1].Vertex;
            var c = _vertices[i + 2].Vertex;
            Vector3 u = c - a, w = b - a;
            var n = new Vector3(u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X);
            float length = MathF.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            n = length > 0 ? n * ((flip ? -1f : 1f) / length) : n;
            for (int k = i; k < i + 3; k++) _vertices[k] = (_vertices[k].Vertex, _vertices[k].Color, n, _vertices[k].UV);
        }
    }

    /// <summary>
    /// Godot computes tangents from the normals and UVs, but this stub checks only the first vertex
    /// and sets a flag.
    /// </summary>
    public void GenerateTangents()
    {
        if (_vertices.Count == 0 || _vertices[0].Normal == null || _vertices[0].UV == null)
        {
            GD.PushError("SurfaceTool.GenerateTangents: normals and UVs are needed.");
            return;
        }
        _tangents = true;
    }

    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        var points = new List<Vector3>(_vertices.Count);
        // The colours, normals and UVs gathered for each vertex are dropped here, and flags is
        // ignored.
        foreach (var v in _vertices) points.Add(v.Vertex);
        mesh.AddSurface(_primitive, points, _tangents);
        return mesh;
    }
}

public class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
    internal override Aabb Bounds => Centered(Size);
}

public class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
    internal override Aabb Bounds => Centered(Size);
}

public class PlaneMesh : PrimitiveMesh
{
    public enum OrientationEnum : long
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    public Vector2 Size { get; set; } = new Vector2(2, 2);
    public OrientationEnum Orientation { get; set; } = OrientationEnum.Y;

    internal override Aabb Bounds => Orientation switch
    {
        OrientationEnum.X => Centered(new Vector3(0, Size.Y, Size.X)),
        OrientationEnum.Y => Centered(new Vector3(Size.X, 0, Size.Y)),
        _ => Centered(new Vector3(Size.X, Size.Y, 0)),
    };
}

public class QuadMesh : PlaneMesh
{
    public QuadMesh()
    {
        Size = new Vector2(1, 1);
        Orientation = OrientationEnum.Z;
    }
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;

    internal override Aabb Bounds
    {
        get
        {
            float r = Math.Max(TopRadius, BottomRadius);
            return Centered(new Vector3(2 * r, Height, 2 * r));
        }
    }
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    internal override Aabb Bounds => Centered(new Vector3(2 * Radius, Height, 2 * Radius));
}

public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1;
    internal override Aabb Bounds => Centered(new Vector3(2 * OuterRadius, OuterRadius - InnerRadius, 2 * OuterRadius));
}

public class MultiMesh : Resource
{
    public enum TransformFormatEnum : long
    {
        Transform2D = 0,
        Transform3D = 1,
    }

    private Transform3D[] _transforms = Array.Empty<Transform3D>();
    private Color[] _colors = Array.Empty<Color>();

    public Mesh Mesh { get; set; }
    /// <summary>
    /// Godot refuses to change the transform format or colour use while InstanceCount is above
    /// zero, but this stub accepts the change at any time.
    /// </summary>
    public TransformFormatEnum TransformFormat { get; set; }
    public bool UseColors { get; set; }

    public int InstanceCount
    {
        get => _transforms.Length;
        set
        {
            if (value < 0)
            {
                GD.PushError("MultiMesh.InstanceCount cannot be negative.");
                return;
            }
            _transforms = new Transform3D[value];
            _colors = new Color[value];
        }
    }

    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        if (instance < 0 || instance >= _transforms.Length)
        {
            GD.PushError($"MultiMesh.SetInstanceTransform: instance {instance} out of range.");
            return;
        }
        _transforms[instance] = transform;
    }

    public void SetInstanceColor(int instance, Color color)
    {
        if (!UseColors || instance < 0 || instance >= _colors.Length)
        {
            GD.PushError($"MultiMesh.SetInstanceColor: colors are off or instance {instance} is out of range.");
            return;
        }
        _colors[instance] = color;
    }
}
