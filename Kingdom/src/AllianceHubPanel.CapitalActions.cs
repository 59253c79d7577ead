/*
 * Alliance capital actions for the hub panel: founding a capital at a map pin, posting and
 * removing wall heroes, upgrading tower slots, asking Alliance Help on building projects and
 * contributing resources to them. Most actions await one NetworkClient call and report its message
 * through SetStatus, in green on success and salmon otherwise. Where the response carries a
 * capital snapshot, it is stored in _capitalData. Each action then awaits
 * RefreshAllAndRebuildAsync so the view is drawn from fresh data. The nested
 * CapitalContributionForm holds the contribute dialog's slider selections and recomputes the merit
 * preview on every change.
 */
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class AllianceHubPanel : PanelContainer
{
	/// <summary>
	/// Copies the pin into the preview fields, spin boxes and zone picker before sending, so the
	/// form shows the point being founded. The rebuild runs on success and on failure, so the view
	/// never keeps stale capital data.
	/// </summary>
	private async Task FoundCapitalAtPinAsync(Godot.Range xSpin, Godot.Range ySpin, OptionButton zoneOpt, List<int> zoneIds, int newZoneId, int newX, int newY)
	{
		_capitalPreviewX = newX;
		_capitalPreviewY = newY;
		_capitalSelectedZoneId = newZoneId;

		xSpin.Value = newX;
		ySpin.Value = newY;

		// A zone id missing from zoneIds gives -1, and the zone picker then keeps its previous
		// selection.
		int zIdx = zoneIds.IndexOf(newZoneId);
		if (zIdx >= 0)
		{
			zoneOpt.Selected = zIdx;
		}
		
		SetStatus($"Founding Alliance Capital at ({newX}, {newY})...", Colors.LightSkyBlue);
		
		var resp = await NetworkClient.Instance.FoundCapitalAsync(
			newZoneId,
			newX,
			newY);

		if (resp.Success)
		{
			SetStatus(resp.Message, Colors.LightGreen);
			if (resp.Capital != null)
				_capitalData = resp.Capital;
			await RefreshAllAndRebuildAsync();
		}
		else
		{
			// === Requirement-failed path: show detailed blocking reasons in a dialog ===
			string detailText = resp.Message;
			// With null or empty FailedReasons the dialog shows only the message. With reasons "A"
			// and "B" it reads the message, a blank line, "Requirements not met:", then "• A" and
			// "• B" on separate lines.
			if ((resp.FailedReasons?.Count ?? 0) > 0)
			{
				detailText = resp.Message + "\n\nRequirements not met:\n• " + string.Join("\n• ", resp.FailedReasons!);
			}

			// The status line shows only the short message, and the full reason list goes into the
			// dialog.
			SetStatus(resp.Message, Colors.Salmon);

			var foundingFailDialog = new AcceptDialog
			{
				Title = "Capital Founding Blocked",
				DialogText = detailText
			};
			GetParent()?.AddChild(foundingFailDialog);
			foundingFailDialog.PopupCentered();

			await RefreshAllAndRebuildAsync();
		}
	}

	private static bool IsBannerInZone(AllianceBannerDto banner, int targetZid)
	{
		return banner.ZoneId == targetZid;
	}

	/// <summary>
	/// The key is stored before the rebuild so the rebuild draws the chosen sub-tab.
	/// </summary>
	private async Task SwitchCapitalSubTab(string key)
	{
		_capitalSubTab = key;
		await RefreshAllAndRebuildAsync();
	}

	private async Task RemoveCapitalWallPostAsync(Kingdom.Shared.Heroes.WallLayer capturedLayer, int capturedSlot)
	{
		var resp = await NetworkClient.Instance.RemoveCapitalWallPostAsync(capturedLayer, capturedSlot);
		SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
		if (resp.Capital != null)
			_capitalData = resp.Capital;
		await RefreshAllAndRebuildAsync();
	}

	private async Task UpgradeCapitalTowerSlotAsync(int wallLayerId, int slot)
	{
		// This response's capital is not read, so the new tower state comes only from the refresh.
		var resp = await NetworkClient.Instance.UpgradeCapitalTowerAsync(wallLayerId, slot);
		SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
		await RefreshAllAndRebuildAsync();
	}

	/// <summary>
	/// Adds one short part and one tooltip part for a resource. A resource with req of zero or less
	/// is skipped, which also avoids dividing by zero. For example, cur 750 and req 1,000 show 75%
	/// with 250 remaining. Cur 1,200 and req 1,000 are clamped to 100% with 0 remaining.
	/// </summary>
	private static void AppendCapitalProjectResourcePart(List<string> resParts, List<string> tipParts, string iconName, long cur, long req)
	{
		if (req <= 0L) return;

		long remNeed = Math.Max(0L, req - cur);
		double pct = Math.Clamp(cur * 100d / req, 0d, 100d);
		resParts.Add($"{iconName}: {GameLoopManager.FormatMetric(cur)}/{GameLoopManager.FormatMetric(req)} ({pct:0}%)");
		tipParts.Add($"{iconName}: {cur:N0} / {req:N0} (Remaining need: {remNeed:N0})");
	}

	private void OnContributeCapitalProjectPressed(CapitalProjectDto capturedProj)
	{
		OpenContributeCapitalProjectSubModal(capturedProj);
	}

	private async Task RequestCapitalProjectHelpAsync(Button helpBtn, CapitalProjectDto proj)
	{
		// The button is disabled at once so a second press cannot send again. The rebuild then
		// replaces it.
		helpBtn.Disabled = true;
		// A timer help request is registered only when the project has none yet. Helping all
		// alliance requests then covers it.
		if (!proj.HelpRequestId.HasValue)
		{
			await NetworkClient.Instance.RequestAllianceTimerHelpAsync("CapitalProject", (int)proj.Id, 0);
		}

		var resp = await NetworkClient.Instance.HelpAllAllianceRequestsAsync();
		SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
		await RefreshAllAndRebuildAsync();
	}

	// Wall-post controls of the capital overview, recreated by BuildCapitalView. Each layer and
	// slot item carries its WallLayer value or 0-based slot index as the item id; the hero items
	// are index-aligned with _capitalHeroIds.
	private OptionButton? _capitalLayerOpt;
	private OptionButton? _capitalSlotOpt;
	private OptionButton? _capitalHeroOpt;
	private List<string> _capitalHeroIds = new();

	private async void AssignAllianceCapitalHeroToWall()
	{
		// With no hero listed the post button is disabled, so a valid pick maps into the id list.
		if (_capitalHeroOpt.Selected < 0 || _capitalHeroOpt.Selected >= _capitalHeroIds.Count) return;
		// Layer and slot come from item ids, not positions, while the hero comes from the selected
		// position in _capitalHeroIds.
		var layer = (Kingdom.Shared.Heroes.WallLayer)_capitalLayerOpt.GetItemId(_capitalLayerOpt.Selected);
		int slotIndex = _capitalSlotOpt.GetItemId(_capitalSlotOpt.Selected);
		string heroId = _capitalHeroIds[_capitalHeroOpt.Selected];

		var resp = await NetworkClient.Instance.SetCapitalWallPostAsync(layer, slotIndex, heroId);
		SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
		if (resp.Capital != null)
			_capitalData = resp.Capital;
		await RefreshAllAndRebuildAsync();
	}

	/// <summary>
	/// Discards the task so the async removal fits a void callback. The tower build wrapper below
	/// works the same way.
	/// </summary>
	private void RemoveCapitalWallPost(Kingdom.Shared.Heroes.WallLayer layer, int slotIndex)
		=> _ = RemoveCapitalWallPostAsync(layer, slotIndex);

	private void BuildCapitalWatchTower(int wallLayerId, int slot)
		=> _ = UpgradeCapitalTowerSlotAsync(wallLayerId, slot);

	/// <summary>
	/// Alliance Help on a building project's timer, as RequestCapitalProjectHelpAsync does for a
	/// known project: the project is looked up in the loaded works list by id.
	/// </summary>
	private async void ExecuteSendCapitalProjectHelp(long projectId)
	{
		// A missing projects list, a missing project list or an unknown id ends silently with no
		// request.
		var proj = _capitalProjectsData?.ActiveProjects?.FirstOrDefault(p => p.Id == projectId);
		if (proj == null) return;
		if (!proj.HelpRequestId.HasValue)
		{
			await NetworkClient.Instance.RequestAllianceTimerHelpAsync("CapitalProject", (int)proj.Id, 0);
		}

		var resp = await NetworkClient.Instance.HelpAllAllianceRequestsAsync();
		SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
		await RefreshAllAndRebuildAsync();
	}

	/// <summary>
	/// Sends the contribute dialog's selection (the _sel fields) for the project. The dialog closes
	/// whatever the outcome; a success refetches the game state so the resource bar shows what was
	/// spent.
	/// </summary>
	private async void ExecuteContributeCapitalProject(long projectId)
	{
		// Guards against repeat submits while the request is in flight.
		_submitContributeBtn.Disabled = true;
		// Speedup is chosen in minutes and sent in seconds, e.g. 15 minutes sends 900.
		var response = await NetworkClient.Instance.ContributeToCapitalProjectAsync(
			projectId, _selFood, _selWood, _selStone, _selIron, _selGold, _selFunds, _selSpeedupMins * 60);

		_subModalPanel!.Visible = false;
		SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

		// The refetch happens only on success and only when a game loop exists.
		if (response.Success && GameLoopManager.Instance != null)
		{
			var state = await NetworkClient.Instance.FetchGameStateAsync();
			if (state != null)
				GameLoopManager.Instance.HandleStateReceived(state);
		}

		await RefreshAllAndRebuildAsync();
	}

	/// <summary>
	/// State of one open contribute dialog. Each slider's change handler writes its value through a
	/// setter and then refreshes the merit preview. Panel gives access to the sub-modal body that
	/// receives the slider rows.
	/// </summary>
	private sealed class CapitalContributionForm
	{
		public long SelFood;
		public long SelWood;
		public long SelStone;
		public long SelIron;
		public long SelGold;
		public long SelFunds;
		public int SelSpeedupMins;
		/// <summary>
		/// Merit already earned today. It feeds the merit calculation and is compared with SoftCap
		/// for the banner.
		/// </summary>
		public long DailyEarned;
		public Label PreviewMeritLbl = null!;
		public long SoftCap;
		public Label SoftCapBanner = null!;
		public CapitalProjectDto Proj = null!;
		public List<(HSlider slider, long maxAllowed)> SlidersToFill = new();
		public AllianceHubPanel Panel = null!;
		public Button? SubmitBtn;
		public long CapturedProjectId;

		internal void UpdateMeritPreview()
		{
			// The rules take all selected amounts plus speedup in seconds and today's earned
			// merit. They return the merit granted, the raw merit and whether the soft cap reduced
			// it.
			var (meritEarned, rawMerit, isSoftCapHit) = CapitalRules.CalculateContributionMerit(
				SelFood, SelWood, SelStone, SelIron, SelGold, SelFunds, SelSpeedupMins * 60, DailyEarned);

			// Raw merit is shown only when the soft cap changed the result.
			PreviewMeritLbl.Text = isSoftCapHit ? $"🎖️ You'll earn {meritEarned:N0} Merit (Raw: {rawMerit:N0} · 50% Daily Soft Cap applied)" : $"🎖️ You'll earn {meritEarned:N0} Merit";

			// Refresh the soft-cap banner live as the slider moves.
			if (DailyEarned >= SoftCap || isSoftCapHit)
			{
				// The warning banner shows once today's merit has reached the cap, or when this
				// contribution would cross it.
				SoftCapBanner.Text = $"⚠️ Daily Merit Soft Cap ({DailyEarned:N0} / {SoftCap:N0} today): Merit above {SoftCap:N0}/day is earned at 50% rate.";
				SoftCapBanner.Modulate = new Color(1.00f, 0.78f, 0.35f, 1f);
			}
			else
			{
				SoftCapBanner.Text = $"📊 Daily Merit: {DailyEarned:N0} / {SoftCap:N0} full-rate Merit earned today (50% soft cap after {SoftCap:N0}).";
				SoftCapBanner.Modulate = new Color(0.72f, 0.95f, 0.78f, 1f);
			}
		}

		internal void AddResourceSlider(string labelText, long playerHave, long remNeed, Action<long> onValChanged)
		{
			// Only projects still in Funding accept contributions; the cap is the smaller of what the player
			// holds and what the project still needs, e.g. have 5,000, need 1,200 gives 1,200.
			long maxAllowed = Proj.Status == CapitalProjectStatus.Funding
				? Math.Max(0L, Math.Min(playerHave, remNeed))
				: 0L;

			var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			box.AddThemeConstantOverride("separation", 2);

			var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			box.AddChild(row);

			var resLbl = new Label
			{
				Text = $"{labelText}  (Need: {remNeed:N0} · You Have: {playerHave:N0})",
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			resLbl.AddThemeFontSizeOverride("font_size", 12);
			row.AddChild(resLbl);

			var valLbl = new Label
			{
				Text = "0",
				CustomMinimumSize = new Vector2(90, 0),
				HorizontalAlignment = HorizontalAlignment.Right
			};
			valLbl.AddThemeFontSizeOverride("font_size", 12);
			valLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
			row.AddChild(valLbl);

			// MaxValue stays at least 1 so the range is never empty, and a zero cap makes the
			// slider read-only. Caps of 1,000 or more step by 100.
			var slider = new HSlider
			{
				MinValue = 0,
				MaxValue = Math.Max(1L, maxAllowed),
				Step = maxAllowed >= 1000L ? 100 : 1,
				Value = 0,
				Editable = maxAllowed > 0L,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
			};
			slider.ValueChanged += (val) =>
			{
				// The value is rounded and capped before use, so e.g. 1,200.4 becomes 1,200.
				long v = Math.Min((long)Math.Round(val), maxAllowed);
				valLbl.Text = $"{v:N0}";
				onValChanged(v);
				UpdateMeritPreview();
			};
			box.AddChild(slider);

			// Only editable sliders are registered, so filling them never touches a zero-cap
			// resource.
			if (maxAllowed > 0L)
				SlidersToFill.Add((slider, maxAllowed));

			// Rows are appended to the shared sub-modal body in call order.
			Panel._subModalBody.AddChild(box);
		}

		/// <summary>
		/// These setters serve as the sliders' onValChanged callbacks. They skip the preview
		/// because the slider handler refreshes it right after.
		/// </summary>
		internal void SetFood(long v) => SelFood = v;

		internal void SetWood(long v) => SelWood = v;

		internal void SetStone(long v) => SelStone = v;

		internal void SetIron(long v) => SelIron = v;

		internal void SetGold(long v) => SelGold = v;

		internal void SetFunds(long v) => SelFunds = v;

		internal void OnSpeedupChanged(double v)
		{
			// The speedup slider reports minutes, which are rounded to a whole number.
			SelSpeedupMins = (int)Math.Round(v);
			UpdateMeritPreview();
		}

		/// <summary>
		/// Setting Value raises ValueChanged. Each slider then updates its label, its selection
		/// field and the preview as if dragged to its cap.
		/// </summary>
		internal void FillAllSliders()
		{
			foreach (var (slider, maxAllowed) in SlidersToFill)
				slider.Value = maxAllowed;
		}
	}
}
