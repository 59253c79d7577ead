using Godot;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Alliances;
using Kingdom.Client.UI;

public partial class GameLoopManager
{
	private void SetupChatPanelTabs()
	{
		if (_chatPanel != null)
			_chatPanel.ClipContents = true;

		var vbox = GetNode<VBoxContainer>("CanvasLayer/ChatPanel/VBox");
		var chatTitle = GetNode<Label>("CanvasLayer/ChatPanel/VBox/ChatTitle");
		chatTitle.Visible = false;

		if (_chatBox != null)
			_chatBox.Visible = false;

		var tabHeader = new HBoxContainer
		{
			Name = "TabHeader"
		};
		tabHeader.AddThemeConstantOverride("separation", 6);

		_tabChatBtn = new Button
		{
			Text = "💬 Realm Chat",
			CustomMinimumSize = new Vector2(115, 32)
		};

		_tabAllianceChatBtn = new Button
		{
			Text = "🛡️ Alliance",
			CustomMinimumSize = new Vector2(105, 32)
		};

		_tabLogBtn = new Button
		{
			Text = "📜 Event Log",
			CustomMinimumSize = new Vector2(105, 32)
		};

		tabHeader.AddChild(_tabChatBtn);
		tabHeader.AddChild(_tabAllianceChatBtn);
		tabHeader.AddChild(_tabLogBtn);
		vbox.AddChild(tabHeader);
		// The tab header goes to index 0 and the later widgets to indexes 1–4, so the panel order
		// is tabs, pinned strip, realm chat, alliance chat, log. Any other child already in the
		// VBox is pushed below these.
		vbox.MoveChild(tabHeader, 0);

		// Pinned notice strip above scroll content (visible only on alliance channel when Notices has a pin).
		_allianceChatPinnedStrip = new PanelContainer
		{
			Name = "AllianceChatPinnedStrip",
			Visible = false,
			ClipContents = true,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		var pinnedBg = new StyleBoxFlat
		{
			BgColor = new Color(0.18f, 0.16f, 0.08f, 0.95f),
			BorderColor = new Color(0.95f, 0.8f, 0.32f, 0.9f),
			BorderWidthLeft = 3,
			CornerRadiusTopLeft = 4,
			CornerRadiusTopRight = 4,
			CornerRadiusBottomLeft = 4,
			CornerRadiusBottomRight = 4
		};
		pinnedBg.ContentMarginLeft = 8f;
		pinnedBg.ContentMarginRight = 8f;
		pinnedBg.ContentMarginTop = 4f;
		pinnedBg.ContentMarginBottom = 4f;
		_allianceChatPinnedStrip.AddThemeStyleboxOverride("panel", pinnedBg);
		_allianceChatPinnedLabel = new Label
		{
			Text = "",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		_allianceChatPinnedLabel.AddThemeFontSizeOverride("font_size", 11);
		_allianceChatPinnedLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.45f, 1f));
		_allianceChatPinnedStrip.AddChild(_allianceChatPinnedLabel);
		vbox.AddChild(_allianceChatPinnedStrip);
		vbox.MoveChild(_allianceChatPinnedStrip, 1);

		_chatScroll = new ScrollContainer
		{
			Name = "ChatScroll",
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
		};
		_chatMessagesVBox = new VBoxContainer
		{
			Name = "ChatMessagesVBox",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		_chatMessagesVBox.AddThemeConstantOverride("separation", 4);
		_chatScroll.AddChild(_chatMessagesVBox);
		vbox.AddChild(_chatScroll);
		vbox.MoveChild(_chatScroll, 2);

		_allianceChatScroll = new ScrollContainer
		{
			Name = "AllianceChatScroll",
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			Visible = false
		};
		_allianceChatMessagesVBox = new VBoxContainer
		{
			Name = "AllianceChatMessagesVBox",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		_allianceChatMessagesVBox.AddThemeConstantOverride("separation", 4);
		_allianceChatScroll.AddChild(_allianceChatMessagesVBox);
		vbox.AddChild(_allianceChatScroll);
		vbox.MoveChild(_allianceChatScroll, 3);

		_systemLogBox = new RichTextLabel
		{
			Name = "SystemLogBox",
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			ScrollFollowing = true,
			BbcodeEnabled = true,
			Visible = false
		};
		vbox.AddChild(_systemLogBox);
		vbox.MoveChild(_systemLogBox, 4);

		_tabChatBtn.Pressed += () => SwitchChatChannel("World");
		_tabAllianceChatBtn.Pressed += () => SwitchChatChannel("Alliance");
		_tabLogBtn.Pressed += () => SwitchChatChannel("Log");

		SwitchChatChannel("World");
	}

	private void SwitchChatTab(bool isChat)
	{
		// Maps the older two-way chat/log toggle onto the channel names. false means the event
		// log, never the alliance channel.
		SwitchChatChannel(isChat ? "World" : "Log");
	}

	private void SwitchChatChannel(string channel)
	{
		_activeChatChannel = channel;
		bool showWorld = channel == "World";
		bool showAlliance = channel == "Alliance";
		bool showLog = channel == "Log";

		// The original scene chat box stays hidden on every switch because the scroll containers
		// built in SetupChatPanelTabs replace it.
		if (_chatBox != null) _chatBox.Visible = false;
		if (_chatScroll != null) _chatScroll.Visible = showWorld;
		if (_allianceChatScroll != null) _allianceChatScroll.Visible = showAlliance;
		if (_allianceChatPinnedStrip != null)
			_allianceChatPinnedStrip.Visible = showAlliance && !string.IsNullOrWhiteSpace(_allianceChatPinnedLabel?.Text);
		if (_chatInputHBox != null) _chatInputHBox.Visible = showWorld || showAlliance;
		if (_systemLogBox != null) _systemLogBox.Visible = showLog;
		if (_chatInput != null) _chatInput.PlaceholderText = showAlliance
			? "Message your alliance (or share [coord:x,y])..."
			: "Message the realm...";

		if (_tabChatBtn != null) _tabChatBtn.Modulate = showWorld ? Colors.White : new Color(0.65f, 0.65f, 0.65f, 0.8f);
		if (_tabAllianceChatBtn != null) _tabAllianceChatBtn.Modulate = showAlliance ? Colors.White : new Color(0.65f, 0.65f, 0.65f, 0.8f);
		if (_tabLogBtn != null) _tabLogBtn.Modulate = showLog ? Colors.White : new Color(0.65f, 0.65f, 0.65f, 0.8f);

		MarkActiveChatTabReadIfVisible();

		if (showAlliance)
		{
			// Both refreshes are fire-and-forget and run on every switch to the alliance tab, so
			// tapping the tab repeatedly starts repeated requests.
			_ = RefreshAllianceChatHistoryAsync();
			_ = RefreshAlliancePinnedNoticeStripAsync();
		}
	}

	public void OpenAllianceChatTab()
	{
		if (_chatPanel != null)
			_chatPanel.Visible = true;

		// The panel is made visible before switching so the alliance widgets being shown are
		// inside a visible parent.
		SwitchChatChannel("Alliance");
		_chatInput?.GrabFocus();
	}

	public void OpenAllianceChatWithQuote(string quoteText)
	{
		OpenAllianceChatTab();
		if (_chatInput != null)
		{
			_chatInput.Text = $"[quote]{quoteText}[/quote] ";
			_chatInput.GrabFocus();
			// The caret goes to the end, after the trailing space, so typing continues after the
			// quote block.
			_chatInput.CaretColumn = _chatInput.Text.Length;
		}
	}

	public void CenterOnMapCoordinates(int x, int y)
	{
		// Each view is first brought back to the regional map so the camera move below lands on
		// the map the user can see.
		if (IsInCapitalView)
		{
			ExitCapitalView(true);
		}
		else if (_cityView != null && _cityView.Visible)
		{
			// If city view is active, switch to regional map first
			ToggleView();
		}
		else
		{
			// Already on regional map, ensure world map view is visible
			if (_cityView != null) _cityView.Visible = false;
			if (_worldMapView != null) _worldMapView.Visible = true;
		}

		_camera?.FocusOn(new Vector2(x, y), targetZoom: 0.2f);
		Log($"📍 Focused camera on coordinates ({x}, {y}).");
	}

	/// <summary>Brings up the world map centred on a world position (the hub's "View Map" buttons).</summary>
	public void FlyToWorldCoordinates(int x, int y) => CenterOnMapCoordinates(x, y);

	public void UpdateDispatchesHudBadge(int unreadCount, bool hasUrgent)
	{
		_hasUrgentDispatches = hasUrgent;
		if (_dispatchesUnreadBadge != null)
		{
			// The badge caps its text at "99+" and hides at zero. hasUrgent is only stored here,
			// and the button's visibility depends solely on alliance membership.
			_dispatchesUnreadBadge.Text = unreadCount > 99 ? "99+" : unreadCount.ToString();
			_dispatchesUnreadBadge.Visible = unreadCount > 0;
		}
		if (_dispatchesHudBtn != null)
		{
			// An alliance id of 0 or less counts as no alliance, the same test used in
			// HandleAllianceStateUpdated.
			bool hasAlliance = _myAllianceId.HasValue && _myAllianceId.Value > 0;
			_dispatchesHudBtn.Visible = hasAlliance;
		}
	}

	private async System.Threading.Tasks.Task RefreshUnreadDispatchesCountAsync()
	{
		var client = NetworkClient.Instance;
		if (client == null || !client.IsAuthenticated) return;
		int count = await client.GetUnreadDispatchesCountAsync();
		// Only the unread count is fetched, so the urgent flag from the previous update is passed
		// through unchanged.
		UpdateDispatchesHudBadge(count, _hasUrgentDispatches);
	}

	public void ShowUrgentDispatchesLoginSummary(List<NoticeDto> urgentDispatches)
	{
		// A null or empty list shows nothing and leaves any earlier popup as it was.
		if (urgentDispatches == null || urgentDispatches.Count == 0) return;
		var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
		if (canvasLayer == null) return;

		if (_urgentDispatchesPopup == null)
		{
			_urgentDispatchesPopup = new PanelContainer
			{
				Name = "UrgentDispatchesPopup",
				ClipContents = true,
				MouseFilter = Control.MouseFilterEnum.Stop,
				CustomMinimumSize = new Vector2(560, 380),
				ZIndex = 50
			};
			_urgentDispatchesPopup.SetAnchorsPreset(Control.LayoutPreset.Center);
			// With the centre anchor, offsets of ±280 by ±190 give a 560×380 box centred on
			// screen, matching CustomMinimumSize.
			_urgentDispatchesPopup.OffsetLeft = -280f;
			_urgentDispatchesPopup.OffsetRight = 280f;
			_urgentDispatchesPopup.OffsetTop = -190f;
			_urgentDispatchesPopup.OffsetBottom = 190f;

			var bgStyle = new StyleBoxFlat
			{
				BgColor = new Color(0.10f, 0.08f, 0.08f, 0.98f),
				BorderColor = new Color(0.92f, 0.22f, 0.22f, 1.0f),
				BorderWidthLeft = 2,
				BorderWidthRight = 2,
				BorderWidthTop = 2,
				BorderWidthBottom = 2,
				CornerRadiusTopLeft = 8,
				CornerRadiusTopRight = 8,
				CornerRadiusBottomLeft = 8,
				CornerRadiusBottomRight = 8
			};
			bgStyle.ContentMarginLeft = 20f;
			bgStyle.ContentMarginRight = 20f;
			bgStyle.ContentMarginTop = 16f;
			bgStyle.ContentMarginBottom = 16f;
			_urgentDispatchesPopup.AddThemeStyleboxOverride("panel", bgStyle);

			canvasLayer.AddChild(_urgentDispatchesPopup);
		}

		// The popup panel is created once and reused. On each call its old content is queued for
		// freeing and rebuilt, so repeated logins never stack duplicate lists.
		foreach (var child in _urgentDispatchesPopup.GetChildren()) child.QueueFree();

		var layout = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		layout.AddThemeConstantOverride("separation", 10);
		_urgentDispatchesPopup.AddChild(layout);

		var titleLbl = new Label
		{
			Text = "⚠️ URGENT ALLIANCE DISPATCHES",
			HorizontalAlignment = HorizontalAlignment.Center
		};
		titleLbl.AddThemeFontSizeOverride("font_size", 16);
		titleLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.35f, 0.35f, 1.0f));
		layout.AddChild(titleLbl);

		var countLbl = new Label
		{
			Text = $"You have {urgentDispatches.Count} unread urgent dispatch{(urgentDispatches.Count > 1 ? "es" : "")} requiring your immediate attention:",
			HorizontalAlignment = HorizontalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		countLbl.AddThemeFontSizeOverride("font_size", 12);
		countLbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.85f, 0.85f, 1.0f));
		layout.AddChild(countLbl);

		var scroll = new ScrollContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
		};
		layout.AddChild(scroll);

		var itemsVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		itemsVBox.AddThemeConstantOverride("separation", 8);
		scroll.AddChild(itemsVBox);

		foreach (var dispatch in urgentDispatches)
		{
			var itemPanel = new PanelContainer();
			var itemBg = new StyleBoxFlat
			{
				BgColor = new Color(0.18f, 0.12f, 0.12f, 0.9f),
				BorderColor = new Color(0.7f, 0.25f, 0.25f, 0.8f),
				BorderWidthLeft = 1,
				BorderWidthRight = 1,
				BorderWidthTop = 1,
				BorderWidthBottom = 1,
				CornerRadiusTopLeft = 6,
				CornerRadiusTopRight = 6,
				CornerRadiusBottomLeft = 6,
				CornerRadiusBottomRight = 6
			};
			itemBg.ContentMarginLeft = ActionToastSideMargin;
			itemBg.ContentMarginRight = ActionToastSideMargin;
			itemBg.ContentMarginTop = 8f;
			itemBg.ContentMarginBottom = 8f;
			itemPanel.AddThemeStyleboxOverride("panel", itemBg);

			var itemVBox = new VBoxContainer();
			itemPanel.AddChild(itemVBox);

			string typeIcon = dispatch.Type switch
			{
				DispatchType.BattleOrder => "⚔️ [Battle Order]",
				DispatchType.Event => "📅 [Event]",
				DispatchType.Rules => "📜 [Rules]",
				DispatchType.Recruitment => "🤝 [Recruitment]",
				_ => "📢 [Announcement]"
			};

			var headerLbl = new Label
			{
				Text = $"{typeIcon} {dispatch.Title}",
				AutowrapMode = TextServer.AutowrapMode.WordSmart
			};
			headerLbl.AddThemeFontSizeOverride("font_size", 13);
			headerLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.85f, 0.45f, 1.0f));
			itemVBox.AddChild(headerLbl);

			var authorLbl = new Label { Text = $"By {dispatch.AuthorDisplayName} · {dispatch.CreatedUtc.ToLocalTime():MMM dd HH:mm}" };
			authorLbl.AddThemeFontSizeOverride("font_size", 10);
			authorLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.75f, 1.0f));
			itemVBox.AddChild(authorLbl);

			if (!string.IsNullOrWhiteSpace(dispatch.Content))
			{
				// Content is cut at 160 characters with "..." added, so a 500-character dispatch
				// shows 160 characters plus the ellipsis. Text of exactly 160 characters is kept
				// whole.
				string snippet = dispatch.Content.Length > 160 ? dispatch.Content.Substring(0, 160) + "..." : dispatch.Content;
				var contentLbl = new Label
				{
					Text = snippet,
					AutowrapMode = TextServer.AutowrapMode.WordSmart
				};
				contentLbl.AddThemeFontSizeOverride("font_size", 11);
				itemVBox.AddChild(contentLbl);
			}

			itemsVBox.AddChild(itemPanel);
		}

		var actionsHBox = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center
		};
		actionsHBox.AddThemeConstantOverride("separation", 16);
		layout.AddChild(actionsHBox);

		var viewBtn = new Button
		{
			Text = "📯 Open Dispatches",
			CustomMinimumSize = new Vector2(160, 36)
		};
		viewBtn.Pressed += () =>
		{
			if (_urgentDispatchesPopup != null) _urgentDispatchesPopup.Visible = false;
			OpenAllianceHub("Notices");
		};
		actionsHBox.AddChild(viewBtn);

		var dismissBtn = new Button
		{
			Text = "Dismiss",
			CustomMinimumSize = new Vector2(100, 36)
		};
		dismissBtn.Pressed += () =>
		{
			if (_urgentDispatchesPopup != null) _urgentDispatchesPopup.Visible = false;
		};
		actionsHBox.AddChild(dismissBtn);

		_urgentDispatchesPopup.Visible = true;
		// MoveToFront places the popup last among the CanvasLayer's children, so it draws above
		// siblings added after it was created.
		_urgentDispatchesPopup.MoveToFront();
	}

	private async System.Threading.Tasks.Task RefreshAllianceAndChatOnLoginAsync()
	{
		var client = NetworkClient.Instance;
		if (client == null || !client.IsAuthenticated) return;

		await client.GetMyAllianceAsync();
		if (client.MyAllianceDetail != null && client.MyAllianceDetail.Summary.Id > 0)
		{
			await RefreshAllianceChatHistoryAsync();
			await RefreshAlliancePinnedNoticeStripAsync();
			// The threat query is only issued when the player belongs to an alliance with an id
			// above 0. The HUD is updated on both paths so it clears after leaving an alliance.
			await client.GetDarkRealmThreatAsync(24);
			UpdateThreatHudDisplay();
		}
		else
		{
			UpdateThreatHudDisplay();
		}
	}

	private async System.Threading.Tasks.Task RefreshAllianceChatHistoryAsync()
	{
		var client = NetworkClient.Instance;
		if (client == null || !client.IsAuthenticated || _allianceChatMessagesVBox == null) return;

		var history = await client.GetAllianceChatMessagesAsync(60);
		// Old rows are cleared only after the await, so the previous history stays on screen while
		// the request is pending. The id-to-label map is reset with them so it never points at
		// freed labels.
		foreach (var child in _allianceChatMessagesVBox.GetChildren()) child.QueueFree();
		_allianceChatMsgLabelsById.Clear();

		foreach (var msg in history)
			AppendAllianceChatMessage(msg);

		// This runs after the rows are rebuilt, so unread reconciliation sees the same history
		// that is now displayed.
		ReconcileAllianceChatHistoryForUnread(history);
	}

	private async System.Threading.Tasks.Task RefreshAlliancePinnedNoticeStripAsync()
	{
		var client = NetworkClient.Instance;
		if (client == null || !client.IsAuthenticated || _allianceChatPinnedLabel == null)
			return;

		var notices = await client.GetNoticesAsync(false, 1, 50, false);
		// Only the first pinned notice in the first page of 50 is used. A pin beyond that page, or
		// a second pin, is not shown.
		var pinned = notices.FirstOrDefault(n => n.IsPinned);
		if (pinned != null)
		{
			_allianceChatPinnedLabel.Text = $"📌 [{pinned.Category}] {pinned.Title}: {pinned.Content}";
			if (_allianceChatPinnedStrip != null)
				_allianceChatPinnedStrip.Visible = _activeChatChannel == "Alliance";
		}
		else
		{
			_allianceChatPinnedLabel.Text = "";
			if (_allianceChatPinnedStrip != null)
				_allianceChatPinnedStrip.Visible = false;
		}
	}

	private void HandleAllianceStateUpdated()
	{
		if (_allianceUnreadBadge != null && NetworkClient.Instance != null)
		{
			int count = NetworkClient.Instance.AllianceUnreadBadgeCount;
			_allianceUnreadBadge.Text = count > 99 ? "99+" : count.ToString();
			_allianceUnreadBadge.Visible = count > 0;
		}

		var myAlliance = NetworkClient.Instance?.MyAllianceDetail?.Summary;
		if (myAlliance != null)
		{
			// The id is taken from the cached alliance detail. A summary missing from that detail
			// clears the id, which also hides the dispatches button below.
			_myAllianceId = myAlliance.Id;
			if (!string.IsNullOrWhiteSpace(myAlliance.EmblemJson))
			{
				EmblemTextureCache.RegisterEmblem(myAlliance.EmblemJson, null);
			}

			if (NetworkClient.Instance != null && NetworkClient.Instance.IsAuthenticated)
			{
				_ = NetworkClient.Instance.GetDarkRealmThreatAsync(24);
				_ = RefreshUnreadDispatchesCountAsync();
			}
		}
		else
		{
			_myAllianceId = null;
		}

		if (_dispatchesHudBtn != null)
			_dispatchesHudBtn.Visible = _myAllianceId.HasValue && _myAllianceId.Value > 0;

		UpdateThreatHudDisplay();

		// Refresh local slot flags
		foreach (var slot in _slots)
		{
			slot.RefreshCastleAllianceFlag();
		}

		// Sync regional node alliance affiliation
		var ownCityNode = _cachedWorldNodes.Find(n => n.Id == 99999);
		if (ownCityNode != null)
		{
			ownCityNode.OccupyingAllianceId = myAlliance?.Id;
			ownCityNode.OccupyingAllianceTag = myAlliance?.Tag ?? string.Empty;
			ownCityNode.OccupyingAllianceName = myAlliance?.Name ?? string.Empty;
			ownCityNode.OccupyingAllianceEmblemJson = myAlliance?.EmblemJson ?? string.Empty;
			// The emblem hash is computed only for a non-blank emblem, so the null-forgiving
			// access is reached only when myAlliance is non-null.
			ownCityNode.EmblemHash = !string.IsNullOrWhiteSpace(myAlliance?.EmblemJson)
				? Kingdom.Shared.Territory.ZoneRules.ComputeEmblemHash(myAlliance!.EmblemJson)
				: string.Empty;
			ownCityNode.ViewerRelation = _myAllianceId.HasValue && _myAllianceId.Value > 0
				? Kingdom.Shared.Territory.ViewerRelation.Own
				: Kingdom.Shared.Territory.ViewerRelation.Neutral;
		}

		RefreshAllWorldNodeRelationVisuals();
		if (_worldMapRenderer != null)
		{
			_worldMapRenderer.ViewerAllianceId = _myAllianceId;
			// The viewer id is assigned before SetWorldNodes, so the nodes are drawn with the
			// updated relation.
			_worldMapRenderer.SetWorldNodes(_cachedWorldNodes);
		}
		_worldMapTerrain3D?.UpdateBannerModels3D(_cachedWorldNodes);
	}

	private void HandleRelationUpdatePush(string payloadJson)
	{
		if (string.IsNullOrWhiteSpace(payloadJson)) return;
		try
		{
			var dto = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Territory.RelationUpdatePushDto>(
				payloadJson,
				new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

			// Pushes with no usable alliance id (0 or negative) are ignored. A malformed JSON
			// payload throws and is logged by the catch below.
			if (dto == null || dto.OtherAllianceId <= 0) return;

			bool changed = false;
			foreach (var node in _cachedWorldNodes)
			{
				if (node.AllianceId == dto.OtherAllianceId)
				{
					node.ViewerRelation = dto.NewRelation;
					changed = true;
				}
			}

			if (changed)
			{
				RefreshAllWorldNodeRelationVisuals();
				_worldMapTerrain3D?.RefreshBatchedFlagColors();
			}
			// The renderer update and the zone refresh run even when no cached node matched, since
			// the renderer may hold nodes that are not in _cachedWorldNodes.
			_worldMapRenderer?.ApplyRelationUpdate(dto.OtherAllianceId, dto.NewRelation);
			_ = RefreshWorldZonesAndNodesAsync();
		}
		catch (System.Exception ex)
		{
			// Only the message is logged. The push is dropped with no retry, and any cached nodes
			// already changed before the failure stay changed.
			GD.PrintErr("[GameLoopManager] HandleRelationUpdatePush error: " + ex.Message);
		}
	}

	// ── Chat unread badges (counts kept in _chatUnreadState) ──

	private void OnChatTogglePressed()
	{
		if (_chatPanel == null) return;
		_chatPanel.Visible = !_chatPanel.Visible;
		// Opening the panel shows its active tab, whose messages then count as read.
		if (_chatPanel.Visible) MarkActiveChatTabReadIfVisible();
	}

	/// <summary>Puts count badges on the Chat / Log toggle and on the Realm and Alliance tabs.</summary>
	private void SetupChatUnreadBadges()
	{
		if (_chatToggleBtn != null) _chatToggleUnreadBadge ??= AddUnreadBadge(_chatToggleBtn);
		if (_tabChatBtn != null) _tabChatUnreadBadge ??= AddUnreadBadge(_tabChatBtn);
		if (_tabAllianceChatBtn != null) _tabAllianceUnreadBadge ??= AddUnreadBadge(_tabAllianceChatBtn);
		RefreshChatUnreadBadges();
	}

	/// <summary>Loads the player's read marks on the first state that names the player.</summary>
	private void EnsureChatUnreadLoadedForPlayer(int playerId)
	{
		if (_chatUnreadState.LoadForPlayer(playerId)) RefreshChatUnreadBadges();
	}

	private void RecordLiveChatMessageForUnread(Kingdom.Shared.ChatMessageDto chat)
	{
		if (chat == null) return;
		// The same channel test AppendChatMessage uses to pick the panel.
		bool isAlliance = string.Equals(chat.ChannelType, "Alliance", System.StringComparison.OrdinalIgnoreCase) ||
						  string.Equals(chat.Channel, "Alliance", System.StringComparison.OrdinalIgnoreCase);
		var tab = isAlliance ? ChatUnreadTab.Alliance : ChatUnreadTab.World;
		_chatUnreadState.RecordLiveMessage(tab, chat, IsChatTabVisible(tab));
		RefreshChatUnreadBadges();
	}

	private void ReconcileWorldChatHistoryForUnread(IEnumerable<Kingdom.Shared.ChatMessageDto> history)
		=> ReconcileChatHistoryForUnread(ChatUnreadTab.World, history);

	private void ReconcileAllianceChatHistoryForUnread(IEnumerable<Kingdom.Shared.ChatMessageDto> history)
		=> ReconcileChatHistoryForUnread(ChatUnreadTab.Alliance, history);

	private void ReconcileChatHistoryForUnread(ChatUnreadTab tab, IEnumerable<Kingdom.Shared.ChatMessageDto> history)
	{
		_chatUnreadState.ReconcileHistory(tab, history);
		// History on the tab the player is looking at is read already.
		if (IsChatTabVisible(tab)) _chatUnreadState.MarkRead(tab);
		RefreshChatUnreadBadges();
	}

	private void MarkActiveChatTabReadIfVisible()
	{
		foreach (var tab in new[] { ChatUnreadTab.World, ChatUnreadTab.Alliance })
		{
			if (IsChatTabVisible(tab)) _chatUnreadState.MarkRead(tab);
		}
		RefreshChatUnreadBadges();
	}

	/// <summary>Clears the counts and the loaded player; the saved read marks stay for the next login.</summary>
	private void ResetChatUnreadOnDisconnect()
	{
		_chatUnreadState.Reset();
		RefreshChatUnreadBadges();
	}

	private bool IsChatTabVisible(ChatUnreadTab tab)
	{
		if (_chatPanel == null || !_chatPanel.IsVisibleInTree()) return false;
		return _activeChatChannel == (tab == ChatUnreadTab.Alliance ? "Alliance" : "World");
	}

	private void RefreshChatUnreadBadges()
	{
		int world = _chatUnreadState.GetUnread(ChatUnreadTab.World);
		int alliance = _chatUnreadState.GetUnread(ChatUnreadTab.Alliance);
		SetUnreadBadgeCount(_tabChatUnreadBadge, world);
		SetUnreadBadgeCount(_tabAllianceUnreadBadge, alliance);
		// The toggle sums both tabs, so unread messages show while the panel is closed.
		SetUnreadBadgeCount(_chatToggleUnreadBadge, world + alliance);
	}

	private static void SetUnreadBadgeCount(Label badge, int count)
	{
		if (badge == null) return;
		badge.Text = count > 99 ? "99+" : count.ToString();
		badge.Visible = count > 0;
	}
}
