// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

// Keeps position, rotation (Euler YXZ) and scale like Godot and composes the local transform from them.
public partial class Node3D : Node
{
    public const long NotificationVisibilityChanged = 43;

    private Vector3 _position;
    private Vector3 _rotation;
    private Vector3 _scale = Vector3.One;
    private bool _visible = true;

    public Vector3 Position { get => _position; set => _position = value; }
    public Vector3 Rotation { get => _rotation; set => _rotation = value; }
    public Vector3 Scale { get => _scale; set => _scale = value; }

    public Vector3 RotationDegrees
    {
        get => _rotation * (180f / MathF.PI);
        set => _rotation = value * (MathF.PI / 180f);
    }

    public Transform3D Transform
    {
        get
        {
            var b = Basis.FromEuler(_rotation);
            return new Transform3D(new Basis(b.X * _scale.X, b.Y * _scale.Y, b.Z * _scale.Z), _position);
        }
        set
        {
            _position = value.Origin;
            _scale = value.Basis.Scale;
            _rotation = value.Basis.GetEulerYxz();
        }
    }

    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set
        {
            var t = GlobalTransform;
            t.Origin = value;
            GlobalTransform = t;
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (IsInsideTree()) PropagateVisibilityChanged();
        }
    }

    private void PropagateVisibilityChanged()
    {
        // Only the visibility notification is sent; no visibility_changed signal is emitted. In
        // Godot, each node reached here also emits "visibility_changed".
        Notification((int)NotificationVisibilityChanged);
        foreach (var child in GetChildren())
            if (child is Node3D n3 && n3._visible) n3.PropagateVisibilityChanged();
    }

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        if (!IsInsideTree())
        {
            GD.PushError("Node not inside tree. Use look_at_from_position() instead.");
            return;
        }
        var origin = GlobalTransform.Origin;
        var upVector = up ?? Vector3.Up;
        var forward = target - origin;
        if (origin.IsEqualApprox(target) || upVector.IsZeroApprox() || upVector.Cross(forward).IsZeroApprox())
        {
            GD.PushError("Node origin and target are in the same position or aligned with the up vector, look_at() failed.");
            return;
        }
        var scale = _scale;
        GlobalTransform = new Transform3D(Basis.LookingAt(forward, upVector, useModelFront), origin);
        _scale = scale;
    }

    public void RotateX(float angle) => Rotate(new Vector3(1, 0, 0), angle);
    public void RotateY(float angle) => Rotate(new Vector3(0, 1, 0), angle);
    public void RotateZ(float angle) => Rotate(new Vector3(0, 0, 1), angle);

    private void Rotate(Vector3 axis, float angle)
    {
        var t = Transform;
        t.Basis = new Basis(axis, angle) * t.Basis;
        Transform = t;
    }
}

// Perspective (Fov is the vertical angle) and orthogonal (Size is the vertical extent) projection onto the
// visible rect of the camera's viewport, as Godot's Camera3D with the default keep-height aspect.
public partial class Camera3D : Node3D
{
    public enum ProjectionType { Perspective = 0, Orthogonal = 1, Frustum = 2 }

    public ProjectionType Projection { get; set; } = ProjectionType.Perspective;
    public float Fov { get; set; } = 75f;
    public float Size { get; set; } = 1f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;
    /// <summary>
    /// Current is a plain flag in this stub. In Godot, setting it to true makes this the viewport's
    /// active camera and clears the flag on the camera that had it before.
    /// </summary>
    public bool Current { get; set; }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint)
    {
        if (!TryViewportSize(out var viewport)) return Vector3.Zero;
        var camera = GlobalTransform.Orthonormalized();
        // Frustum falls into the perspective path here and in UnprojectPosition, so it is handled
        // as a centred perspective projection using Fov. In Godot, Frustum uses Size and the
        // camera's frustum offset instead.
        if (Projection != ProjectionType.Orthogonal) return camera.Origin;
        var (hsize, vsize) = OrthogonalExtents(viewport);
        var pos = new Vector2(screenPoint.X / viewport.X, screenPoint.Y / viewport.Y);
        var local = new Vector3(pos.X * hsize - hsize / 2, (1 - pos.Y) * vsize - vsize / 2, -Near);
        return camera * local;
    }

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        if (!TryViewportSize(out var viewport)) return Vector3.Zero;
        Vector3 ray;
        if (Projection == ProjectionType.Orthogonal)
        {
            ray = new Vector3(0, 0, -1);
        }
        else
        {
            var (halfWidth, halfHeight) = PerspectiveHalfExtents(viewport);
            ray = new Vector3(
                (screenPoint.X / viewport.X * 2 - 1) * halfWidth,
                ((1 - screenPoint.Y / viewport.Y) * 2 - 1) * halfHeight,
                -Near).Normalized();
        }
        return (GlobalTransform.Orthonormalized().Basis * ray).Normalized();
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        if (!TryViewportSize(out var viewport)) return Vector2.Zero;
        var local = GlobalTransform.Orthonormalized().AffineInverse() * worldPoint;
        float ndcX, ndcY;
        if (Projection == ProjectionType.Orthogonal)
        {
            var (hsize, vsize) = OrthogonalExtents(viewport);
            ndcX = local.X / (hsize / 2);
            ndcY = local.Y / (vsize / 2);
        }
        else
        {
            if (local.Z == 0) return Vector2.Zero;
            var (halfWidth, halfHeight) = PerspectiveHalfExtents(viewport);
            ndcX = local.X * Near / halfWidth / -local.Z;
            ndcY = local.Y * Near / halfHeight / -local.Z;
        }
        return new Vector2((ndcX * 0.5f + 0.5f) * viewport.X, (-ndcY * 0.5f + 0.5f) * viewport.Y);
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var t = GlobalTransform;
        var eyeDir = -t.Basis.Z.Normalized();
        return eyeDir.Dot(worldPoint - t.Origin) < Near;
    }

    private bool TryViewportSize(out Vector2 size)
    {
        size = default;
        if (!IsInsideTree())
        {
            GD.PushError("Camera is not inside scene.");
            return false;
        }
        size = GetViewport()?.GetVisibleRect().Size ?? default;
        return size.X > 0 && size.Y > 0;
    }

    private (float HalfWidth, float HalfHeight) PerspectiveHalfExtents(Vector2 viewport)
    {
        float halfHeight = Near * MathF.Tan(Mathf.DegToRad(Fov / 2));
        return (halfHeight * viewport.X / viewport.Y, halfHeight);
    }

    private (float HSize, float VSize) OrthogonalExtents(Vector2 viewport) => (Size * viewport.X / viewport.Y, Size);
}
