/*
 * Builds the alliance discipline tab as a vertical stack of cards added to _bodyVBox. It first
 * shows the viewer's own standing, with an appeal button for each active sanction. Members who can
 * manage discipline then also get an issuing console, escalation alerts, King confirmation
 * requests and an appeals table. Data comes from _disciplineData when it is loaded; the viewer's
 * own sanctions fall back to the detail DTO. Each network action reports its result through
 * SetStatus and then awaits RefreshAllAndRebuildAsync, so the view is rebuilt from fresh state
 * rather than patched in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
	private void BuildDisciplineView(AllianceDetailDto detail)
	{
		// With no member record, rank falls back to Squire and roles to None, so the permission
		// checks below still run instead of failing on null.
		var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
		var myRoles = detail.Me?.Roles ?? Kingdom.Shared.Alliances.AllianceRole.None;

		// Panel 1: My Standing
		var standingCard = CreateStyledRowCard();
		var standing = new VBoxContainer();
		standing.AddThemeConstantOverride("separation", 6);
		standingCard.AddChild(standing);

		// Prefers the overview's list, then the member record's list, then an empty list, so the
		// Count checks and the loop below never see null.
		var activeList = _disciplineData?.MyActiveSanctions ?? detail.Me?.ActiveSanctions ?? new List<ActiveSanctionDto>();
		// Shows 0 warnings until the discipline overview has been loaded.
		int recentWarnings = _disciplineData?.MyWarningsLast30Days ?? 0;

		var standingText = new Label
		{
			Text = activeList.Count == 0
				? $"✅ Your Alliance Standing: In Good Standing (Warnings last 30d: {recentWarnings})"
				: $"⚠️ Your Alliance Standing: {activeList.Count} Active Sanction(s) (Warnings last 30d: {recentWarnings})",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		standingText.AddThemeFontSizeOverride("font_size", 14);
		// Green when there are no sanctions; amber as soon as any sanction is active.
		standingText.AddThemeColorOverride("font_color", activeList.Count == 0 ? Godot.Colors.LightGreen : new Godot.Color(1.0f, 0.78f, 0.35f));
		standing.AddChild(standingText);

		foreach (var s in activeList)
		{
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 8);
			standing.AddChild(row);

			// A null expiry means the sanction has no end and is shown as a permanent record;
			// otherwise the UTC time is converted to local time for display.
			var expString = s.ExpiresUtc == null ? "Permanent Record" : $"Expires: {s.ExpiresUtc.Value.ToLocalTime():MMM dd HH:mm}";
			var sanctionLabel = new Label
			{
				Text = $"• [{s.SanctionType}{(s.SanctionType == SanctionType.ContributionPenalty ? $" (-{s.PenaltyPercent}% Contribution)" : "")}] {s.ReasonCategory}: \"{s.Note}\" — Issued by {s.IssuerDisplayName} ({expString})",
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			sanctionLabel.AddThemeFontSizeOverride("font_size", 12);
			row.AddChild(sanctionLabel);

			// Each button's handler keeps its own row's sanction, so pressing it opens the appeal
			// for that sanction only.
			var capturedSanction = s;
			// Once an appeal outcome exists it replaces the "Appeal" caption, and the button stays
			// disabled whenever CanAppeal is false.
			var appealBtn = new Button
			{
				Text = $"📜 {(s.AppealOutcome != null ? $"{s.AppealOutcome}" : "Appeal")}",
				CustomMinimumSize = new Vector2(105, 32),
				Disabled = !s.CanAppeal,
				TooltipText = s.CanAppeal
					? "Submit a formal appeal (up to 300 characters) for review by the King or a non-issuing Marshal."
					: "An appeal has already been submitted for this sanction."
			};
			appealBtn.Pressed += () => OpenAppealSubModal(capturedSanction);
			row.AddChild(appealBtn);
		}

		_bodyVBox.AddChild(standingCard);

		// Any one of the server flag or the four locally checked actions is enough to unlock the
		// officer panels.
		var canManage = _disciplineData?.CanManageDiscipline == true
			|| AlliancePermissions.Can(myRank, myRoles, AllianceAction.IssueWarning)
			|| AlliancePermissions.Can(myRank, myRoles, AllianceAction.IssueMute)
			|| AlliancePermissions.Can(myRank, myRoles, AllianceAction.ReviewAppeal)
			|| AlliancePermissions.Can(myRank, myRoles, AllianceAction.ConfirmMarshalDiscipline);

		// Ordinary members stop here, so only the standing card is built for them.
		if (!canManage)
		{
			return;
		}

		// Panel 2: Officer Issuing Console
		var issuePanel = CreateStyledRowCard();
		var issueVBox = new VBoxContainer();
		issueVBox.AddThemeConstantOverride("separation", 8);
		issuePanel.AddChild(issueVBox);

		var consoleHeader = new Label
		{
			Text = "⚖️ Officer Discipline Console (Strict Rank Hierarchy Enforced — Cannot sanction equal or higher rank)",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		consoleHeader.AddThemeFontSizeOverride("font_size", 13);
		consoleHeader.AddThemeColorOverride("font_color", new Godot.Color(0.96f, 0.86f, 0.42f));
		issueVBox.AddChild(consoleHeader);

		var inputs = new HBoxContainer();
		inputs.AddThemeConstantOverride("separation", 8);
		issueVBox.AddChild(inputs);

		var targetOpt = new OptionButton();
		targetOpt.CustomMinimumSize = new Vector2(180, 34);
		targetOpt.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		targetOpt.TooltipText = "Select a strictly lower-ranked member.";
		// Keeps only members whose rank compares strictly lower than the viewer's. Items are added
		// in list order, so the OptionButton index equals the list index used by the Issue
		// handler.
		var targetMemberList = _members.Where(m => m.Rank < myRank).ToList();
		foreach (var m in targetMemberList)
		{
			targetOpt.AddItem($"{m.DisplayName} ({AllianceDisplayNames.GetRankName(m.Rank)})");
		}
		// The placeholder item has index 0 and no matching member, so the Issue button is disabled
		// and the handler's bounds check rejects it.
		if (targetMemberList.Count == 0)
		{
			targetOpt.AddItem("(No lower-ranked members)");
		}
		inputs.AddChild(targetOpt);

		var typeOpt = new OptionButton();
		typeOpt.CustomMinimumSize = new Vector2(165, 34);
		// The handler maps typeOpt.Selected back into this array, so the item order here must
		// match the array order.
		var sanctionTypes = new[] { SanctionType.Warning, SanctionType.Mute, SanctionType.FeatureBan, SanctionType.ContributionPenalty, SanctionType.Demotion, SanctionType.Kick };
		foreach (var ts in sanctionTypes)
		{
			typeOpt.AddItem(ts.ToString());
		}
		inputs.AddChild(typeOpt);

		var durOpt = new OptionButton();
		durOpt.CustomMinimumSize = new Vector2(110, 34);
		durOpt.TooltipText = "Duration for Mute (15m/1h/6h/24h/7d) or FeatureBan.";
		// durMins and durLabels are parallel arrays, and the handler reads minutes by selected
		// index. For example, index 3 gives 1440 minutes (24h), and index 5 gives 10080 (7 days).
		var durMins = new[] { 15, 60, 360, 1440, 4320, 10080 };
		var durLabels = new[] { "15m", "1h", "6h", "24h", "3d", "7d" };
		for (int i = 0; i < durMins.Length; i++)
		{
			durOpt.AddItem(durLabels[i], durMins[i]);
		}
		inputs.AddChild(durOpt);

		var inputs2 = new HBoxContainer();
		inputs2.AddThemeConstantOverride("separation", 8);
		issueVBox.AddChild(inputs2);

		var featOpt = new OptionButton();
		featOpt.CustomMinimumSize = new Vector2(150, 34);
		featOpt.TooltipText = "Feature scope (used when SanctionType is FeatureBan).";
		var featFlags = new[] { AllianceFeature.Chat, AllianceFeature.Shop, AllianceFeature.Storehouse, AllianceFeature.Rallies };
		foreach (var f in featFlags)
		{
			featOpt.AddItem(f.ToString());
		}
		inputs2.AddChild(featOpt);

		// Allows 10% up to the shared maximum in steps of 5, so a penalty can never be entered
		// below 10%.
		var penSpin = new SpinBox { MinValue = 10, MaxValue = AlliancePermissions.MaxContributionPenaltyPct, Step = 5, Value = 10, Prefix = "Fine ", Suffix = "%" };
		penSpin.CustomMinimumSize = new Vector2(110, 34);
		penSpin.TooltipText = "Contribution penalty % (10%–50% of current week's contribution; >20% by Marshal requires King confirmation).";
		inputs2.AddChild(penSpin);

		// The note is capped at 200 characters on entry and trimmed before sending.
		var reasonEdit = new LineEdit { PlaceholderText = "Mandatory reason note (logged in Discipline Log)...", MaxLength = 200, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(200, 34) };
		inputs2.AddChild(reasonEdit);

		var issueBtn = new Button
		{
			Text = "⚖️ Issue",
			CustomMinimumSize = new Vector2(100, 34),
			Disabled = targetMemberList.Count == 0
		};
		issueBtn.Pressed += async () =>
		{
			// Ignores presses with no real member selected, including the placeholder item when no
			// lower-ranked member exists.
			if (targetOpt.Selected < 0 || targetOpt.Selected >= targetMemberList.Count) return;
			var target = targetMemberList[targetOpt.Selected];
			// Clamping turns a selection of -1 (nothing selected) into the first option instead of
			// an out-of-range index.
			var selectedSanction = sanctionTypes[Math.Clamp(typeOpt.Selected, 0, sanctionTypes.Length - 1)];
			int dur = durMins[Math.Clamp(durOpt.Selected, 0, durMins.Length - 1)];
			var selFeat = featFlags[Math.Clamp(featOpt.Selected, 0, featFlags.Length - 1)];
			// The SpinBox value is a double; rounding gives a whole percent, for example 15.0
			// becomes 15.
			int fine = (int)Math.Round(penSpin.Value);

			// A duration is always sent, whatever the sanction type. A penalty percent is sent
			// only for ContributionPenalty, and a feature only for FeatureBan (None otherwise).
			// The reason category is fixed to "RuleViolation".
			var r = await NetworkClient.Instance.IssueAllianceSanctionAsync(
				target.PlayerId,
				selectedSanction,
				"RuleViolation",
				reasonEdit.Text.Trim(),
				durationMinutes: dur,
				penaltyPercent: selectedSanction == SanctionType.ContributionPenalty ? fine : null,
				restrictedFeatures: selectedSanction == SanctionType.FeatureBan ? selFeat : AllianceFeature.None);

			SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
			// Storing the returned overview before the rebuild lets the new view reflect the
			// server's state straight away.
			if (r.Overview != null) _disciplineData = r.Overview;
			await RefreshAllAndRebuildAsync();
		};
		inputs2.AddChild(issueBtn);

		_bodyVBox.AddChild(issuePanel);

		// Panel 3: 3-Warning Escalation Alerts
		var escalationCandidates = _disciplineData?.EscalationCandidates ?? new List<EscalationCandidateDto>();
		// The alerts section, header included, is left out entirely when there are no candidates.
		if (escalationCandidates.Count > 0)
		{
			var subHeader = new Label
			{
				Text = $"🚨 3-Warning Escalation Alerts ({escalationCandidates.Count} member(s) with ≥3 warnings in 30 days)",
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			subHeader.AddThemeFontSizeOverride("font_size", 13);
			subHeader.AddThemeColorOverride("font_color", Godot.Colors.Salmon);
			_bodyVBox.AddChild(subHeader);

			foreach (var candidate in escalationCandidates)
			{
				var escCard = CreateStyledRowCard();
				var escRow = new HBoxContainer();
				escRow.AddThemeConstantOverride("separation", 8);
				escCard.AddChild(escRow);

				var escLabel = new Label
				{
					Text = $"⚠️ {candidate.DisplayName} ({AllianceDisplayNames.GetRankName(candidate.Rank)}) — {candidate.WarningsLast30Days} warnings in last 30d. Recommend 24h Mute or Demotion.",
					SizeFlagsHorizontal = SizeFlags.ExpandFill,
					AutowrapMode = TextServer.AutowrapMode.WordSmart
				};
				escLabel.AddThemeFontSizeOverride("font_size", 12);
				escRow.AddChild(escLabel);

				// Captured per candidate so each button sanctions its own row's player.
				int capturedPid = candidate.PlayerId;
				var muteEscBtn = new Button
				{
					Text = "🔇 24h Mute",
					CustomMinimumSize = new Vector2(105, 32),
					Disabled = !AlliancePermissions.Can(myRank, myRoles, AllianceAction.IssueMute, candidate.Rank)
				};
				muteEscBtn.Pressed += async () =>
				{
					var r = await NetworkClient.Instance.IssueAllianceSanctionAsync(
						capturedPid,
						SanctionType.Mute,
						"Escalation",
						"Escalation: 3 warnings in 30 days",
						durationMinutes: 1440,
						penaltyPercent: null,
						restrictedFeatures: AllianceFeature.None);
					SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
					await RefreshAllAndRebuildAsync();
				};
				escRow.AddChild(muteEscBtn);

				_bodyVBox.AddChild(escCard);
			}
		}

		// Panel 4: Marshal Confirmation Requests (King only)
		var pendingConfirmations = _disciplineData?.PendingKingConfirmations ?? new List<ActiveSanctionDto>();
		// Only shown when the overview lists sanctions awaiting confirmation; non-Kings see the
		// rows with disabled buttons.
		if (pendingConfirmations.Count > 0)
		{
			var subHeader = new Label
			{
				Text = $"👑 Pending King Confirmation ({pendingConfirmations.Count})",
			};
			subHeader.AddThemeFontSizeOverride("font_size", 13);
			subHeader.AddThemeColorOverride("font_color", new Godot.Color(1.0f, 0.88f, 0.42f));
			_bodyVBox.AddChild(subHeader);

			foreach (var conf in pendingConfirmations)
			{
				var confCard = CreateStyledRowCard();
				var confRow = new HBoxContainer();
				confRow.AddThemeConstantOverride("separation", 8);
				confCard.AddChild(confRow);

				var confLabel = new Label
				{
					Text = $"Fine {conf.PenaltyPercent}% on {conf.TargetDisplayName} by Marshal {conf.IssuerDisplayName}: \"{conf.Note}\"",
					SizeFlagsHorizontal = SizeFlags.ExpandFill,
					AutowrapMode = TextServer.AutowrapMode.WordSmart
				};
				confLabel.AddThemeFontSizeOverride("font_size", 12);
				confRow.AddChild(confLabel);

				// The sanction id is captured so both Confirm and Reject act on this row's
				// request.
				int capturedSid = conf.Id;
				var confirmBtn = new Button
				{
					Text = "✅ Confirm",
					CustomMinimumSize = new Vector2(96, 32),
					Disabled = myRank != AllianceRank.King
				};
				confirmBtn.Pressed += async () =>
				{
					var r = await NetworkClient.Instance.ConfirmMarshalSanctionAsync(capturedSid, confirm: true);
					SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
					await RefreshAllAndRebuildAsync();
				};
				confRow.AddChild(confirmBtn);

				var rejectBtn = new Button
				{
					Text = "✖ Reject",
					CustomMinimumSize = new Vector2(88, 32),
					Disabled = myRank != AllianceRank.King
				};
				rejectBtn.Pressed += async () =>
				{
					// Uses the same call as Confirm, with confirm set to false to reject the fine.
					var r = await NetworkClient.Instance.ConfirmMarshalSanctionAsync(capturedSid, confirm: false);
					SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
					await RefreshAllAndRebuildAsync();
				};
				confRow.AddChild(rejectBtn);

				_bodyVBox.AddChild(confCard);
			}
		}

		// Panel 5: Pending Appeals & Resolution Table
		var pendingAppeals = _disciplineData?.PendingAppeals ?? new List<SanctionAppealDto>();
		// The header is always shown for managers and counts every pending appeal, even those
		// beyond the display cap below.
		var appealHeader = new Label
		{
			Text = $"📜 Sanction Appeals ({pendingAppeals.Count})",
		};
		appealHeader.AddThemeFontSizeOverride("font_size", 13);
		appealHeader.AddThemeColorOverride("font_color", new Godot.Color(0.95f, 0.85f, 0.42f));
		_bodyVBox.AddChild(appealHeader);

		// This is the last section, so returning early skips nothing else.
		if (pendingAppeals.Count == 0)
		{
			_bodyVBox.AddChild(new Label { Text = "No pending appeals." });
			return;
		}

		// At most 15 appeal rows are built, so a long backlog does not flood the panel.
		foreach (var ap in pendingAppeals.Take(15))
		{
			var apCard = CreateStyledRowCard();
			var apRow = new HBoxContainer();
			apRow.AddThemeConstantOverride("separation", 8);
			apCard.AddChild(apRow);

			var apLabel = new Label
			{
				Text = $"[{ap.Outcome}] {ap.AppellantDisplayName} appealing {ap.SanctionType}: \"{ap.AppealText}\"" +
					(string.IsNullOrWhiteSpace(ap.ReviewerNote) ? "" : $"\nResolution ({ap.ReviewedByDisplayName}): {ap.ReviewerNote}"),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			apLabel.AddThemeFontSizeOverride("font_size", 12);
			apRow.AddChild(apLabel);

			// Review buttons appear only for appeals still pending, and only for viewers ranked
			// Marshal or higher.
			if (ap.Outcome == AppealOutcome.Pending && myRank >= AllianceRank.Marshal)
			{
				int capturedAppealId = ap.Id;
				var overBtn = new Button
				{
					Text = "✅ Overturn",
					CustomMinimumSize = new Vector2(100, 32),
					TooltipText = "Overturn this sanction and restore any deducted contribution points."
				};
				overBtn.Pressed += async () =>
				{
					// The reviewer note is a fixed text; the reviewer cannot type a note here.
					var r = await NetworkClient.Instance.ReviewAllianceAppealAsync(capturedAppealId, AppealOutcome.Overturned, "Overturned upon appeal review.");
					SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
					await RefreshAllAndRebuildAsync();
				};
				apRow.AddChild(overBtn);

				var uphBtn = new Button
				{
					Text = "⚖️ Uphold",
					CustomMinimumSize = new Vector2(90, 32),
					TooltipText = "Uphold the original sanction."
				};
				uphBtn.Pressed += async () =>
				{
					var r = await NetworkClient.Instance.ReviewAllianceAppealAsync(capturedAppealId, AppealOutcome.Upheld, "Sanction upheld after review.");
					SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
					await RefreshAllAndRebuildAsync();
				};
				apRow.AddChild(uphBtn);
			}

			_bodyVBox.AddChild(apCard);
		}
	}

	/// <summary>
	/// Reuses the shared sub-modal: ClearSubModal resets it with a title, and controls are then
	/// added to _subModalBody. The submit handler closes it and rebuilds the whole view.
	/// </summary>
	private void OpenAppealSubModal(ActiveSanctionDto sanction)
	{
		ClearSubModal($"📜 Appeal {sanction.SanctionType} Sanction");

		var description = new Label
		{
			Text = $"Reason on record: \"{sanction.Note}\" (Issued by {sanction.IssuerDisplayName})",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_subModalBody.AddChild(description);

		var appealEdit = new TextEdit
		{
			PlaceholderText = "Explain why this sanction should be overturned or reduced (up to 300 characters)...",
			CustomMinimumSize = new Vector2(440, 100)
		};
		_subModalBody.AddChild(appealEdit);

		var submitBtn = new Button
		{
			Text = "📜 Submit Formal Appeal",
			CustomMinimumSize = new Vector2(190, 38)
		};
		submitBtn.Pressed += async () =>
		{
			string cleanText = appealEdit.Text.Trim();
			// The text is trimmed first and then cut to 300 characters; a 350-character appeal
			// sends only its first 300. Empty text is still submitted.
			if (cleanText.Length > 300)
			{
				cleanText = cleanText.Substring(0, 300);
			}

			var r = await NetworkClient.Instance.SubmitAllianceAppealAsync(sanction.Id, cleanText);
			// The modal closes once the server replies, whether or not the appeal succeeded; the
			// message is shown in the status line instead.
			_subModalPanel.Visible = false;
			SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
			if (r.Overview != null)
			{
				// Keeps the server's returned overview so the rebuild reflects the new appeal at
				// once.
				_disciplineData = r.Overview;
			}
			await RefreshAllAndRebuildAsync();
		};
		_subModalBody.AddChild(submitBtn);
	}
}
