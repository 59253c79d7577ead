/*
 * Refreshes wall post markers from the server's wall defense data, and swallows any exception
 * thrown during the refresh.
 */
using Godot;
using System;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Capital;
using System.Collections.Concurrent;

public partial class GameLoopManager : Node
{
	private async Task RefreshWallPostMarkersAsync()
	{
		try
		{
			if (NetworkClient.Instance == null || !NetworkClient.Instance.IsAuthenticated) return;
			var wallDefense = await NetworkClient.Instance.GetWallDefenseAsync();
			// A null or unsuccessful response leaves the existing markers unchanged.
			if (wallDefense != null && wallDefense.Success)
				_wallsManager?.UpdateWallPostMarkers(wallDefense.Posts);
		}
		catch { }
	}
}
