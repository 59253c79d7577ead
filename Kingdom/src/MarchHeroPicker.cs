/*
 * A Godot container that builds, in code, four slot buttons, a row of preset Load/Save buttons, a
 * Clear button and a status label, and keeps a four-entry list of hero ids in which an empty
 * string marks an empty slot. Clicking a slot cycles it through idle roster heroes that no other
 * slot holds. Loading a preset, restoring ids from outside and roster changes all filter ids down
 * to idle heroes. Paths that change the selection call RebuildSlots to relabel the buttons and
 * recompute the capacity-bonus title, then raise OnSelectionChanged. The roster-changed
 * subscription made in _Ready is removed in _ExitTree.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

/// <summary>
/// March Starwarden slots (4). Matches UI mock: front-2 / back-2.
/// Reads idle roster heroes; click a slot to assign; Load/Save preset uses server-backed march presets.
/// </summary>
public partial class MarchHeroPicker : VBoxContainer
{
	/// <summary>
	/// Always exactly four entries indexed by slot (0–1 front, 2–3 back), so code indexes it
	/// directly and clears a slot by storing "" rather than removing it.
	/// </summary>
	private readonly List<string> _selected = new() { "", "", "", "" };
	private readonly List<Button> _slotButtons = new();
	private Label _titleLabel = null!;
	private HBoxContainer _slotsRow = null!;
	private HBoxContainer _presetRow = null!;
	private Label _status = null!;
	private Button _clearBtn = null!;
	/// <summary>
	/// True only while RebuildSlots runs; OnSlotPressed ignores clicks during that window.
	/// </summary>
	private bool _building;

	public event System.Action? OnSelectionChanged;

	/// <summary>
	/// Drops empty slots, so positions are lost: ["", "a", "", "b"] yields ["a", "b"].
	/// </summary>
	public List<string> GetSelectedHeroIds() =>
		_selected.Where(s => !string.IsNullOrEmpty(s)).ToList();

	/// <summary>March capacity bonus granted by the assigned Starwardens.</summary>
	public int GetCapacityBonus()
	{
		var ids = GetSelectedHeroIds();
		if (ids.Count == 0 || HeroState.Instance?.CurrentRoster?.OwnedHeroes == null)
		{
			return 0;
		}

		// Case-insensitive lookup so a selected id finds its roster entry regardless of letter
		// case.
		var ownedDict = HeroState.Instance.CurrentRoster.OwnedHeroes.ToDictionary(h => h.Id, h => h, System.StringComparer.OrdinalIgnoreCase);
		var stats = new List<HeroStats>();
		foreach (var hid in ids)
		{
			// Ids that are not owned, or that have no definition, add no stats and so add nothing
			// to the bonus.
			if (ownedDict.TryGetValue(hid, out var ph))
			{
				var def = HeroDefinitionLoader.GetHero(hid);
				if (def != null)
				{
					// Effective stats combine the definition's base stats and rarity with this
					// player's level and stars.
					stats.Add(HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, ph.Level, ph.Stars));
				}
			}
		}

		return HeroStatCalculator.CalculateMarchCapacityBonus(stats);
	}

	public override void _Ready()
	{
		Name = "MarchHeroPicker";
		CustomMinimumSize = new Vector2(0, 112);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		AddThemeConstantOverride("separation", 4);

		// RebuildSlots overwrites this text with a count and bonus once the bonus is positive.
		_titleLabel = new Label { Text = "⭐ Assign Starwardens (4 slots)", HorizontalAlignment = HorizontalAlignment.Left, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		_titleLabel.AddThemeFontSizeOverride("font_size", 12);
		AddChild(_titleLabel);

		_slotsRow = new HBoxContainer { CustomMinimumSize = new Vector2(0, 46), SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_slotsRow.AddThemeConstantOverride("separation", 6);
		for (var i = 0; i < 4; i++)
		{
			// A for-loop variable is shared across iterations, so capturing i directly would make
			// every handler see 4; this copy gives each button its own index.
			var slotIdx = i;
			var btn = new Button
			{
				Text = GetSlotLabel(slotIdx, ""),
				CustomMinimumSize = new Vector2(88, 42),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				ClipText = true,
				TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
			};
			btn.AddThemeFontSizeOverride("font_size", 11);
			btn.Pressed += () => OnSlotPressed(slotIdx);
			_slotButtons.Add(btn);
			_slotsRow.AddChild(btn);
		}
		AddChild(_slotsRow);

		_presetRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_presetRow.AddThemeConstantOverride("separation", 3);
		var lbl = new Label { Text = "Presets:", VerticalAlignment = VerticalAlignment.Center };
		lbl.AddThemeFontSizeOverride("font_size", 10);
		_presetRow.AddChild(lbl);
		for (var p = 0; p < 3; p++)
		{
			// Same per-iteration copy so each Load/Save pair targets its own preset index 0–2.
			var pi = p;
			var load = new Button { Text = $"Load {p + 1}", CustomMinimumSize = new Vector2(46, 26) };
			load.AddThemeFontSizeOverride("font_size", 10);
			load.Pressed += async () => await OnLoadPreset(pi);
			_presetRow.AddChild(load);
			var save = new Button { Text = $"Save {p + 1}", CustomMinimumSize = new Vector2(46, 26) };
			save.AddThemeFontSizeOverride("font_size", 10);
			save.Pressed += async () => await OnSavePreset(pi);
			_presetRow.AddChild(save);
		}
		_clearBtn = new Button { Text = "Clear", CustomMinimumSize = new Vector2(44, 26) };
		_clearBtn.AddThemeFontSizeOverride("font_size", 10);
		_clearBtn.Pressed += ClearSlots;
		_presetRow.AddChild(_clearBtn);
		AddChild(_presetRow);

		_status = new Label
		{
			Text = "Click a slot to cycle idle Starwardens. Posted heroes may march (post becomes Vacant away).",
			HorizontalAlignment = HorizontalAlignment.Left,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = SizeFlags.ExpandFill
		};
		_status.AddThemeFontSizeOverride("font_size", 9);
		AddChild(_status);

		// The selection is still empty here, so this mainly draws the empty slot labels and the
		// default title.
		RefreshFromState();

		if (HeroState.Instance != null)
		{
			HeroState.Instance.RosterChanged += RefreshFromState;
		}
	}

	public override void _ExitTree()
	{
		if (HeroState.Instance != null)
		{
			HeroState.Instance.RosterChanged -= RefreshFromState;
		}
	}

	private string GetSlotLabel(int idx, string heroId)
	{
		var slot = idx switch
		{
			0 => "Front-1",
			1 => "Front-2",
			2 => "Back-1",
			3 => "Back-2",
			_ => $"S{idx}"
		};
		// Labels are two lines: the slot name, then "(empty)" or the hero's display name.
		if (string.IsNullOrEmpty(heroId))
		{
			return slot + "\n(empty)";
		}

		var owner = HeroState.Instance?.CurrentRoster?.OwnedHeroes?.FirstOrDefault(h => string.Equals(h.Id, heroId, System.StringComparison.OrdinalIgnoreCase));
		// A non-null WallPostLayer means the hero is posted on the wall, which is marked with a
		// shield.
		var postMark = owner?.WallPostLayer != null ? " 🛡\uFE0F" : "";
		return $"{slot}\n{HeroDefinitionLoader.GetHeroDisplayName(heroId)}{postMark}";
	}

	private string GetPostedWarningForSelected()
	{
		var owned = HeroState.Instance?.CurrentRoster?.OwnedHeroes;
		if (owned == null)
		{
			return string.Empty;
		}

		var posted = new List<string>();
		// Each selected hero that is posted on the wall is listed with its layer; an empty result
		// means no warning.
		foreach (var hid in _selected.Where(s => !string.IsNullOrEmpty(s)))
		{
			var ph = owned.FirstOrDefault(x => string.Equals(x.Id, hid, System.StringComparison.OrdinalIgnoreCase));
			if (ph?.WallPostLayer != null)
			{
				posted.Add($"{HeroDefinitionLoader.GetHeroDisplayName(hid)} ({ph.WallPostLayer})");
			}
		}

		if (posted.Count == 0)
		{
			return string.Empty;
		}

		return "⚠\uFE0F WARNING: " + string.Join(", ", posted) + " posted on wall. Marching makes post Vacant (away) until return.";
	}

	private void OnSlotPressed(int slotIdx)
	{
		if (_building)
		{
			return;
		}

		var idle = GetIdleHeroes();
		if (idle.Count == 0)
		{
			_status.Text = "No idle Starwardens available.";
			return;
		}

		// Ids held by the other slots, compared case-insensitively, so one hero cannot fill two
		// slots. This slot's own hero stays a candidate so its position can be found below.
		var usedOther = new HashSet<string>(
			_selected.Where((s, j) => j != slotIdx && !string.IsNullOrEmpty(s)),
			System.StringComparer.OrdinalIgnoreCase);
		var candidateIds = idle.Where(h => !usedOther.Contains(h.Id)).Select(h => h.Id).ToList();

		var current = _selected[slotIdx] ?? "";
		string next;
		if (string.IsNullOrEmpty(current))
		{
			if (candidateIds.Count == 0)
			{
				_status.Text = "All idle Starwardens are already assigned to other slots.";
				return;
			}

			next = candidateIds[0];
		}
		else
		{
			// Advances to the candidate after the current one. If the current hero is last, or no
			// longer a candidate, the slot empties. With candidates [A, B, C]: B→C, C→empty, then
			// the next click gives A.
			var ci = candidateIds.FindIndex(id => string.Equals(id, current, System.StringComparison.OrdinalIgnoreCase));
			next = ci >= 0 && ci + 1 < candidateIds.Count ? candidateIds[ci + 1] : "";
		}

		_selected[slotIdx] = next;
		RebuildSlots();
		OnSelectionChanged?.Invoke();
		// A wall-post warning takes priority over the assigned or cleared message.
		var warn = GetPostedWarningForSelected();
		if (!string.IsNullOrEmpty(warn))
		{
			_status.Text = warn;
		}
		else if (string.IsNullOrEmpty(next))
		{
			_status.Text = $"Cleared slot {slotIdx + 1}.";
		}
		else
		{
			var name = HeroDefinitionLoader.GetHeroDisplayName(next);
			_status.Text = $"Assigned {name} to slot {slotIdx + 1}.";
		}
	}

	private List<PlayerHeroDto> GetIdleHeroes()
	{
		if (HeroState.Instance?.CurrentRoster?.OwnedHeroes == null)
		{
			return new List<PlayerHeroDto>();
		}

		// Only heroes whose assignment state is Idle are offered or kept.
		return HeroState.Instance.CurrentRoster.OwnedHeroes
			.Where(h => h.AssignmentState == HeroAssignmentState.Idle)
			.ToList();
	}

	private void RebuildSlots()
	{
		_building = true;
		// Bounded by both the button count and four, so it is harmless if the buttons are not
		// built yet.
		for (var i = 0; i < _slotButtons.Count && i < 4; i++)
		{
			var hid = _selected[i];
			_slotButtons[i].Text = GetSlotLabel(i, hid ?? "");
			
			if (!string.IsNullOrEmpty(hid))
			{
				var def = HeroDefinitionLoader.GetHero(hid);
				// Falls back to Iron rarity when the hero has no definition.
				_slotButtons[i].Icon = StarwardenArtLoader.GetTexture(hid, StarwardenArtType.Icon, def?.Rarity ?? HeroRarity.Iron);
				_slotButtons[i].ExpandIcon = true;
			}
			else
			{
				_slotButtons[i].Icon = null;
			}
		}

		// Show the capacity bonus of the current selection in the title
		if (_titleLabel != null)
		{
			var bonus = GetCapacityBonus();
			// For example, two heroes giving 1500 show "(2/4) · Cap Bonus: +1,500", using the
			// current culture's group separator.
			_titleLabel.Text = bonus > 0
				? $"⭐ Assign Starwardens ({GetSelectedHeroIds().Count}/4) · Cap Bonus: +{bonus:N0}"
				: "⭐ Assign Starwardens (4 slots)";
		}

		_building = false;
	}

	public void RefreshFromState()
	{
		// Empties any slot whose hero is no longer idle. It always redraws, but raises the event
		// only when a slot was actually emptied.
		var idleIds = GetIdleHeroes().Select(h => h.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
		var changed = false;
		for (var i = 0; i < 4; i++)
		{
			var id = _selected[i];
			if (!string.IsNullOrEmpty(id) && !idleIds.Contains(id))
			{
				_selected[i] = "";
				changed = true;
			}
		}

		RebuildSlots();
		if (changed)
		{
			OnSelectionChanged?.Invoke();
		}
	}

	public void SetSelectedHeroIds(IReadOnlyList<string>? heroIds)
	{
		var idleIds = GetIdleHeroes().Select(h => h.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i < 4; i++)
		{
			// Slot positions follow the list order. Entries past four are ignored, and a null or
			// short list leaves the remaining slots empty.
			var id = heroIds != null && i < heroIds.Count ? (heroIds[i] ?? "") : "";
			_selected[i] = !string.IsNullOrEmpty(id) && idleIds.Contains(id) ? id : "";
		}

		RebuildSlots();
		OnSelectionChanged?.Invoke();
		var warn = GetPostedWarningForSelected();
		// _status is created only in _Ready, so this check lets the method run before the node is
		// ready.
		if (_status != null)
		{
			_status.Text = !string.IsNullOrEmpty(warn)
				? warn
				: "Restored Starwardens from battle report preset.";
		}
	}

	private void ClearSlots()
	{
		for (var i = 0; i < 4; i++)
		{
			_selected[i] = "";
		}

		RebuildSlots();
		OnSelectionChanged?.Invoke();
		_status.Text = "Slots cleared.";
	}

	private async System.Threading.Tasks.Task OnLoadPreset(int idx)
	{
		try
		{
			var presets = await NetworkClient.Instance.GetMarchPresetsAsync();
			if (presets == null)
			{
				_status.Text = "Could not load presets.";
				return;
			}

			// Prefers the group whose Id equals the preset index. If that is missing or empty, it
			// falls back to the Presets list at the same index, and otherwise to no ids.
			var ids = presets.Groups?.FirstOrDefault(g => g.Id == idx)?.HeroIds;
			if (ids == null || ids.Count == 0)
			{
				if (presets.Presets != null && idx < presets.Presets.Count)
				{
					ids = presets.Presets[idx];
				}
			}

			ids ??= new List<string>();
			var idleIds = GetIdleHeroes().Select(h => h.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
			var skipped = 0;
			for (var i = 0; i < 4; i++)
			{
				var id = i < ids.Count ? (ids[i] ?? "") : "";
				// Heroes that are not idle leave their slot empty and are counted for the message;
				// empty ids pass through unchanged.
				if (!string.IsNullOrEmpty(id) && !idleIds.Contains(id))
				{
					_selected[i] = "";
					skipped++;
				}
				else
				{
					_selected[i] = id;
				}
			}

			RebuildSlots();
			OnSelectionChanged?.Invoke();
			var warn = GetPostedWarningForSelected();
			var msg = skipped > 0
				? $"Loaded preset {idx + 1} ({skipped} busy hero(es) skipped)."
				: $"Loaded preset {idx + 1}.";
			_status.Text = !string.IsNullOrEmpty(warn) ? $"{msg} {warn}" : msg;
		}
		catch (System.Exception ex)
		{
			// Any failure, including the network call, is shown in the status label instead of
			// propagating.
			_status.Text = "Load err: " + ex.Message;
		}
	}

	private async System.Threading.Tasks.Task OnSavePreset(int idx)
	{
		// Copies all four entries, empties included, so saved positions match the slots.
		var ids = new List<string>(_selected);
		var r = await NetworkClient.Instance.SetMarchPresetHeroesAsync(idx, ids);
		// Success requires a non-null result with Success true; otherwise it shows the server's
		// message or a generic text.
		_status.Text = r?.Success == true ? $"Saved to preset {idx + 1}." : (r?.Message ?? "Save failed");
	}
}
