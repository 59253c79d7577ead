using Godot;

// What the engine's source generator makes for BuildingSlot's [Signal] (this build has no generator):
// the signal's name and the C# event that EmitSignal(SignalName.BuildingClicked, ...) raises.
public partial class BuildingSlot
{
    public new class SignalName : Button.SignalName
    {
        public static readonly StringName BuildingClicked = "BuildingClicked";
    }

    public event BuildingClickedEventHandler BuildingClicked;
}
