/*
 * Builds the tab strip and tab body of the alliance hub panel, covering the Browse and Create
 * views used before the player belongs to an alliance. RebuildUI clears both containers, reads
 * NetworkClient.Instance.MyAllianceDetail to choose between the outsider tab set and the member
 * tab set, then dispatches on _activeTab to a per-tab builder. The controls are recreated on every
 * rebuild, so all view state lives in private fields (_activeTab, _browse*, _create*). Handlers
 * write those fields first and then call RebuildUI directly or await RefreshAllAndRebuildAsync.
 * The browse view renders _applications and _searchResults. The create view packs the _create*
 * fields into a CreateAllianceRequest.
 */
using System;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    // --- BUILD TAB NAVIGATION & BODY ---

    private void RebuildUI()
    {
        // Both containers are needed by every builder below, and AddNavTabButton dereferences
        // _navTabsBox with '!', so a rebuild before they exist does nothing at all.
        if (_navTabsBox is null || _bodyVBox is null) return;

        // Clear existing children immediately
        foreach (var tabBox in _navTabsBox.GetChildren())
        {
            // Godot's QueueFree defers deletion to the end of the frame, so the old buttons and
            // body nodes are released then rather than at this call, and the new ones are added
            // alongside them until that happens.
            tabBox.QueueFree();
        }
        foreach (var child in _bodyVBox.GetChildren())
        {
            child.QueueFree();
        }

        var detail = NetworkClient.Instance?.MyAllianceDetail;
        // Membership is decided by a positive alliance id, not just a non-null detail. A detail
        // whose Summary.Id is 0 is treated as "not in an alliance" and gets the outsider tabs.
        bool isInAlliance = detail is not null && detail.Summary.Id > 0;

        if (!isInAlliance)
        {
            // We are NOT in an alliance
            _headerTitleLabel.Text = "🏰 ALLIANCES — FIND OR FOUND A REALM";

            // Tabs when not in alliance
            AddNavTabButton("🔍 Browse Alliances", "Browse", "Search and join open or application-based alliances.");
            AddNavTabButton("👑 Create Alliance", "Create", "Found a new alliance (Requires Castle Lv. 8 and 500 Gems or a Royal Charter).");
            AddNavTabButton("✉\uFE0F My Invites", "Invites", "View and respond to alliance invitations.");
            AddNavTabButton("📬 Mail", "Mail", "View in-game mail notifications.");

            // Any _activeTab value not listed here falls through to the browse view. For example,
            // a leftover "Members" key from a previous membership lands on Browse, not on an empty
            // body.
            switch (_activeTab)
            {
                case "Create":
                    BuildCreateAllianceView();
                    break;
                case "Invites":
                    BuildMyInvitesAndAppsView();
                    break;
                case "Mail":
                    BuildMailView();
                    break;
                default:
                    BuildBrowseAlliancesView();
                    break;
            }
        }
        else
        {
            // We ARE in an alliance
            var summary = detail!.Summary;
            // The header shows tag, name and level from the same summary, for example "[STAR]
            // Order of the Star (Lv.3)".
            _headerTitleLabel.Text = $"🏰 [{summary.Tag}] {summary.Name} (Lv.{detail.Summary.Level})";

            // These counts only decorate tab labels. Missing sub-objects count as 0, so a tab with
            // no data shows its plain label.
            int myHelps = detail.Me?.PendingHelpsCount ?? 0;
            int myGifts = detail.Me?.PendingGiftsCount ?? 0;
            int mySanctions = detail.Me?.ActiveSanctions?.Count ?? 0;
            int activeRallies = _ralliesData?.ActiveRallies?.Count ?? 0;
            // A war is shown as present or absent, so this is only ever 0 or 1 and the Diplomacy
            // label shows "(1⚔)" at most.
            int activeWars = _diplomacyData?.ActiveWar is not null ? 1 : 0;
            int activeCoalitions = _coalitionOverviewData?.PendingInvites?.Count ?? 0;

            string helpsLabel = myHelps > 0 ? $"🤝 Help ({myHelps})" : "🤝 Help";
            string ralliesLabel = activeRallies > 0 ? $"⚔\uFE0F Rallies ({activeRallies})" : "⚔\uFE0F Rallies";
            string giftsLabel = myGifts > 0 ? $"🎁 Rewards ({myGifts})" : "🎁 Rewards";
            string sanctionsLabel = mySanctions > 0 ? $"⚖\uFE0F Discipline ({mySanctions})" : "⚖\uFE0F Discipline";
            string warLabel = activeWars > 0 ? $"🕊\uFE0F Diplomacy ({activeWars}⚔\uFE0F)" : "🕊\uFE0F Diplomacy";
            // Pending coalition invites take precedence. Only with no invites and an active
            // coalition does the label show breach progress, rounded by the "0" format: 42.6
            // becomes "Coalition (43%)".
            string coalitionLabel = activeCoalitions > 0 ? $"🌅 Coalition ({activeCoalitions})" : (_coalitionOverviewData?.ActiveCoalition is not null ? $"🌅 Coalition ({_coalitionOverviewData.ActiveCoalition.BreachProgressPercent:0}%)" : "🌅 Coalition");

            // Tabs when IN an alliance
            AddNavTabButton("🏛\uFE0F Overview", "Overview", "Alliance summary, level progress, perks, and pinned notices.");
            // The roster size is read straight from the summary, for example "Members (38/50)". It
            // is never recomputed from a member list.
            AddNavTabButton($"👥 Members ({summary.MemberCount}/{summary.MemberCap})", "Members", "Member roster grouped by rank, applications, invites, and activity logs.");
            AddNavTabButton(helpsLabel, "Help", "Speed up your allies' building, training, research, and repair timers and earn Personal Honor.");
            AddNavTabButton(ralliesLabel, "Rallies", "Start or join Alliance Rallies against Monster Camps and Dark Realm Bastions.");
            AddNavTabButton("📜 Quests", "Quests", "Complete Daily and Weekly Alliance Quests for Personal Honor, Alliance XP, and Alliance Funds.");
            AddNavTabButton("🚩 Territory", "Territory", "Place, inspect, or attack Territory Banners (+10% gathering, +15% march speed, +5% defense).");
            AddNavTabButton("🏰 Capital", "Capital", "Found, inspect, enter 3D Capital View, relocate, or post Starwardens on the Alliance Capital.");
            AddNavTabButton(warLabel, "Diplomacy", "Manage diplomatic treaties (Ally, NAP, Rivalry) and Alliance Wars.");
            AddNavTabButton(coalitionLabel, "Coalition", "Form or manage a Dawn Coalition (2–4 mutual Allies), share Breach Progress, claim Milestone Chests, and join Coalition Rallies.");
            AddNavTabButton("🔬 Tech", "Tech", "Donate to Alliance Tech nodes (+20% Honor on Recommended Tech) and start Alliance Research.");
            AddNavTabButton("🛒 Shop", "Shop", "Spend Personal Honor on weekly stocked items, or restock items using Alliance Funds.");
            AddNavTabButton("🏦 Treasury", "Treasury", "Donate resources or Gems for Honor & XP, deposit or distribute Storehouse resources, and view the Treasury Ledger.");
            AddNavTabButton(giftsLabel, "Rewards", "Claim alliance gifts, send the King's Gift, view monthly contributor rankings, and manage custom titles.");
            AddNavTabButton(sanctionsLabel, "Discipline", "View your standing, appeal active sanctions, or review alliance discipline and escalations.");
            
            // The unread count goes only into noticesLabel; both Notices entries use the same
            // "Notices" key, so either one opens the notice board.
            int unreadNotices = detail.UnreadNoticesCount;
            string noticesLabel = unreadNotices > 0 ? $"📯 Dispatches ({unreadNotices})" : "📯 Dispatches";
            AddNavTabButton("📌 Notices", "Notices", "Official alliance notices, pins, read receipts, and acknowledgments.");
            AddNavTabButton(noticesLabel, "Notices", "Official alliance dispatches, battle orders, pins, read receipts, and acknowledgments.");
            AddNavTabButton("💬 Chat", "Chat", "Switch to the Alliance Chat channel.");
            AddNavTabButton("⚙\uFE0F Settings", "Settings", "Manage alliance recruitment settings, crown transfer, or leave/disband.");
            AddNavTabButton("📬 Mail", "Mail", "View in-game mail notifications.");

            // Unknown or outsider-only keys (such as "Browse" or "Create" right after joining)
            // fall to the default branch and show the overview.
            switch (_activeTab)
            {
                case "Members":
                    BuildMembersView(detail);
                    break;
                case "Help":
                    BuildHelpView(detail);
                    break;
                case "Rallies":
                    BuildRalliesView(detail);
                    break;
                case "Quests":
                    BuildQuestsView(detail);
                    break;
                case "Territory":
                    BuildTerritoryView(detail);
                    break;
                case "Capital":
                    BuildCapitalView(detail);
                    break;
                case "Diplomacy":
                    BuildDiplomacyAndWarView(detail);
                    break;
                case "Coalition":
                    BuildDawnCoalitionView(detail);
                    break;
                case "Tech":
                    BuildTechTreeView(detail);
                    break;
                case "Shop":
                    BuildShopView(detail);
                    break;
                case "Treasury":
                    BuildTreasuryAndStorehouseView(detail);
                    break;
                case "Rewards":
                    BuildRewardsView(detail);
                    break;
                case "Discipline":
                    BuildDisciplineView(detail);
                    break;
                case "Notices":
                    BuildNoticeBoardView(detail);
                    break;
                case "Settings":
                    BuildSettingsView(detail);
                    break;
                case "Mail":
                    BuildMailView();
                    break;
                default:
                    BuildOverviewView(detail);
                    break;
            }
        }
    }

    /// <summary>
    /// Creates one tab button and appends it to _navTabsBox, in call order, so tab order on screen
    /// matches the order of AddNavTabButton calls in RebuildUI.
    /// </summary>
    private void AddNavTabButton(string text, string tabKey, string tooltip)
    {
        // A tab is highlighted by exact key match, so every button sharing a key lights up
        // together.
        bool isActive = _activeTab == tabKey;
        var btn = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(96, 34),
            TooltipText = tooltip,
            Modulate = isActive ? new Color(1.0f, 0.92f, 0.55f, 1.0f) : new Color(0.82f, 0.86f, 0.92f, 1.0f)
        };
        // The handler captures tabKey, not the button. Presses after a rebuild act on the new
        // buttons, since the old ones are queued for freeing.
        btn.Pressed += async () =>
        {
            // Chat is not a body view: it hides this panel and hands off to the game loop's chat
            // tab without changing _activeTab. Reopening the panel returns to the previous tab.
            if (tabKey == "Chat")
            {
                Visible = false;
                GameLoopManager.Instance?.OpenAllianceChatTab();
                return;
            }
            
            // The key is stored before the refresh and the status line is blanked, so the rebuild
            // that follows draws the new tab without the last tab's message.
            _activeTab = tabKey;
            SetStatus("", Colors.White);
            await RefreshAllAndRebuildAsync();
        };
        _navTabsBox!.AddChild(btn);
    }

    // --- BROWSE ALLIANCES VIEW ---

    private void BuildBrowseAlliancesView()
    {
        // Search bar row
        var searchRow = new HBoxContainer();
        searchRow.AddThemeConstantOverride("separation", 8);
        _bodyVBox!.AddChild(searchRow);

        // The input is pre-filled from _browseSearchQuery because this LineEdit is destroyed on
        // every rebuild; typed text is only kept if the Search button copies it back.
        var searchInput = new LineEdit
        {
            Text = _browseSearchQuery,
            PlaceholderText = "Search by name or [TAG]...",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(220, 36),
            TooltipText = "Filter alliances by name or 3-4 character tag."
        };
        searchRow.AddChild(searchInput);

        // Language filter dropdown
        var langOption = new OptionButton
        {
            CustomMinimumSize = new Vector2(130, 36),
            TooltipText = "Filter alliances by primary language."
        };
        // "All" sits at index 0 here but is absent from the create form's list, so the browse
        // filter can be unrestricted while a new alliance must pick a real language.
        string[] languages = { "All", "English", "Spanish", "French", "German", "Portuguese", "Japanese", "Korean" };
        for (int i = 0; i < languages.Length; i++)
        {
            langOption.AddItem(languages[i], i);
            // The stored filter is matched by display text, not by index. A stored value that is
            // not in the list leaves the selection at whatever the OptionButton defaults to.
            if (languages[i] == _browseLanguageFilter) langOption.Selected = i;
        }
        searchRow.AddChild(langOption);

        // Open Join Only checkbox
        var openCheck = new CheckBox
        {
            Text = "Open Join Only",
            ButtonPressed = _browseOpenOnly,
            TooltipText = "Only show alliances that allow immediate joining without an application."
        };
        searchRow.AddChild(openCheck);

        // Search button
        var searchBtn = new Button
        {
            Text = "🔍 Search",
            CustomMinimumSize = new Vector2(100, 36),
            TooltipText = "Search alliances with the selected filters."
        };
        searchBtn.Pressed += async () =>
        {
            // All three filters are committed only on this press. Changing the dropdown or
            // checkbox without pressing Search is lost on the next rebuild, because those controls
            // are rebuilt from the old field values.
            _browseSearchQuery = searchInput.Text.Trim();
            _browseLanguageFilter = langOption.GetItemText(langOption.Selected);
            _browseOpenOnly = openCheck.ButtonPressed;
            await RefreshAllAndRebuildAsync();
        };
        searchRow.AddChild(searchBtn);

        // Active Applications panel
        if (_applications.Count > 0)
        {
            // The "/5" in this header is fixed text; the number before it is the live count of
            // _applications.
            var appsHeader = new Label
            {
                Text = $"⏳ Your Active Applications ({_applications.Count}/5):",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            appsHeader.AddThemeFontSizeOverride("font_size", 13);
            appsHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.82f, 0.38f, 1.0f));
            _bodyVBox.AddChild(appsHeader);

            foreach (var app in _applications)
            {
                var appCard = CreateStyledRowCard();
                var appRow = new HBoxContainer();
                appRow.AddThemeConstantOverride("separation", 8);
                appCard.AddChild(appRow);

                var appLabel = new Label
                {
                    Text = $"Applied to [{app.AllianceTag}] {app.AllianceName} · Expires {app.ExpiresUtc.ToLocalTime():MMM dd HH:mm}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                appLabel.AddThemeFontSizeOverride("font_size", 12);
                appRow.AddChild(appLabel);

                // The id is copied into a local so the Cancel lambda, which runs after the loop
                // has finished, acts on this card's application.
                int capturedAppId = app.Id;
                var cancelBtn = new Button
                {
                    Text = "Cancel",
                    CustomMinimumSize = new Vector2(84, 34),
                    TooltipText = "Withdraw this application."
                };
                cancelBtn.Pressed += async () =>
                {
                    // The server's message is shown whether or not the cancel succeeded. The
                    // refresh runs in both cases, so the list reflects the server's view either
                    // way.
                    var res = await NetworkClient.Instance.CancelApplicationAsync(capturedAppId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                appRow.AddChild(cancelBtn);

                _bodyVBox.AddChild(appCard);
            }
        }

        // Search results list
        if (_searchResults.Count == 0)
        {
            // With no results the method stops here, so no result cards are drawn. The
            // applications panel above has already been added and stays visible.
            var emptyLabel = new Label
            {
                Text = "No alliances matched your search. Try clearing filters or click '👑 Create Alliance' to found your own!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            emptyLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.88f, 1.0f));
            _bodyVBox.AddChild(emptyLabel);
            return;
        }

        // With no game loop available the player is treated as castle level 1. Every alliance with
        // a minimum above 1 then shows as not meeting the castle requirement.
        int myCastleLv = GameLoopManager.Instance?.GetCastleLevel() ?? 1;
        foreach (var rec in _searchResults)
        {
            var card = CreateStyledRowCard();
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            card.AddChild(row);

            // Emblem badge
            row.AddChild(CreateEmblemBadgeFromJson(rec.EmblemJson, 48));

            // Alliance details column
            var infoCol = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            infoCol.AddThemeConstantOverride("separation", 2);
            row.AddChild(infoCol);

            var nameLabel = new Label
            {
                Text = $"[{rec.Tag}] {rec.Name}  ·  Lv.{rec.Level}  ·  👥 {rec.MemberCount}/{rec.MemberCap}  ·  ⚡ {GameLoopManager.FormatMetric(rec.TotalPower)}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 14);
            nameLabel.AddThemeColorOverride("font_color", Colors.White);
            infoCol.AddChild(nameLabel);

            // The recruitment mode is shown by its display name here and also decides which of the
            // three action buttons the card gets below.
            string modeName = AllianceDisplayNames.GetRecruitmentModeName(rec.RecruitmentMode);
            var metaLabel = new Label
            {
                Text = $"👑 King: {rec.KingDisplayName}  ·  🌐 {rec.Language}  ·  🚪 {modeName} (Min Castle Lv.{rec.MinCastleLevel}, Min Power {rec.MinPower:N0})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            metaLabel.AddThemeFontSizeOverride("font_size", 11);
            metaLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f, 1.0f));
            infoCol.AddChild(metaLabel);

            // Action buttons based on Recruitment Mode
            int capturedAllianceId = rec.Id;
            string capturedName = rec.Name;

            // For open alliances both capacity and castle level gate the button, and fullness is
            // checked first for the tooltip. With 50/50 members and a too-low castle, the tooltip
            // still says the alliance is full.
            if (rec.RecruitmentMode == RecruitmentMode.Open)
            {
                bool meetsCastle = myCastleLv >= rec.MinCastleLevel;
                bool hasSpace = rec.MemberCount < rec.MemberCap;

                var joinBtn = new Button
                {
                    Text = "⚡ Join Now",
                    CustomMinimumSize = new Vector2(110, 40),
                    Disabled = !meetsCastle || !hasSpace,
                    TooltipText = !hasSpace 
                        ? "This alliance is currently full." 
                        : (!meetsCastle 
                            ? $"Requires Castle Level {rec.MinCastleLevel} (yours is Level {myCastleLv})." 
                            : $"Immediately join [{rec.Tag}] {rec.Name} as a Squire.")
                };
                joinBtn.Pressed += async () =>
                {
                    var res = await NetworkClient.Instance.JoinAllianceAsync(capturedAllianceId);
                    SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                    // Only a successful join moves the view to Overview. A failed join stays on
                    // Browse but still refreshes, with the server's message in the status line.
                    if (res.Success)
                    {
                        _activeTab = "Overview";
                    }
                    await RefreshAllAndRebuildAsync();
                };
                row.AddChild(joinBtn);
            }
            else if (rec.RecruitmentMode == RecruitmentMode.ApplicationOnly)
            {
                // Application-only alliances are gated on castle level alone; member capacity is
                // not checked on this side.
                bool meetsCastle = myCastleLv >= rec.MinCastleLevel;
                var applyBtn = new Button
                {
                    Text = "📝 Apply",
                    CustomMinimumSize = new Vector2(110, 40),
                    Disabled = !meetsCastle,
                    TooltipText = !meetsCastle
                        ? $"Requires Castle Level {rec.MinCastleLevel} (yours is Level {myCastleLv})."
                        : $"Submit an application to join [{rec.Tag}] {rec.Name}."
                };
                // Applying does not send anything here; it opens OpenApplySubModal with this row's
                // id and name.
                applyBtn.Pressed += () => OpenApplySubModal(capturedAllianceId, capturedName);
                row.AddChild(applyBtn);
            }
            else
            {
                // Every mode other than Open and ApplicationOnly gets the same disabled "Invite
                // Only" button. Only its tooltip varies, taken from the mode's description.
                var restrictedBtn = new Button
                {
                    Text = "🔒 Invite Only",
                    CustomMinimumSize = new Vector2(110, 40),
                    Disabled = true,
                    TooltipText = AllianceDisplayNames.GetRecruitmentModeDescription(rec.RecruitmentMode)
                };
                row.AddChild(restrictedBtn);
            }

            _bodyVBox!.AddChild(card);
        }
    }

    // --- CREATE ALLIANCE VIEW ---

    private void BuildCreateAllianceView()
    {
        // Castle level and gems are read once per rebuild. They come from the game loop, with 1
        // and 0 as fallbacks when it is unavailable.
        int myCastleLv = GameLoopManager.Instance?.GetCastleLevel() ?? 1;
        double myGems = GameLoopManager.Instance?.Diamonds ?? 0;

        var card = CreateStyledRowCard();
        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 8);
        card.AddChild(layout);

        var hintLabel = new Label
        {
            Text = $"Founding a new Alliance requires Castle Level 8+ (Your Castle: Lv.{myCastleLv}) and 500 Gems (or 1 Royal Charter).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        hintLabel.AddThemeFontSizeOverride("font_size", 13);
        // The hint turns green on castle level alone. The gem or charter requirement is not
        // reflected in its colour.
        hintLabel.AddThemeColorOverride("font_color", myCastleLv >= 8 ? new Color(0.65f, 0.95f, 0.7f, 1.0f) : Colors.Salmon);
        layout.AddChild(hintLabel);

        // Grid details layout
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 8);
        layout.AddChild(grid);

        // 1. Alliance Name
        grid.AddChild(new Label { Text = "Alliance Name (3–24 chars):" });
        // Only the 24-character ceiling is enforced by the control; the 3-character minimum in the
        // label is not checked in this form.
        var nameInput = new LineEdit { Text = _createName, MaxLength = 24, PlaceholderText = "e.g. Order of the Star", CustomMinimumSize = new Vector2(320, 34) };
        // Each keystroke is saved to _createName so the emblem and charter buttons, which call
        // RebuildUI, can recreate this input without losing the text.
        nameInput.TextChanged += (t) => _createName = t;
        grid.AddChild(nameInput);

        // 2. Alliance Tag
        grid.AddChild(new Label { Text = "Alliance Tag (3–4 letters/digits):" });
        var tagInput = new LineEdit { Text = _createTag, MaxLength = 4, PlaceholderText = "e.g. STAR", CustomMinimumSize = new Vector2(140, 34) };
        // The stored tag is upper-cased on every change while the LineEdit keeps showing what was
        // typed. The upper-case form appears after the next rebuild, and the request upper-cases
        // it again.
        tagInput.TextChanged += (t) => _createTag = t.ToUpperInvariant();
        grid.AddChild(tagInput);

        // 3. Language
        grid.AddChild(new Label { Text = "Language:" });
        var langOpt = new OptionButton { CustomMinimumSize = new Vector2(180, 34) };
        string[] languages = { "English", "Spanish", "French", "German", "Portuguese", "Japanese", "Korean" };
        for (int i = 0; i < languages.Length; i++)
        {
            langOpt.AddItem(languages[i], i);
            if (languages[i] == _createLang) langOpt.Selected = i;
        }
        // The Godot signal passes a long index, cast back to int to read the chosen language's
        // text.
        langOpt.ItemSelected += (idx) => _createLang = langOpt.GetItemText((int)idx);
        grid.AddChild(langOpt);

        // 4. Recruitment Mode
        grid.AddChild(new Label { Text = "Recruitment Mode:" });
        var recOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 34) };
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.Open), 0);
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.ApplicationOnly), 1);
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.InviteOnly), 2);
        // This relies on the enum values Open=0, ApplicationOnly=1 and InviteOnly=2 lining up
        // with the item ids added above.
        recOpt.Selected = (int)_createRecruitment;
        // The item id, not the list index, is converted back to the enum, so reordering AddItem
        // calls keeps the mapping as long as each id stays paired with its mode.
        recOpt.ItemSelected += (idx) => _createRecruitment = (RecruitmentMode)recOpt.GetItemId((int)idx);
        grid.AddChild(recOpt);

        // 5. Description
        grid.AddChild(new Label { Text = "Description (up to 300 chars):" });
        var descInput = new LineEdit { Text = _createDesc, MaxLength = 300, PlaceholderText = "Our banner stands against the Black Star...", CustomMinimumSize = new Vector2(360, 34) };
        descInput.TextChanged += (t) => _createDesc = t;
        grid.AddChild(descInput);

        // Emblem cycling controls
        var emblemRow = new HBoxContainer();
        emblemRow.AddThemeConstantOverride("separation", 12);
        layout.AddChild(emblemRow);

        var emblemPreviewBox = new VBoxContainer();
        // The preview is drawn from the stored emblem fields, so each cycle button must rebuild
        // the UI for the badge to change.
        emblemPreviewBox.AddChild(CreateEmblemBadge(_createEmblemBg, _createEmblemSymbol, _createEmblemBorder, 56));
        emblemRow.AddChild(emblemPreviewBox);

        var bgBtn = new Button
        {
            Text = $"🎨 Color ({_createEmblemBg + 1}/8)",
            CustomMinimumSize = new Vector2(130, 38),
            TooltipText = "Cycle emblem shield background color."
        };
        // Colour cycles through 8 values and wraps, 7 → 0. The label shows it 1-based, so value 7
        // reads "8/8".
        bgBtn.Pressed += () => { _createEmblemBg = (_createEmblemBg + 1) % 8; RebuildUI(); };
        emblemRow.AddChild(bgBtn);

        var symBtn = new Button
        {
            Text = $"🦁 Symbol: {EmblemSymbols[_createEmblemSymbol % EmblemSymbols.Length]}",
            CustomMinimumSize = new Vector2(140, 38),
            TooltipText = "Cycle emblem crest symbol."
        };
        // Symbol cycles 0..7 and wraps, and RebuildUI runs synchronously so the preview updates
        // immediately.
        symBtn.Pressed += () => { _createEmblemSymbol = (_createEmblemSymbol + 1) % 8; RebuildUI(); };
        emblemRow.AddChild(symBtn);

        var borderBtn = new Button
        {
            Text = $"🛡\uFE0F Frame ({_createEmblemBorder + 1}/8)",
            CustomMinimumSize = new Vector2(130, 38),
            TooltipText = "Cycle emblem border frame."
        };
        // Frame cycles 0..7 like colour and is also shown 1-based.
        borderBtn.Pressed += () => { _createEmblemBorder = (_createEmblemBorder + 1) % 8; RebuildUI(); };
        emblemRow.AddChild(borderBtn);

        // Charter toggle
        var charterCheck = new CheckBox
        {
            Text = "Use Royal Charter item instead of 500 Gems (if owned)",
            ButtonPressed = _createUseCharter,
            TooltipText = "Toggle whether to consume a Royal Charter item instead of 500 Gems."
        };
        // Toggling rebuilds so the submit button's text, enabled state and tooltip are recomputed
        // from the new charter choice.
        charterCheck.Toggled += (p) => { _createUseCharter = p; RebuildUI(); };
        layout.AddChild(charterCheck);

        // Create form button
        bool canCreate = myCastleLv >= 8 && (_createUseCharter || myGems >= 500);
        // Castle level is reported first, then gems. Castle 7 with 320 gems shows only the castle
        // message.
        string tooltip = myCastleLv < 8 
            ? $"Requires Castle Level 8 (your Castle is Level {myCastleLv})." 
            : (!_createUseCharter && myGems < 500 
                ? $"Requires 500 Gems (you have {myGems:N0} Gems) or a Royal Charter."
                : "Found this alliance and become its King (R5).");

        var submitBtn = new Button
        {
            Text = _createUseCharter ? "👑 Found Alliance (Royal Charter)" : "💎 Found Alliance (500 Gems)",
            CustomMinimumSize = new Vector2(260, 44),
            Disabled = !canCreate,
            TooltipText = tooltip
        };
        submitBtn.Pressed += async () =>
        {
            // The emblem is packed from the three stored indices at press time, matching what the
            // preview currently shows.
            var emblemJson = BuildEmblemJson(_createEmblemBg, _createEmblemSymbol, _createEmblemBorder);
            var req = new CreateAllianceRequest(
                RequestId: Guid.NewGuid(),
                Name: _createName.Trim(),
                Tag: _createTag.Trim().ToUpperInvariant(),
                Description: _createDesc.Trim(),
                Language: _createLang,
                RecruitmentMode: _createRecruitment,
                MinCastleLevel: _createMinCastle,
                MinPower: _createMinPower,
                EmblemJson: emblemJson,
                UseRoyalCharterItem: _createUseCharter
            );

            var res = await NetworkClient.Instance.CreateAllianceAsync(req);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            // On failure the form is left as it is, so the typed fields survive for correction and
            // the server's message stays visible. Only success switches to Overview and refreshes.
            if (res.Success)
            {
                _activeTab = "Overview";
                await RefreshAllAndRebuildAsync();
            }
        };
        layout.AddChild(submitBtn);

        // The whole form is one card appended after the tab strip's body was cleared, so this view
        // has no scroll or list beyond this card.
        _bodyVBox!.AddChild(card);
    }
}
