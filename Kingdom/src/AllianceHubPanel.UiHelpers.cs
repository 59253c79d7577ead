/*
 * Static helpers for the alliance hub panel turn durations and role flags into short text and
 * build UI pieces: a bordered, rounded row card and emblem badge controls. Badges come either from
 * stored emblem JSON or from three integer indices mapped onto the emblem view's preset tables.
 * None of the helpers reads or changes panel state.
 */
using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

public partial class AllianceHubPanel : PanelContainer
{
	private static string FormatSecondsShort(int secs)
	{
		// Zero or negative durations both show as "0s".
		if (secs <= 0) return "0s";
		int hours = secs / 3600;
		int minutes = (secs % 3600) / 60;
		int seconds = secs % 60;
		// Only the two largest units are shown, and zero parts are dropped: 3725 gives "1h 2m" and
		// 3600 gives "1h".
		if (hours > 0)
			return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
		if (minutes > 0)
			return seconds > 0 ? $"{minutes}m {seconds}s" : $"{minutes}m";
		return $"{seconds}s";
	}

	private static PanelContainer CreateStyledRowCard()
	{
		var card = new PanelContainer
		{
			ClipContents = true,
			SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill
		};

		StyleBoxFlat style = new StyleBoxFlat
		{
			BgColor = new Color(0.12f, 0.16f, 0.23f, 0.95f), // Slate-800
			BorderColor = new Color(0.28f, 0.42f, 0.60f, 0.85f), // Azure border
			BorderWidthLeft = 1,
			BorderWidthRight = 1,
			BorderWidthTop = 1,
			BorderWidthBottom = 1,
			CornerRadiusTopLeft = 6,
			CornerRadiusTopRight = 6,
			CornerRadiusBottomLeft = 6,
			CornerRadiusBottomRight = 6,
			ContentMarginLeft = 10,
			ContentMarginRight = 10,
			ContentMarginTop = 8,
			ContentMarginBottom = 8
		};
		card.AddThemeStyleboxOverride("panel", style);

		return card;
	}

	public static Control CreateEmblemBadgeFromJson(string emblemJson, int size = 48)
	{
		var emblem = new AllianceEmblemView(size);
		emblem.SetFromEmblemJson(emblemJson);
		return emblem;
	}

	public static Control CreateEmblemBadge(int bgIdx, int symIdx, int borderIdx, int size = 48)
	{
		var view = new AllianceEmblemView(size);
		// Math.Abs plus modulo wraps any index into the table's range, so out-of-range indices
		// still pick an entry.
		string border = AllianceEmblemView.AvailableShapes[Math.Abs(borderIdx) % AllianceEmblemView.AvailableShapes.Length];
		string bg = AllianceEmblemView.PresetColorHexes[Math.Abs(bgIdx) % AllianceEmblemView.PresetColorHexes.Length];
		// The second background colour is three entries further along the same table, wrapping at
		// its end.
		string bg2 = AllianceEmblemView.PresetColorHexes[(Math.Abs(bgIdx) + 3) % AllianceEmblemView.PresetColorHexes.Length];
		// An even border index picks the first fixed colour and an odd one the second.
		string borderCol = Math.Abs(borderIdx) % 2 == 0 ? "#fbbf24" : "#cbd5e1";
		string sym = AllianceEmblemView.AvailableSymbols[Math.Abs(symIdx) % AllianceEmblemView.AvailableSymbols.Length].Item1;
		view.SetSpec(border, bg, bg2, borderCol, sym);
		return view;
	}

	private static string FormatRolesList(AllianceRole roles)
	{
		List<string> names = new();
		// This array fixes the order of names in the output; flags not listed here are never
		// shown.
		var all = new AllianceRole[]
		{
			AllianceRole.Recruiter,
			AllianceRole.Castellan,
			AllianceRole.Loremaster,
			AllianceRole.Herald,
			AllianceRole.Quartermaster
		};
		foreach (var r in all)
		{
			if (roles.HasFlag(r))
				names.Add(AllianceDisplayNames.GetRoleName(r));
		}
		// With no matching flags this returns an empty string.
		return string.Join(", ", names);
	}
}
