/*
 * Formats raw date text as local short date and time, else returns the placeholder.
 */
using Godot;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Capital;

public partial class GameLoopManager : Node
{
	private string FormatDate(string raw, string placeholder)
	{
		if (DateTime.TryParse(raw, out DateTime dt))
			return dt.ToLocalTime().ToString("g");
		return placeholder;
	}
}
