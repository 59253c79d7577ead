/*
 * Builds three sections of an alliance hub panel from server data: a list of lords who can be
 * invited, the alliance log, and a view of crown succession and alliance activity. The invite list
 * is rebuilt from `_inviteData` into `_inviteListHost`. Each Invite button sends an invite,
 * fetches the same page of candidates again, and re-runs the list builder later through
 * CallDeferred. The log and succession views add cards to `_bodyVBox` from `_logs` and
 * `_successionData`. Their vote and auto-kick controls call the server, keep any overview it
 * returns, then await RefreshAllAndRebuildAsync. Two static helpers turn minute counts into short
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel
{
	/// <summary>
	/// Rebuilds the candidate list from scratch. Each row ends in one of three action states: a
	/// pending invite gives a dimmed card with a disabled "Invited" button and the time left; a
	/// cooldown gives a disabled "Declined" button; any other row gets an Invite button.
	/// </summary>
	private void PopulateInviteCandidateRows()
	{
		// Returns quietly when the host is missing or freed, for example when a deferred refresh
		// runs after the panel has closed.
		if (_inviteListHost == null || !GodotObject.IsInstanceValid(_inviteListHost))
		{
			return;
		}

		foreach (var child in _inviteListHost.GetChildren())
		{
			// QueueFree deletes the old rows at the end of the frame, not at once. The new cards
			// are added after them until that happens.
			child.QueueFree();
		}

		// A null or empty result shows one centred placeholder label instead of cards.
		if (_inviteData == null || _inviteData.Items.Count == 0)
		{
			_inviteListHost.AddChild(new Label
			{
				Text = "No lords found.",
				ThemeTypeVariation = "MutedLabel",
				HorizontalAlignment = HorizontalAlignment.Center
			});
			return;
		}

		// Worked out once per rebuild. With 5 pending out of 5 allowed, every Invite button starts
		// disabled. The >= also covers a count above the maximum.
		var inviteLimitReached = _inviteData.PendingInvites >= _inviteData.MaxPendingInvites;

		foreach (var row in _inviteData.Items)
		{
			var card = new PanelContainer
			{
				ThemeTypeVariation = "CardPanel",
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				ClipContents = true
			};
			// Rows with a pending invite are drawn at 75% opacity.
			if (row.InvitePending)
			{
				card.Modulate = new Color(1f, 1f, 1f, 0.75f);
			}

			var cardRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			cardRow.AddThemeConstantOverride("separation", 10);
			card.AddChild(cardRow);

			var nameColumn = new VBoxContainer
			{
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
				ClipContents = true
			};
			nameColumn.AddThemeConstantOverride("separation", 2);
			cardRow.AddChild(nameColumn);

			var nameLabel = new Label
			{
				Text = row.DisplayName,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
				AutowrapMode = TextServer.AutowrapMode.Off
			};
			nameLabel.AddThemeFontSizeOverride("font_size", 16);
			nameColumn.AddChild(nameLabel);

			var activityText = FormatInviteCandidateActivity(row.IsOnline, row.LastActiveMinutesAgo);
			var detailLabel = new Label
			{
				Text =
					$"⚡ {row.Power:N0}  ·  🏰 Lv.{row.CastleLevel}  ·  {activityText}",
				ThemeTypeVariation = "MutedLabel",
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
				AutowrapMode = TextServer.AutowrapMode.Off
			};
			nameColumn.AddChild(detailLabel);

			var actionColumn = new VBoxContainer
			{
				SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
				SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
			};
			actionColumn.AddThemeConstantOverride("separation", 4);
			cardRow.AddChild(actionColumn);

			// A pending invite is checked before the cooldown, so a row that has both shows only
			// the "Invited" state.
			if (row.InvitePending)
			{
				var statusLabel = new Label
				{
					Text = "Invited · " + FormatInviteDuration(row.InviteExpiresInMinutes) + " left",
					HorizontalAlignment = HorizontalAlignment.Right
				};
				statusLabel.AddThemeFontSizeOverride("font_size", 14);
				statusLabel.AddThemeColorOverride("font_color", UiStyle.Accent);
				actionColumn.AddChild(statusLabel);

				actionColumn.AddChild(new Button
				{
					Text = "✓ Invited",
					Disabled = true,
					CustomMinimumSize = new Vector2(112f, 48f)
				});
			}
			else if (row.CooldownMinutesLeft > 0)
			{
				var statusLabel = new Label
				{
					Text = "Try in " + FormatInviteDuration(row.CooldownMinutesLeft),
					ThemeTypeVariation = "MutedLabel",
					HorizontalAlignment = HorizontalAlignment.Right
				};
				statusLabel.AddThemeFontSizeOverride("font_size", 14);
				actionColumn.AddChild(statusLabel);

				actionColumn.AddChild(new Button
				{
					Text = "Declined",
					Disabled = true,
					CustomMinimumSize = new Vector2(112f, 48f)
				});
			}
			else
			{
				var capturedPlayerId = row.PlayerId;
				var inviteBtn = new Button
				{
					Text = "Invite",
					ThemeTypeVariation = "PrimaryButton",
					CustomMinimumSize = new Vector2(112f, 48f),
					Disabled = inviteLimitReached,
					TooltipText = inviteLimitReached ? "Invite limit reached" : ""
				};
				inviteBtn.Pressed += async () =>
				{
					// The button is disabled and shows an ellipsis while the request runs, which
					// blocks a second press. Nothing here turns it back on; the deferred rebuild
					// replaces the button.
					inviteBtn.Disabled = true;
					inviteBtn.Text = "…";

					var invResp = await NetworkClient.Instance.SendInviteAsync(capturedPlayerId);
					SetStatus(invResp.Message,
						invResp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);

					// Fetches again with the current query, sort and page, using a page size of
					// 20.
					var updated = await NetworkClient.Instance.GetInviteCandidatesAsync(_inviteQuery, _inviteSort, _invitePage, 20);
					// The UI changes are deferred until after the awaits, and the validity check
					// stops them if the panel was freed in the meantime.
					Callable.From(() =>
					{
						if (!GodotObject.IsInstanceValid(this))
						{
							return;
						}
						// If the refetch returns null, the old data stays and the list is still
						// rebuilt. The pressed button then comes back as a fresh, enabled Invite
						// button.
						if (updated != null)
						{
							_inviteData = updated;
						}
						if (_inviteSentLabel != null && GodotObject.IsInstanceValid(_inviteSentLabel) && _inviteData != null)
						{
							_inviteSentLabel.Text = $"Sent {_inviteData.PendingInvites}/{_inviteData.MaxPendingInvites}";
						}
						if (_inviteListHost != null && GodotObject.IsInstanceValid(_inviteListHost))
						{
							PopulateInviteCandidateRows();
						}
					}).CallDeferred();
				};
				actionColumn.AddChild(inviteBtn);
			}

			_inviteListHost.AddChild(card);
		}
	}

	/// <summary>
	/// Under 5 minutes counts as online. Otherwise integer division picks the unit: 45 gives "45m
	/// ago", 150 gives "2h ago", and 3000 gives "2d ago".
	/// </summary>
	private static string FormatInviteCandidateActivity(bool isOnline, int lastActiveMinutesAgo)
	{
		if (isOnline || lastActiveMinutesAgo < 5)
		{
			return "🟢 Online";
		}

		if (lastActiveMinutesAgo < 60)
		{
			return $"{lastActiveMinutesAgo}m ago";
		}

		if (lastActiveMinutesAgo < 1440)
		{
			return $"{lastActiveMinutesAgo / 60}h ago";
		}

		return $"{lastActiveMinutesAgo / 1440}d ago";
	}

	/// <summary>
	/// Days are rounded down: 2000 gives "1d". Hours from 60 to 1439 are rounded up: 61 and 90 both
	/// give "2h". Anything under 60, including zero or negative values, gives "&lt;1h".
	/// </summary>
	private static string FormatInviteDuration(int minutes)
	{
		if (minutes >= 1440)
		{
			return $"{minutes / 1440}d";
		}

		if (minutes >= 60)
		{
			return $"{Math.Max(1, (int)Math.Ceiling(minutes / 60.0))}h";
		}

		return "<1h";
	}

	/// <summary>
	/// Adds one card per entry, in the order of `_logs`. UTC times are shown in local time as "MMM
	/// dd HH:mm".
	/// </summary>
	private void BuildAllianceLogsSubView()
	{
		if (_logs.Count == 0)
		{
			_bodyVBox.AddChild(new Label { Text = "No alliance log entries recorded yet." });
			return;
		}

		foreach (var entry in _logs)
		{
			var row = CreateStyledRowCard();
			var l = new Label
			{
				Text =
					$"[{entry.CreatedUtc.ToLocalTime():MMM dd HH:mm}] [{entry.Category}] {entry.SummaryText}",
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			l.AddThemeFontSizeOverride("font_size", 12);
			row.AddChild(l);
			_bodyVBox.AddChild(row);
		}
	}

	/// <summary>
	/// Adds three cards in order: succession status with candidate votes, the auto-kick toggle, and
	/// the 30-day chart. Until `_successionData` is loaded, it shows only a loading label.
	/// </summary>
	private void BuildSuccessionAndActivitySubView(AllianceDetailDto detail)
	{
		// With no Me entry, the viewer counts as a Squire with no roles, so the Marshal check
		// below disables every vote button.
		var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
		var myRoles = detail.Me?.Roles ?? AllianceRole.None;
		var overview = _successionData;

		if (overview == null)
		{
			_bodyVBox.AddChild(new Label { Text = "Loading succession & activity overview..." });
			return;
		}

		// ==========================================
		// 1. KING SUCCESSION & STANDING STATUS
		// ==========================================
		var succCard = CreateStyledRowCard();
		var succV = new VBoxContainer();
		succV.AddThemeConstantOverride("separation", 6);
		succCard.AddChild(succV);

		var kingHeader = new Label
		{
			Text = $"👑 Crown Succession & King Standing — King {overview.KingDisplayName}",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		kingHeader.AddThemeFontSizeOverride("font_size", 14);
		kingHeader.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f, 1f));
		succV.AddChild(kingHeader);

		var statusText = "";
		// Auto-succession takes priority over an open poll. The 7-day and 14-day thresholds are
		// fixed text here; they are not read from the overview.
		if (!overview.IsAutoSuccessionDue)
		{
			if (!overview.IsSuccessionVoteOpen)
			{
				statusText =
					$"🟢 King active (Last login {overview.KingLastLoginUtc.ToLocalTime():MMM dd HH:mm} · {overview.KingOfflineDays:F1}d offline). Succession poll opens if King is offline 7+ days; auto-succession at 14+ days.";
			}
			else
			{
				statusText =
					$"🗳️ King offline for {overview.KingOfflineDays:F1}d — Marshal Succession Poll is OPEN (requires {overview.VotesNeededForMajority}/{overview.ActiveMarshalCount} Marshal votes).";
			}
		}
		else
		{
			statusText =
				$"⚠️ King offline for {overview.KingOfflineDays:F1}d — 14-day automatic succession threshold reached!";
		}

		var statusLabel = new Label { Text = statusText, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		statusLabel.AddThemeFontSizeOverride("font_size", 12);
		// The colour depends only on IsSuccessionVoteOpen. An auto-succession message with the
		// poll closed is therefore drawn in the green tone.
		statusLabel.AddThemeColorOverride("font_color", overview.IsSuccessionVoteOpen ? new Color(1f, 0.78f, 0.35f, 1f) : new Color(0.75f, 0.95f, 0.78f, 1f));
		succV.AddChild(statusLabel);

		// Eligible Candidate Rows (vote for Marshals)
		if (overview.Candidates != null && overview.Candidates.Count > 0)
		{
			var majorityHeader = new Label
			{
				Text =
					$"🎖️ Eligible Marshal Candidates ({overview.Candidates.Count}) — Majority Needed: {overview.VotesNeededForMajority} vote(s)",
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			majorityHeader.AddThemeFontSizeOverride("font_size", 13);
			majorityHeader.AddThemeColorOverride("font_color", new Color(0.88f, 0.92f, 1f, 1f));
			succV.AddChild(majorityHeader);

			foreach (var candidate in overview.Candidates)
			{
				var voteRow = new HBoxContainer();
				voteRow.AddThemeConstantOverride("separation", 10);
				succV.AddChild(voteRow);

				var candidateInfo = new Label
				{
					Text =
						$"⚔️ Marshal {candidate.DisplayName}  ·  🎖️ Lifetime Contrib: {candidate.TotalContribution:N0}  ·  📅 Weekly: {candidate.WeeklyContribution:N0}  ·  🗳️ Votes: {candidate.VoteCount}/{overview.VotesNeededForMajority}",
					SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
					AutowrapMode = TextServer.AutowrapMode.WordSmart
				};
				candidateInfo.AddThemeFontSizeOverride("font_size", 12);
				voteRow.AddChild(candidateInfo);

				// Voting needs all three: rank Marshal, an open poll, and the server's per-actor
				// permission. A false value from any one of them disables the button.
				var canDoVote = myRank == AllianceRank.Marshal
				               && overview.IsSuccessionVoteOpen
				               && overview.CanActorVote;

				// A disabled button uses the server's VoteDenyReason when it is not blank, and a
				// generic 7-day message otherwise. An enabled button describes the vote and the
				// majority it needs.
				var denyReasonStr = !canDoVote
					? !string.IsNullOrWhiteSpace(overview.VoteDenyReason)
						? overview.VoteDenyReason!
						: $"Marshal succession voting only opens when the King has been offline for 7+ days (currently {overview.KingOfflineDays:F1}d)."
					: $"Vote for Marshal {candidate.DisplayName} to succeed as King (transfers immediately upon reaching {overview.VotesNeededForMajority} votes).";

				var capturedCandidateId = candidate.PlayerId;
				// Shows "Voted" on the candidate whose id matches ActorVotedCandidateId. Every
				// other candidate shows "Vote".
				var voteBtn = new Button
				{
					Text = overview.ActorVotedCandidateId == candidate.PlayerId ? "✅ Voted" : "🗳️ Vote",
					CustomMinimumSize = new Vector2(96f, 32f),
					Disabled = !canDoVote,
					TooltipText = denyReasonStr
				};
				voteBtn.Pressed += async () =>
				{
					var voteResp = await NetworkClient.Instance.CastSuccessionVoteAsync(capturedCandidateId);
					SetStatus(voteResp.Message, voteResp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);

					// Keeps the previous overview when the response carries none, then rebuilds
					// the whole panel from refreshed data.
					if (voteResp.Overview != null)
					{
						_successionData = voteResp.Overview;
					}
					await RefreshAllAndRebuildAsync();
				};
				voteRow.AddChild(voteBtn);
			}
		}
		else
		{
			var noCandLabel = new Label { Text = "No active Marshals (R4) currently on the roster.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
			noCandLabel.AddThemeFontSizeOverride("font_size", 12);
			noCandLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.76f, 0.84f, 1f));
			succV.AddChild(noCandLabel);
		}

		_bodyVBox.AddChild(succCard);

		// ==========================================
		// 1b. INACTIVITY AUTO-KICK TOGGLE
		// ==========================================
		var autoKickCard = CreateStyledRowCard();
		var autoKickRow = new HBoxContainer();
		autoKickRow.AddThemeConstantOverride("separation", 12);
		autoKickCard.AddChild(autoKickRow);

		// The same action check sets both the disabled state and the tooltip, which shows the deny
		// reason to viewers who cannot edit settings.
		var canManageAutoKick = AlliancePermissions.Can(myRank, myRoles, AllianceAction.EditSettings);

		var autoKickCheck = new CheckBox
		{
			Text =
				$"🧹 Automatically remove Squires (R1) who are inactive for 14+ days (checked hourly · {overview.InactiveSquireCount} currently inactive)",
			ButtonPressed = overview.AutoKickInactiveSquires,
			Disabled = !canManageAutoKick,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			TooltipText = canManageAutoKick
				? "Toggle automatic removal of Squires (R1) who have not logged in for 14 or more days."
				: AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings)
		};
		// Sends the new checked state. Whether or not it succeeds, the rebuild then redraws the
		// checkbox from the refreshed overview.
		autoKickCheck.Toggled += async (bool pressed) =>
		{
			var toggleResp = await NetworkClient.Instance.SetAutoKickInactiveSquiresAsync(pressed);
			SetStatus(toggleResp.Message, toggleResp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);

			if (toggleResp.Overview != null)
			{
				_successionData = toggleResp.Overview;
			}
			await RefreshAllAndRebuildAsync();
		};
		autoKickRow.AddChild(autoKickCheck);
		_bodyVBox.AddChild(autoKickCard);

		// ==========================================
		// 2. 30-DAY ALLIANCE PROGRESS CHART
		// ==========================================
		var chartCard = CreateStyledRowCard();
		var chartV = new VBoxContainer();
		chartV.AddThemeConstantOverride("separation", 8);
		chartCard.AddChild(chartV);

		// A null activity list becomes an empty one. Totals and the peak are then 0, and no bars
		// are drawn.
		var pts = overview.Activity30Days ?? new List<AllianceDailyActivityPointDto>();
		var totalDonations = pts.Sum(p => p.DonationCount);
		var totalHelps = pts.Sum(p => p.HelpCount);
		var maxActive = pts.Count > 0 ? pts.Max(p => p.ActiveMemberCount) : 0;

		var chartHeader = new Label
		{
			Text =
				$"📊 30-Day Alliance Activity Chart — {totalDonations:N0} Donations · {totalHelps:N0} Helps Given · Peak {maxActive} Active Contributors/Day",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		chartHeader.AddThemeFontSizeOverride("font_size", 14);
		chartHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1f));
		chartV.AddChild(chartHeader);

		// Draw bar chart using standard Godot nodes
		var barChartCont = new HBoxContainer
		{
			CustomMinimumSize = new Vector2(720, 68),
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		barChartCont.AddThemeConstantOverride("separation", 3);
		chartV.AddChild(barChartCont);

		const float chartH = 48f;
		// Forcing the value to at least 1 avoids dividing by zero when every day has zero
		// donations and helps.
		var maxVal = Math.Max(1, pts.Count > 0 ? pts.Max(p => p.DonationCount + p.HelpCount) : 1);

		foreach (var pt in pts)
		{
			var combinedCount = pt.DonationCount + pt.HelpCount;
			// The ratio is clamped to 0.08 to 1, so quiet days still show a stub. With a maximum
			// of 50, a day with 10 gives 0.2: a bar 9.6 tall under a 38.4 spacer. A day with 0
			// gives a grey bar 4 tall under a 44.16 spacer.
			var ratio = Mathf.Clamp((float)combinedCount / maxVal, 0.08f, 1f);

			var dayCol = new VBoxContainer
			{
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
				TooltipText =
					$"{pt.Date}: {pt.DonationCount} Donations ({pt.TotalDonationValue:N0}), {pt.HelpCount} Helps Given ({pt.ActiveMemberCount} active members)"
			};
			// The spacer above and the bar below add up to about the 48-unit chart height, so all
			// bars line up at the bottom.
			dayCol.AddThemeConstantOverride("separation", 1);

			// Placeholder top area to anchor the bar bottom cleanly
			var topSpace = new Godot.Control
			{
				CustomMinimumSize = new Vector2(14, (1f - ratio) * chartH),
				MouseFilter = Control.MouseFilterEnum.Pass
			};
			dayCol.AddChild(topSpace);

			// The actual bar
			var barRect = new Godot.ColorRect
			{
				CustomMinimumSize = new Vector2(14, Math.Max(4, ratio * chartH)),
				Color = combinedCount > 0
					? new Color(0.28f, 0.76f, 0.96f, 0.92f)
					: new Color(0.24f, 0.28f, 0.36f, 0.65f),
				MouseFilter = Control.MouseFilterEnum.Pass
			};
			dayCol.AddChild(barRect);

			barChartCont.AddChild(dayCol);
		}

		_bodyVBox.AddChild(chartCard);
	}
}
