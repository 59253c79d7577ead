using Godot;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Tutorial;

public partial class GameLoopManager : Node
{
	/// <summary>
	/// Shows a gentle onboarding offer if the tutorial is active and nothing blocking
	/// (login screen, urgent-dispatches popup) is open. Delays briefly first.
	/// </summary>
	private async Task ScheduleTutorialOfferAsync()
	{
		try
		{
			await ToSignal(GetTree().CreateTimer(0.6f), Timer.SignalName.Timeout);
			// Keeps polling every 0.3 s while the urgent-dispatches popup is visible, but exits
			// early if the session ends or the login panel appears.
			while (_tutorialSessionActive
				&& !(_loginPanel != null && _loginPanel.Visible)
				&& _urgentDispatchesPopup != null && _urgentDispatchesPopup.Visible)
			{
				await ToSignal(GetTree().CreateTimer(0.3f), Timer.SignalName.Timeout);
			}
			// Rechecked after waiting because the session or tutorial state may have changed
			// during the delays.
			if (_tutorialSessionActive
				&& !(_loginPanel != null && _loginPanel.Visible)
				&& _tutorialState == TutorialState.NotOffered)
			{
				_tutorialOverlay?.ShowOffer();
			}
		}
		finally
		{
			// Cleared even on exceptions so another offer can be scheduled later.
			_tutorialOfferScheduled = false;
		}
	}
}
