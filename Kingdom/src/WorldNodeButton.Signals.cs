using Godot;

// What the engine's source generator makes for WorldNodeButton's [Signal] (this build has no generator):
// the signal's name and the C# event that EmitSignal(SignalName.NodeSelected, ...) raises.
public partial class WorldNodeButton
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName NodeSelected = "NodeSelected";
    }

    public event NodeSelectedEventHandler NodeSelected;
}
