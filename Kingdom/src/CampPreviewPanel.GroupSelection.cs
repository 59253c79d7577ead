/*
 * Builds the group-selection part of the camp preview panel: a dropdown of Starwarden groups,
 * compact slot cards for the chosen group, and a view-only detail popup. PopulateGroupDropdown
 * rebuilds the list and picks a default by writing _selectedGroupIndex.
 * RenderSelectedGroupSummaryCards and OpenGroupViewPopup read that index back to find the group in
 * _groups. Dropdown item ids hold each group's index in _groups, with -1 for the no-group entry,
 * so a picked item maps straight back to a group. BuildGroupViewPopup must run before
 * OpenGroupViewPopup, because it creates the title label and content box that the popup fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

public partial class CampPreviewPanel : Godot.Panel
{
    /// <summary>
    /// Rebuilds the dropdown from _groups and selects a default entry. Groups with any marching
    /// hero are added but disabled. The default is, in order of priority, the group whose Id equals
    /// preferredGroupId, the group whose heroes equal _overrideHeroIds, the first enabled group
    /// with heroes, and then any enabled group.
    /// </summary>
    private void PopulateGroupDropdown(int? preferredGroupId = null)
    {
        // Clearing and resetting the index first means a failed match below falls back to the
        // no-group entry rather than a stale selection.
        _groupDropdown.Clear();
        _selectedGroupIndex = -1;

        // Each candidate index is a position in _groups, not in the dropdown, and -1 means no
        // candidate was found.
        var disabledNotes = new List<string>();
        int firstAvailableIdx = -1;
        int firstNonEmptyIdx = -1;
        int overrideMatchIdx = -1;
        int preferredMatchIdx = -1;

        // The no-group entry is always item 0 with id -1. Each group then adds exactly one item,
        // so group i sits at dropdown item i + 1.
        _groupDropdown.AddItem("No Starwarden Group (0 Power)", -1);

        for (int i = 0; i < _groups.Count; i++)
        {
            var g = _groups[i];
            // A null HeroIds list is treated as empty, and null or empty ids are dropped, so only
            // real ids count toward availability and matching.
            var validHeroIds = (g.HeroIds ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
            // Power is computed from the raw HeroIds list, not from the filtered validHeroIds.
            long grpPower = CalculateGroupPower(g.HeroIds);

            var busyHeroNames = new List<string>();
            foreach (var hid in validHeroIds)
            {
                var owned = GetOwnedHero(hid);
                // Only heroes in the Marching state block a group. Ids with no owned hero are
                // ignored here.
                if (owned != null && owned.AssignmentState == HeroAssignmentState.Marching)
                {
                    busyHeroNames.Add(HeroDefinitionLoader.GetHeroDisplayName(hid));
                }
            }

            bool isDisabled = busyHeroNames.Count > 0;
            string label = isDisabled
                ? $"🛡️ {g.Name} — Power: {grpPower:N0} (Unavailable: {string.Join(", ", busyHeroNames)} on another march)"
                : $"🛡️ {g.Name} — Power: {grpPower:N0}";

            // The index is read before AddItem so that it addresses the item about to be added,
            // which makes SetItemDisabled hit the right entry.
            int itemIdx = _groupDropdown.ItemCount;
            // The item id is the group's index in _groups, which OnGroupDropdownSelected reads
            // back with GetItemId.
            _groupDropdown.AddItem(label, i);
            _groupDropdown.SetItemDisabled(itemIdx, isDisabled);

            if (isDisabled)
            {
                disabledNotes.Add($"• '{g.Name}' is disabled because {string.Join(", ", busyHeroNames)} {(busyHeroNames.Count == 1 ? "is" : "are")} currently on another march.");
            }
            else
            {
                if (firstAvailableIdx < 0) firstAvailableIdx = i; // first group, even if empty
                if (firstNonEmptyIdx < 0 && validHeroIds.Count > 0) firstNonEmptyIdx = i; // first group with heroes
                // The preferred group is only recorded when it is enabled. A disabled preferred
                // group falls through to the next choice.
                if (preferredGroupId.HasValue && g.Id == preferredGroupId.Value) preferredMatchIdx = i;
            }

            // Match override exactly
            if (!isDisabled && _overrideHeroIds != null && _overrideHeroIds.Count > 0)
            {
                // The comparison ignores case, order and duplicates. For example, a group with
                // "a","B" matches an override of "b","A","a". Unlike the first-found candidates
                // above, a later matching group overwrites an earlier one.
                var groupHeroIds = new HashSet<string>(validHeroIds, StringComparer.OrdinalIgnoreCase);
                var overrideHeroIds = new HashSet<string>(_overrideHeroIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
                if (groupHeroIds.SetEquals(overrideHeroIds))
                {
                        overrideMatchIdx = i;
                }
            }
        }

        // Always show the create/manage link under the dropdown
        _createGroupLinkBtn.Visible = true;
        // Only the button text depends on whether groups exist. The button itself is shown in both
        // cases.
        _createGroupLinkBtn.Text = _groups.Count == 0
            ? "➕ Create a group in Starwardens to add heroes"
            : "➕ Create a group / Manage Groups";

        // With no groups, item 0 is the only entry, so the view button is disabled and a short
        // note replaces the per-group notes.
        if (_groups.Count == 0)
        {
            _viewGroupBtn.Disabled = true;
            _groupDropdown.Selected = 0;
            _selectedGroupIndex = -1;
            _groupStatusNoteLabel.Visible = true;
            _groupStatusNoteLabel.Text = "You don't have any Starwarden groups yet.";
        }
        else
        {
            // Example: if preferredGroupId matches nothing, the override matches group 2, and
            // group 0 is the first with heroes, then selectedIdx is 2 and dropdown item 3 is
            // selected.
            int selectedIdx = -1;
            if (preferredMatchIdx >= 0) selectedIdx = preferredMatchIdx;
            else if (overrideMatchIdx >= 0) selectedIdx = overrideMatchIdx;
            else if (firstNonEmptyIdx >= 0) selectedIdx = firstNonEmptyIdx;
            else if (firstAvailableIdx >= 0) selectedIdx = firstAvailableIdx;

            // selectedIdx stays -1 only when every group is disabled, because an enabled group
            // always sets firstAvailableIdx.
            if (selectedIdx >= 0)
            {
                _selectedGroupIndex = selectedIdx;
                _groupDropdown.Selected = selectedIdx + 1; // +1 for the 'No group' base item
            }
            else
            {
                _selectedGroupIndex = -1;
                _groupDropdown.Selected = 0;
            }

            // The view button is only usable while a real group is selected.
            _viewGroupBtn.Disabled = _selectedGroupIndex < 0;

            // Each disabled group contributed one note line, so the label lists every blocked
            // group on its own line.
            if (disabledNotes.Count > 0)
            {
                _groupStatusNoteLabel.Visible = true;
                _groupStatusNoteLabel.Text = string.Join("\n", disabledNotes);
            }
            else
            {
                _groupStatusNoteLabel.Visible = false;
            }
        }

        // The cards are re-rendered so they reflect the new selection or the lack of one.
        RenderSelectedGroupSummaryCards();
    }

    /// <summary>
    /// itemIdx is the dropdown position, not the group index. GetItemId converts it, so picking
    /// item 3 yields group index 2 and picking item 0 yields -1.
    /// </summary>
    private void OnGroupDropdownSelected(long itemIdx)
    {
        _selectedGroupIndex = _groupDropdown.GetItemId((int)itemIdx); // -1 or internal index of group
        // The upper bound guards against an id that no longer fits _groups.
        _viewGroupBtn.Disabled = _selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count;
        RenderSelectedGroupSummaryCards();
        // Capacity bounds and live power are refreshed after _selectedGroupIndex changes, because
        // these refreshes follow the new group choice.
        UpdateTroopBoundsForCapacity();
        RecalculateLivePowerAndVerdict();
    }

    /// <summary>
    /// Rebuilds the preview box as a two-column grid of four slot cards for the selected group,
    /// followed by a wall-post warning when any hero holds a wall post. When no valid group is
    /// selected, it shows a single hint label instead.
    /// </summary>
    private void RenderSelectedGroupSummaryCards()
    {
        foreach (var child in _groupSlotsPreviewBox.GetChildren())
        {
            // QueueFree removes each child at the end of the frame, so old nodes briefly coexist
            // with the new ones added below.
            child.QueueFree();
        }

        // This covers the no-group item (-1) and any index outside _groups, and shows different
        // text depending on whether any groups exist.
        if (_selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count)
        {
            var noSel = new Label
            {
                Text = _groups.Count == 0
                    ? "No Starwarden groups exist yet. Click the button above to create a group in Starwardens."
                    : "No Starwarden group selected for this march. Select a group above to add hero combat power and command capacity.",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            noSel.AddThemeFontSizeOverride("font_size", 13);
            noSel.AddThemeColorOverride("font_color", new Color(0.72f, 0.78f, 0.88f));
            _groupSlotsPreviewBox.AddChild(noSel);
            return;
        }

        var group = _groups[_selectedGroupIndex];
        var warnings = new List<string>();

        var slotGrid = new GridContainer
        {
            Columns = 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        slotGrid.AddThemeConstantOverride("h_separation", 8);
        slotGrid.AddThemeConstantOverride("v_separation", 8);
        _groupSlotsPreviewBox.AddChild(slotGrid);

        // Compact narrow card for each of the 4 slots
        for (int s = 0; s < 4; s++)
        {
            // Every card has four slots regardless of list length. Slot s takes HeroIds[s], and a
            // missing or null entry becomes "", which renders as an empty slot.
            string label = SlotOrderLabels[s];
            string heroId = (group.HeroIds != null && s < group.HeroIds.Count)
                ? group.HeroIds[s] ?? ""
                : "";

            var def = GetHeroDef(heroId);
            var hero = GetOwnedHero(heroId);
            // A slot counts as empty unless both the hero definition and the owned hero are found,
            // so an id the player does not own also shows as empty.
            bool isEmpty = def == null || hero == null;

            string warnTxt = "";
            // Hero posted on the city wall
            if (!isEmpty && hero.WallPostLayer.HasValue)
            {
                // Each wall-posted hero is collected as "name (layer)" for the combined warning
                // shown under the grid.
                warnings.Add($"{HeroDefinitionLoader.GetHeroDisplayName(heroId)} ({hero.WallPostLayer.Value})");
            }
            // The wall-post note is appended to the tooltip text only. The visible label gets the
            // shorter warnSuffix below.
            warnTxt = (!isEmpty && hero.WallPostLayer.HasValue)
                ? $"\n⚠️ Posted on {hero.WallPostLayer.Value} Wall (Marching makes post Vacant (away) until return)"
                : "";

            // slotText is the full description, used as the tooltip on both the card and its
            // portrait.
            string slotText = isEmpty
                ? $"{label}: Empty Slot"
                : $"{label}: {HeroDefinitionLoader.GetHeroDisplayName(heroId)} ({def!.Rarity} · {def.Class}) — Lv.{hero!.Level} ★{hero.Stars} · Power {CalculateHeroPower(hero, def):N0}{warnTxt}";

            var card = new PanelContainer
            {
                ClipContents = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(54f, 66f),
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = slotText
            };

            // The border uses the hero's rarity colour, or a grey tone for empty slots. def is
            // non-null here whenever isEmpty is false.
            var compactStyle = new StyleBoxFlat
            {
                BgColor = isEmpty ? new Color(0.05f, 0.07f, 0.1f, 0.8f) : new Color(0.07f, 0.1f, 0.15f, 0.95f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = isEmpty ? new Color(0.24f, 0.28f, 0.35f) : GetRarityColor(def!.Rarity),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6
            };
            card.AddThemeStyleboxOverride("panel", compactStyle);

            // Row: [tiny portrait] [label + tiny stats]
            var compactRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            compactRow.AddThemeConstantOverride("separation", 6);
            card.AddChild(compactRow);

            // Hero bust portrait, or empty-slot icon
            var heroPortrait = !isEmpty
                ? StarwardenArtLoader.CreateFramedPortrait(heroId, StarwardenArtType.Bust, new Vector2(40f, 52f), def!.Rarity, def.Class, false, null, slotText)
                : StarwardenArtLoader.CreateFramedPortrait(string.Empty, StarwardenArtType.Icon, new Vector2(40f, 52f), HeroRarity.Iron, HeroClass.Vanguard, true, "—", slotText);
            // Empty slots use an icon portrait with fixed Iron/Vanguard styling and a dash, so no
            // hero lookup is needed.
            compactRow.AddChild(heroPortrait);

            // Label stack: slot name + tiny details
            var labelStack = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            labelStack.AddThemeConstantOverride("separation", 2);
            compactRow.AddChild(labelStack);

            // A shield and the wall layer are appended to the slot name, so a posted hero stays
            // visible even when the label is trimmed with an ellipsis.
            string warnSuffix = (!isEmpty && hero.WallPostLayer.HasValue)
                ? $" · 🛡️ {hero.WallPostLayer.Value}"
                : "";
            var lblSlotName = new Label
            {
                Text = label + warnSuffix,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.Off,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
            };
            lblSlotName.AddThemeFontSizeOverride("font_size", 11);
            lblSlotName.AddThemeColorOverride("font_color", new Color(0.65f, 0.78f, 0.92f));
            labelStack.AddChild(lblSlotName);

            if (!isEmpty)
            {
                // Power is computed once and reused in the stats label.
                long heroPwr = CalculateHeroPower(hero, def);

                var lblHeroName = new Label
                {
                    Text = $"{GetClassGlyph(def!.Class)} {HeroDefinitionLoader.GetHeroDisplayName(heroId)}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.Off,
                    ClipText = true,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
                };
                lblHeroName.AddThemeFontSizeOverride("font_size", 13);
                lblHeroName.AddThemeColorOverride("font_color", GetRarityColor(def!.Rarity));
                labelStack.AddChild(lblHeroName);

                var lblHeroStats = new Label
                {
                    Text = $"Lv.{hero!.Level} ★{hero.Stars} · Pwr {heroPwr:N0}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.Off,
                    ClipText = true,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
                };
                lblHeroStats.AddThemeFontSizeOverride("font_size", 12);
                lblHeroStats.AddThemeColorOverride("font_color", new Color(0.84f, 0.9f, 0.96f));
                labelStack.AddChild(lblHeroStats);
            }
            else
            {
                var lblEmptySlot = new Label
                {
                    Text = "(Empty Slot)",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.Off,
                    ClipText = true,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
                };
                lblEmptySlot.AddThemeFontSizeOverride("font_size", 12);
                lblEmptySlot.AddThemeColorOverride("font_color", new Color(0.5f, 0.54f, 0.6f));
                labelStack.AddChild(lblEmptySlot);
            }

            slotGrid.AddChild(card);
        }

        // A single label lists every posted hero, e.g. "A (North), B (East)", after the grid.
        if (warnings.Count > 0)
        {
            var wallPostWarningLabel = new Label
            {
                Text = "⚠️ Wall Post Warning: " + string.Join(", ", warnings) + " posted on wall. Sending this march makes their post(s) Vacant (away) until return.",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            wallPostWarningLabel.AddThemeFontSizeOverride("font_size", 11);
            wallPostWarningLabel.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.36f));
            _groupSlotsPreviewBox.AddChild(wallPostWarningLabel);
        }
    }

    // ---------- View-only Starwarden Group popup modal ----------

    private void BuildGroupViewPopup()
    {
        // The popup is created hidden. ZIndex 40 draws it above sibling controls with a lower z
        // index.
        _groupPopupModal = new PanelContainer
        {
            ClipContents = true,
            Visible = false,
            ZIndex = 40
        };
        var popupBg = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.13f, 0.99f),
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            BorderColor = new Color(0.55f, 0.75f, 0.98f),
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
            ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 14, ContentMarginBottom = 14
        };
        _groupPopupModal.AddThemeStyleboxOverride("panel", popupBg);
        // The popup is centred on the panel with symmetric offsets, giving a 680 by 460 box.
        _groupPopupModal.SetAnchorsPreset(Control.LayoutPreset.Center);
        _groupPopupModal.OffsetLeft = -340f;
        _groupPopupModal.OffsetRight = 340f;
        _groupPopupModal.OffsetTop = -230f;
        _groupPopupModal.OffsetBottom = 230f;

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", 10);
        _groupPopupModal.AddChild(root);

        var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

        _groupPopupTitle = new Label
        {
            Text = "🛡️ Starwarden Group Details",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        _groupPopupTitle.AddThemeFontSizeOverride("font_size", 17);
        _groupPopupTitle.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.55f));
        header.AddChild(_groupPopupTitle);

        var closeBtn = new Button { Text = "✕", CustomMinimumSize = new Vector2(34f, 30f) };
        // Closing only hides the popup, and its content stays until the next OpenGroupViewPopup
        // call clears it.
        closeBtn.Pressed += () => _groupPopupModal.Visible = false;
        header.AddChild(closeBtn);
        root.AddChild(header);

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddChild(scroll);

        _groupPopupContent = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _groupPopupContent.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_groupPopupContent);

        // The popup is a child of this panel, so it is laid out relative to the panel, not the
        // whole screen.
        AddChild(_groupPopupModal);
    }

    /// <summary>Fills and shows the view-only popup for the currently selected group.</summary>
    private void OpenGroupViewPopup()
    {
        // Does nothing when no valid group is selected, which matches the view button being
        // disabled in that state.
        if (_selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count) return;

        // Old rows are queued for removal so each opening shows only the current group.
        foreach (var child in _groupPopupContent.GetChildren())
        {
            child.QueueFree();
        }

        var group = _groups[_selectedGroupIndex];
        // Total power uses the same CalculateGroupPower as the dropdown labels, so the title
        // agrees with the dropdown entry.
        long groupPower = CalculateGroupPower(group.HeroIds);

        _groupPopupTitle.Text = $"🛡️ {group.Name} — Total Power: {groupPower:N0}";

        // As in the summary cards, exactly four slot rows are shown, and missing ids render as
        // empty.
        for (int s = 0; s < 4; s++)
        {
            string label = SlotOrderLabels[s];
            string heroId = (group.HeroIds != null && s < group.HeroIds.Count)
                ? group.HeroIds[s] ?? ""
                : "";

            var def = GetHeroDef(heroId);
            var hero = GetOwnedHero(heroId);
            bool isEmpty = def == null || hero == null;

            // Each slot rendered as a row card in popup
            var slotRow = new PanelContainer
            {
                ClipContents = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            var rowStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.09f, 0.12f, 0.18f, 0.96f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = isEmpty ? new Color(0.25f, 0.3f, 0.38f) : GetRarityColor(def!.Rarity),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8
            };
            slotRow.AddThemeStyleboxOverride("panel", rowStyle);

            var rowHBox = new HBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            rowHBox.AddThemeConstantOverride("separation", 10);
            slotRow.AddChild(rowHBox);

            // Hero bust portrait, or empty-slot icon
            var popupPortrait = !isEmpty && def != null && hero != null
                ? StarwardenArtLoader.CreateFramedPortrait(heroId, StarwardenArtType.Bust, new Vector2(46f, 60f), def.Rarity, def.Class)
                : StarwardenArtLoader.CreateFramedPortrait(string.Empty, StarwardenArtType.Icon, new Vector2(46f, 60f), HeroRarity.Iron, HeroClass.Vanguard, true, "—");
            rowHBox.AddChild(popupPortrait);

            var textStack = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            textStack.AddThemeConstantOverride("separation", 4);
            rowHBox.AddChild(textStack);

            if (!isEmpty && def != null && hero != null)
            {
                // Full stats are derived from the definition's base stats, rarity, level and
                // stars, and power is then computed from those stats for the detail line.
                var stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, hero.Level, hero.Stars);
                var power = HeroStatCalculator.CalculatePower(stats, hero.Level, hero.Stars, def.Rarity);

                var topLine = new HBoxContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                };
                var lblSlotName = new Label
                {
                    Text = $"[{label}]  {GetClassGlyph(def.Class)} {HeroDefinitionLoader.GetHeroDisplayName(heroId)}  ({def.Rarity} · {def.Class})",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
                };
                lblSlotName.AddThemeFontSizeOverride("font_size", 14);
                lblSlotName.AddThemeColorOverride("font_color", GetRarityColor(def.Rarity));
                topLine.AddChild(lblSlotName);

                var lblHeroPwr = new Label
                {
                    Text = $"Lv.{hero.Level}  ★{hero.Stars}   |   ⚔️ Power: {power:N0}",
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                lblHeroPwr.AddThemeFontSizeOverride("font_size", 13);
                lblHeroPwr.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.55f));
                topLine.AddChild(lblHeroPwr);
                textStack.AddChild(topLine);

                // Voidbane comes straight from the definition, while the other six values come
                // from the calculated stats.
                var lblSubStats = new Label
                {
                    Text = $"Might: {stats.Might}  ·  Arcana: {stats.Arcana}  ·  Guard: {stats.Guard}  ·  Vitality: {stats.Vitality}  ·  Swiftness: {stats.Swiftness}  ·  Command: {stats.Command}  ·  Voidbane: {def.VoidbaneRating}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                lblSubStats.AddThemeFontSizeOverride("font_size", 12);
                lblSubStats.AddThemeColorOverride("font_color", new Color(0.82f, 0.9f, 0.98f));
                textStack.AddChild(lblSubStats);
            }
            else
            {
                var lblEmptySlot = new Label
                {
                    Text = $"[{label}]  — Empty Slot —"
                };
                lblEmptySlot.AddThemeFontSizeOverride("font_size", 13);
                lblEmptySlot.AddThemeColorOverride("font_color", new Color(0.55f, 0.6f, 0.68f));
                textStack.AddChild(lblEmptySlot);
            }

            _groupPopupContent.AddChild(slotRow);
        }

        // The popup is shown only after all rows are added, so it opens fully filled.
        _groupPopupModal.Visible = true;
    }
}
