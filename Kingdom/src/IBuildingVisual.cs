/*
 * Defines the operations on one building's 3D root node: placing it at a ground point, showing,
 * hiding and tinting it, and camera-based screen queries.
 */
using Godot;

public interface IBuildingVisual
{
    Node3D Root { get; }

    void Place(Vector3 groundWorld);

    void SetVisible(bool v);

    void SetTint(Color c);

    Rect2 GetScreenRect(Camera3D cam);

    bool TryGetFlagAnchorScreen(Camera3D cam, out Vector2 screen);

    void Dispose();
}
