/*
 * Keeps player preferences in static properties saved to a Godot config file in user storage. Load
 * overwrites them only when the file reads successfully; Save writes every setting, then notifies
 * OnSettingsChanged subscribers.
 */
using Godot;
using System;

public static class GameSettings
{
	/// <summary>
	/// Raised only by Save, after the file is written; Load does not fire it.
	/// </summary>
	public static event Action OnSettingsChanged;

	public static bool Use2DStyle { get; set; } = false;
	
	public static bool AnimationFlare { get; set; } = true;

	public static bool ColorblindPalette { get; set; } = false;

	/// <summary>Whether the player has seen the first roster tip (auto-onboarding). Persisted.</summary>
	public static bool SeenRosterTip { get; set; } = false;

	/// <summary>Whether the player has seen the first summon tip (auto-onboarding). Persisted.</summary>
	public static bool SeenSummonTip { get; set; } = false;

	public static bool AutoReinforceOptOut { get; set; } = false;

	private const string SettingsPath = "user://settings.cfg";

	/// <summary>
	/// Inverse view of AnimationFlare with no storage of its own, so setting this to true turns
	/// AnimationFlare off.
	/// </summary>
	public static bool ReduceEffects
	{
		get => !AnimationFlare;
		set => AnimationFlare = !value;
	}

	public static void Load()
	{
		ConfigFile config = new ConfigFile();
		// A missing or unreadable file gives a non-Ok error and leaves the current values
		// untouched.
		Error err = config.Load(SettingsPath);
		if (err == Error.Ok)
		{
			Use2DStyle = (bool)config.GetValue("Graphics", "Use2DStyle", false);
			
			AnimationFlare = (bool)config.GetValue("Graphics", "AnimationFlare", true);
			
			ColorblindPalette = (bool)config.GetValue("Graphics", "ColorblindPalette", false);
			SeenRosterTip = (bool)config.GetValue("Tips", "SeenRosterTip", false);
			SeenSummonTip = (bool)config.GetValue("Tips", "SeenSummonTip", false);
			AutoReinforceOptOut = (bool)config.GetValue("Gameplay", "AutoReinforceOptOut", false);
		}
	}

	public static void Save()
	{
		// The saved file is built from a fresh ConfigFile, so any key not set below is dropped
		// from it.
		ConfigFile config = new ConfigFile();
		config.SetValue("Graphics", "Use2DStyle", Use2DStyle);
		
		config.SetValue("Graphics", "AnimationFlare", AnimationFlare);
		
		config.SetValue("Graphics", "ColorblindPalette", ColorblindPalette);
		config.SetValue("Tips", "SeenRosterTip", SeenRosterTip);
		config.SetValue("Tips", "SeenSummonTip", SeenSummonTip);
		config.SetValue("Gameplay", "AutoReinforceOptOut", AutoReinforceOptOut);
		config.Save(SettingsPath);
		OnSettingsChanged?.Invoke();
	}
}
