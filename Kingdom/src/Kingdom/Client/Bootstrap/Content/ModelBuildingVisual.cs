/*
 * Wraps an instantiated 3D building scene in a root node with a rotated pivot beneath it. The
 * pivot is scaled and offset so the model's bounds fit the building's footprint. The constructor
 * instantiates the scene, gathers every geometry node and an optional FlagAnchor node, and then
 * measures the combined bounds. The resulting local box is reused for screen rectangles and for
 * the flag position. Tinting only changes transparency on the gathered geometry, and Dispose frees
 * the root together with the pivot and model beneath it.
 */
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;

namespace Kingdom.Client.Bootstrap.Content;

/// <summary>
/// Wraps an instantiated 3D building <see cref="PackedScene"/> and fits it to the building footprint.
/// </summary>
public sealed class ModelBuildingVisual : IBuildingVisual
{
    private readonly Node3D _root;
    private readonly Node3D _pivot;
    private readonly List<GeometryInstance3D> _geometryNodes = new();
    private Node3D? _flagAnchor;
    private Aabb _localAabb;
    private bool _hasAabb;

    public Node3D Root => _root;

    public ModelBuildingVisual(PackedScene scene, BuildingType type, float tierScaleMult = 1f)
    {
        _root = new Node3D { Name = "BuildingModelRoot" };
        // The 90° X rotation is in place before measurement, so the footprint fit below works on
        // the model's rotated X and Y extents.
        _pivot = new Node3D { Name = "ModelPivot", RotationDegrees = new Vector3(90f, 0f, 0f) };
        _root.AddChild(_pivot);

        var node = scene.Instantiate();
        // If instantiation yields null, the pivot stays empty and FitToFootprint falls back to a
        // box of footprint size.
        if (node != null)
        {
            _pivot.AddChild(node);
            CollectGeometry(_pivot, _geometryNodes);
            _flagAnchor = FindNode3DByName(_pivot, "FlagAnchor");
        }

        FitToFootprint(type, tierScaleMult);
    }

    private void FitToFootprint(BuildingType type, float tierScaleMult)
    {
        Vector2 foot = CityMapCoords.GetFootprintSize(type);
        bool hasAny = false;
        Aabb merged = default;
        // Measures in the pivot's parent space, starting from the pivot's own transform, which at
        // this point holds only the rotation.
        AccumulateAabb(_pivot, _pivot.Transform, ref merged, ref hasAny);

        // A near-zero width or depth would make the scale divide by almost nothing. In that case a
        // box of footprint size and height 100 is used, and the pivot is left unscaled.
        if (!hasAny || merged.Size.X <= 0.0001f || merged.Size.Y <= 0.0001f)
        {
            _hasAabb = false;
            _localAabb = new Aabb(new Vector3(-foot.X * 0.5f, -foot.Y * 0.5f, 0f), new Vector3(foot.X, foot.Y, 100f));
            return;
        }

        float ux = merged.Size.X;
        float uy = merged.Size.Y;
        float sx = foot.X / ux;
        float sy = foot.Y / uy;
        // A uniform scale taken from the tighter axis keeps the model's proportions. Example: a
        // footprint of 4×2 and model bounds of 2×2 give sx 2 and sy 1, so s is 1 before the tier
        // multiplier.
        float s = Mathf.Min(sx, sy) * tierScaleMult;
        float cx = merged.Position.X + merged.Size.X * 0.5f;
        float cy = merged.Position.Y + merged.Size.Y * 0.5f;
        float minZ = merged.Position.Z;
        _pivot.Scale = new Vector3(s, s, s);
        // Moves the X/Y centre of the bounds to the root origin and the lowest Z to zero, so the
        // model sits on the ground point passed to Place.
        _pivot.Position = new Vector3(-cx * s, -cy * s, -minZ * s);
        var sz3 = merged.Size * s;
        // The box is centred on X and Y and runs from zero up in Z, matching where the pivot
        // offset just placed the scaled model.
        _localAabb = new Aabb(new Vector3(-sz3.X * 0.5f, -sz3.Y * 0.5f, 0f), sz3);
        _hasAabb = true;
    }

    private static void AccumulateAabb(Node node, Transform3D toRoot, ref Aabb merged, ref bool hasAny)
    {
        if (node is VisualInstance3D vi)
        {
            var a = vi.GetAabb();
            // Zero-size boxes are skipped, so empty visual nodes don't pull the merged bounds
            // toward their origin.
            if (a.Size != Vector3.Zero)
            {
                for (int i = 0; i < 8; i++)
                {
                    var p = toRoot * a.GetEndpoint(i);
                    if (!hasAny)
                    {
                        // The first corner seeds a zero-size box, because expanding a default Aabb
                        // would always include the origin.
                        merged = new Aabb(p, Vector3.Zero);
                        hasAny = true;
                    }
                    else
                    {
                        merged = merged.Expand(p);
                    }
                }
            }
        }

        int n = node.GetChildCount();
        for (int i = 0; i < n; i++)
        {
            var c = node.GetChild(i);
            // Non-3D nodes pass the transform through unchanged, so 3D nodes beneath them still
            // get the correct placement.
            var next = c is Node3D n3 ? toRoot * n3.Transform : toRoot;
            AccumulateAabb(c, next, ref merged, ref hasAny);
        }
    }

    private static void CollectGeometry(Node node, List<GeometryInstance3D> list)
    {
        if (node is GeometryInstance3D gi)
        {
            list.Add(gi);
        }
        int n = node.GetChildCount();
        for (int i = 0; i < n; i++)
        {
            CollectGeometry(node.GetChild(i), list);
        }
    }

    public void Place(Vector3 groundWorld)
    {
        if (GodotObject.IsInstanceValid(_root))
            _root.Position = groundWorld;
    }

    public void SetVisible(bool v)
    {
        if (GodotObject.IsInstanceValid(_root))
            _root.Visible = v;
    }

    public void SetTint(Color c)
    {
        // Only alpha is used, and the RGB channels are ignored. Example: an A of 0.25 gives a
        // transparency of 0.75.
        float alpha = Mathf.Clamp(1f - c.A, 0f, 1f);
        for (int i = 0; i < _geometryNodes.Count; i++)
        {
            var geo = _geometryNodes[i];
            if (GodotObject.IsInstanceValid(geo))
            {
                geo.Transparency = alpha;
            }
        }
    }

    public Rect2 GetScreenRect(Camera3D cam)
    {
        if (cam == null || !cam.IsInsideTree() || !GodotObject.IsInstanceValid(_root) || !_root.IsInsideTree())
        {
            return default;
        }
        var local = _hasAabb ? _localAabb : _localAabb;
        var toWorld = _root.GlobalTransform;
        bool any = false;
        float minX = float.MaxValue,
            minY = float.MaxValue,
            maxX = float.MinValue,
            maxY = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            var p = toWorld * local.GetEndpoint(i);
            // Corners behind the camera can't be projected and are left out. If all eight are
            // behind it, the rect is empty.
            if (cam.IsPositionBehind(p)) continue;
            var s = cam.UnprojectPosition(p);
            any = true;
            if (s.X < minX) minX = s.X;
            if (s.X > maxX) maxX = s.X;
            if (s.Y < minY) minY = s.Y;
            if (s.Y > maxY) maxY = s.Y;
        }
        if (!any)
        {
            return default;
        }
        return new Rect2(new Vector2(minX, minY), new Vector2(maxX - minX, maxY - minY));
    }

    public bool TryGetFlagAnchorScreen(Camera3D cam, out Vector2 screen)
    {
        screen = Vector2.Zero;
        if (cam == null || !cam.IsInsideTree() || !GodotObject.IsInstanceValid(_root) || !_root.IsInsideTree())
            return false;
        Vector3 w;
        if (_flagAnchor != null && GodotObject.IsInstanceValid(_flagAnchor) && _flagAnchor.IsInsideTree())
        {
            w = _flagAnchor.GlobalPosition;
        }
        else
        {
            // Without an anchor node, this uses the top-centre of the fitted box: centre X and Y
            // at the maximum Z.
            var local = new Vector3(_localAabb.Position.X + _localAabb.Size.X * 0.5f, _localAabb.Position.Y + _localAabb.Size.Y * 0.5f, _localAabb.Position.Z + _localAabb.Size.Z);
            w = _root.GlobalTransform * local;
        }
        if (cam.IsPositionBehind(w)) return false;
        screen = cam.UnprojectPosition(w);
        return true;
    }

    private static Node3D? FindNode3DByName(Node node, string name)
    {
        // Searches depth-first, checking the node itself before its children, and returns the
        // first match.
        if (node is Node3D n3 && node.Name == name)
            return n3;
        int c = node.GetChildCount();
        for (int i = 0; i < c; i++)
        {
            var r = FindNode3DByName(node.GetChild(i), name);
            if (r != null) return r;
        }
        return null;
    }

    public void Dispose()
    {
        if (GodotObject.IsInstanceValid(_root))
        {
            // QueueFree defers freeing until the end of the frame, and the validity checks in the
            // other methods guard any later calls.
            _root.QueueFree();
        }
    }
}
