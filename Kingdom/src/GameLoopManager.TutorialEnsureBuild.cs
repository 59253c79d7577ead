using Godot;
using Kingdom.Shared;

public partial class GameLoopManager : Node
{
	/// <summary>Ensures a specific building exists and is selected before continuing (sent once).</summary>
	private void TutorialEnsureBuild(BuildingType bType)
	{
		var existing = _lastGameState?.Buildings?.Find(b => b.Type == bType);
		if (existing != null)
		{
			SelectBuildingDetails(existing.Id);
			TutorialProceed();
			return;
		}
		// Kept as a local copy for use inside the delayed timer callback.
		var capturedType = bType;
		var slot = _slots.Find(b => b.BuildingData?.Type == bType);
		// A grid slot with a BuildingId of zero or less is treated as not yet placed.
		if (slot != null && slot.BuildingId > 0)
		{
			SelectBuildingDetails(slot.BuildingId);
			TutorialProceed();
		}
		else
		{
			// Proceeds before placement starts, so the step advances whether or not placement
			// succeeds.
			TutorialProceed();
			// Only start placement if not already placing something (e.g. bottom menu)
			if (_isPlacingNew)
			{
				// Already placing — wait and retry, no error log needed
				GetTree().CreateTimer(0.3).Timeout += () => {
					// StartPlacingNewBuilding first cancels the placement still in progress.
					StartPlacingNewBuilding(capturedType);
				};
			}
			else
				StartPlacingNewBuilding(bType);
		}
	}
}
