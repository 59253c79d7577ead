using Godot;

// What the engine's source generator makes for FlagView's methods (this build has no generator):
// the method name that CallDeferred(MethodName.RefreshVisuals) dispatches by.
public partial class FlagView
{
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName RefreshVisuals = "RefreshVisuals";
    }
}
