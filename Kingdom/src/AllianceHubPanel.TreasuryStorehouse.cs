/*
 * Builds the alliance hub's treasury and storehouse tab as up to four cards added to _bodyVBox in
 * this order: an admin grant row shown only to admin clients, the donation buttons, the storehouse
 * with its deposit and distribute rows, and the ledger. Figures come from the passed detail and
 * the _treasuryData snapshot, with fixed fallbacks when no treasury has been loaded. Every button
 * handler follows the same path. It calls NetworkClient, reports the message through SetStatus in
 * green on success or salmon otherwise, stores any returned Treasury in _treasuryData where the
 * response carries one, then awaits RefreshAllAndRebuildAsync.
 */
using Godot;
using Kingdom.Shared.Alliances;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Only appends to _bodyVBox and never clears it, so anything already in the body stays above
    /// these cards.
    /// </summary>
    private void BuildTreasuryAndStorehouseView(AllianceDetailDto detail)
    {
        var summary = detail.Summary;
        // When Me is null the viewer is treated as a Squire with no roles, so the permission
        // checks below run on those values instead of failing on null.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;
        // Read once into a local. The handlers below reassign _treasuryData, but this build keeps
        // using the snapshot taken here.
        var treasury = _treasuryData;

        // ── Admin Quick Actions Panel ──
        if (NetworkClient.Instance.IsAuthenticated && 
            (string.Equals(NetworkClient.Instance.Role, "Admin", StringComparison.OrdinalIgnoreCase) || 
             NetworkClient.Instance.HasPermission("Admin") || 
             NetworkClient.Instance.Permissions.Contains("*")))
        {
            // Shown only to an authenticated client that has at least one of these: a Role equal
            // to "Admin" in any letter case, the "Admin" permission, or the "*" wildcard
            // permission. Each button sends a single grant through AdminAllianceGiveResourcesAsync
            // with only its own named argument set.
            var adminPanel = CreateStyledRowCard();
            var adminVBox = new VBoxContainer();
            adminVBox.AddThemeConstantOverride("separation", 6);
            adminPanel.AddChild(adminVBox);

            var adminLbl = new Label
            {
                Text = "⚡ Alliance Admin Controls (Testing & Cheat Mode)",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            adminLbl.AddThemeFontSizeOverride("font_size", 13);
            adminLbl.AddThemeColorOverride("font_color", new Color(1f, 0.45f, 0.20f, 1f));
            adminVBox.AddChild(adminLbl);

            var adminBtnRow = new HBoxContainer();
            adminBtnRow.AddThemeConstantOverride("separation", 8);

            var btnFunds = new Button
            {
                Text = "💰 +100K Funds",
                TooltipText = "Add 100,000 Alliance Funds immediately"
            };
            // The awaited call hands control back to the engine, so SetStatus and the rebuild run
            // only after the server's response arrives.
            btnFunds.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(funds: 100000);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            adminBtnRow.AddChild(btnFunds);

            var btnResources = new Button
            {
                Text = "🏦 +1M Storehouse",
                TooltipText = "Add 1,000,000 Food, Wood, Stone, and Iron to the Alliance Storehouse"
            };
            btnResources.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(food: 1000000, wood: 1000000, stone: 1000000, iron: 1000000);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            adminBtnRow.AddChild(btnResources);

            var btnCharges = new Button
            {
                Text = "⚡ Refill Charges (10/10)",
                TooltipText = "Instantly restore all 10 donation charges"
            };
            btnCharges.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(refillDonations: true);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            adminBtnRow.AddChild(btnCharges);

            var btnXp = new Button
            {
                Text = "⭐ +10K XP",
                TooltipText = "Grant 10,000 XP to the alliance"
            };
            btnXp.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(xp: 10000);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            adminBtnRow.AddChild(btnXp);

            var btnHonor = new Button
            {
                Text = "🎖️ +10K Honor",
                TooltipText = "Grant 10,000 Personal Honor"
            };
            btnHonor.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.AdminAllianceGiveResourcesAsync(honor: 10000);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                await RefreshAllAndRebuildAsync();
            };
            adminBtnRow.AddChild(btnHonor);

            adminVBox.AddChild(adminBtnRow);
            _bodyVBox.AddChild(adminPanel);
        }

        // ── Donations Panel ──
        var donatePanel = CreateStyledRowCard();
        var donateVBox = new VBoxContainer();
        donateVBox.AddThemeConstantOverride("separation", 8);
        donatePanel.AddChild(donateVBox);

        var donateHeader = new Label
        {
            Text = "💎 Alliance Donations — Earn Honor, Alliance XP & Alliance Funds",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        donateHeader.AddThemeFontSizeOverride("font_size", 14);
        donateHeader.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f, 1f));
        donateVBox.AddChild(donateHeader);

        // Without treasury data both counts default to 10, so member donate buttons start enabled.
        int remainingDons = treasury?.DonationStatus?.RemainingDonations ?? 10;
        int maxDons = treasury?.DonationStatus?.MaxDonations ?? 10;
        string refillText = "Full (10/10 ready)";
        // A countdown is shown only when a refill time is known and charges are below the maximum.
        // The gap is measured against the server's ServerNowUtc, not the local clock, so a skewed
        // client clock does not change it. Example: a gap of 2.6 hours shows "2h 36m". A gap of
        // 26h 10m shows "26h 10m", because TotalHours is not wrapped at 24 while Minutes is only
        // the minute part.
        if (treasury != null && treasury.DonationStatus?.NextRefillUtc != null && remainingDons < maxDons)
        {
            var timeToRefill = treasury.DonationStatus.NextRefillUtc.Value - treasury.DonationStatus.ServerNowUtc;
            if (timeToRefill.TotalSeconds > 0)
            {
                refillText = $"Next charge (+1) in {(int)timeToRefill.TotalHours}h {timeToRefill.Minutes}m (refills 1 every 4h up to {maxDons})";
            }
            else
            {
                // A zero or negative gap means the snapshot is older than the refill moment it
                // reported.
                refillText = "Refill ready!";
            }
        }

        var statusLbl = new Label
        {
            Text = $"⚡ Remaining Donations: {remainingDons}/{maxDons}  ·  ⏱️ {refillText}  ·  🎖️ Your Honor: {detail.Me?.PersonalHonor ?? 0:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        statusLbl.AddThemeFontSizeOverride("font_size", 12);
        statusLbl.AddThemeColorOverride("font_color", new Color(0.78f, 0.90f, 1f, 1f));
        donateVBox.AddChild(statusLbl);

        var donateBtnRow = new HBoxContainer();
        donateBtnRow.AddThemeConstantOverride("separation", 8);
        donateVBox.AddChild(donateBtnRow);

        var isMember = detail.Me != null;
        // Reward figures come from the server's DonationStatus when present. The literals are
        // fallbacks used only in labels and tooltips; the donate request itself sends just the
        // resource name.
        int batchBase = treasury?.DonationStatus?.ResourceBatchAmount ?? 10000;
        int batchHonor = treasury?.DonationStatus?.ResourceHonorGrant ?? 100;
        int batchXp = treasury?.DonationStatus?.ResourceXpGrant ?? 100;
        int batchFunds = treasury?.DonationStatus?.ResourceFundsGrant ?? 1000;

        var resourceTypes = new[] {
            ("🌾", "Food"), ("🪵", "Wood"), ("🪨", "Stone"), ("⛏️", "Iron")
        };
        
        // One button per resource. The label divides batchBase by 1000 using integer division, so
        // 10000 shows "10K" and 2500 would show "2K".
        foreach (var (emoji, resName) in resourceTypes)
        {
            // capturedRes is the value the Pressed lambda sends, so each button donates its own
            // resource.
            var capturedRes = resName;
            // Disabled for non-members and when no charges remain. The tooltip checks membership
            // first, so a non-member never sees the charge message.
            var btn = new Button
            {
                Text = $"{emoji} {batchBase/1000}K {resName}",
                CustomMinimumSize = new Vector2(130, 38),
                Disabled = !isMember || remainingDons <= 0,
                TooltipText = !isMember 
                    ? "You must be a member of the alliance to donate."
                    : (remainingDons <= 0 ? $"No donation charges remaining ({refillText})." : $"Donate {batchBase:N0} {resName} to grant +{batchHonor:N0} Personal Honor, +{batchXp:N0} Alliance XP, and +{batchFunds:N0} Alliance Funds.")
            };
            btn.Pressed += async () =>
            {
                // Every donation passes "funds" as the second argument, including the gem button.
                var donResp = await NetworkClient.Instance.DonateToAllianceAsync(capturedRes, "funds");
                SetStatus(donResp.Message, donResp.Success ? Colors.LightGreen : Colors.Salmon);
                // Storing the returned treasury before refreshing means the next build of this
                // view reads the charges and totals from after the donation.
                if (donResp.Treasury != null) _treasuryData = donResp.Treasury;
                await RefreshAllAndRebuildAsync();
            };
            donateBtnRow.AddChild(btn);
        }

        // Gems donation button
        int gemBatch = treasury?.DonationStatus?.GemBatchAmount ?? 50;
        // Gem donations use the same remaining-charge count and the same member gate as the
        // resource buttons. Only the batch size and the reward figures differ.
        int gemHonor = treasury?.DonationStatus?.GemHonorGrant ?? 500;
        int gemXp = treasury?.DonationStatus?.GemXpGrant ?? 500;
        int gemFunds = treasury?.DonationStatus?.GemFundsGrant ?? 5000;
        var gemBtn = new Button
        {
            Text = $"💎 {gemBatch} Gems",
            CustomMinimumSize = new Vector2(130, 38),
            Disabled = !isMember || remainingDons <= 0,
            TooltipText = !isMember 
                ? "You must be a member of the alliance to donate."
                : (remainingDons <= 0 ? $"No donation charges remaining ({refillText})." : $"Donate {gemBatch:N0} Gems to grant +{gemHonor:N0} Personal Honor, +{gemXp:N0} Alliance XP, and +{gemFunds:N0} Alliance Funds.")
        };
        gemBtn.Pressed += async () =>
        {
            var gResp = await NetworkClient.Instance.DonateToAllianceAsync("Gems", "funds");
            SetStatus(gResp.Message, gResp.Success ? Colors.LightGreen : Colors.Salmon);
            if (gResp.Treasury != null) _treasuryData = gResp.Treasury;
            await RefreshAllAndRebuildAsync();
        };
        donateBtnRow.AddChild(gemBtn);

        _bodyVBox.AddChild(donatePanel);

        // ── Alliance Storehouse Panel ──
        var storehousePanel = CreateStyledRowCard();
        var storehouseVBox = new VBoxContainer();
        storehouseVBox.AddThemeConstantOverride("separation", 8);
        storehousePanel.AddChild(storehouseVBox);

        // The server's IsUnlocked wins. With no treasury data the view decides from summary.Level
        // instead, treating level 3 or higher as unlocked. Upkeep defaults to 10 percent.
        bool isUnlocked = treasury?.IsUnlocked ?? (summary.Level >= 3);
        int upkeepPct = treasury?.UpkeepPercent ?? 10;

        // Funds come from the treasury snapshot when it is loaded and from detail.AllianceFunds
        // otherwise.
        var storehouseTitle = new Label
        {
            Text = isUnlocked
                ? $"🏦 Alliance Storehouse (Unlocked)  ·  🏛️ Alliance Funds: {treasury?.AllianceFunds ?? detail.AllianceFunds:N0}"
                : $"🔒 Alliance Storehouse (Unlocks at Alliance Level 3 — Current Level: {summary.Level})  ·  🏛️ Alliance Funds: {treasury?.AllianceFunds ?? detail.AllianceFunds:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        storehouseTitle.AddThemeFontSizeOverride("font_size", 14);
        storehouseTitle.AddThemeColorOverride("font_color", isUnlocked ? new Color(0.75f, 0.95f, 0.78f, 1f) : new Color(0.95f, 0.75f, 0.55f, 1f));
        storehouseVBox.AddChild(storehouseTitle);

        // With no treasury loaded, every reserve shows 0.
        var storedResourcesLbl = new Label
        {
            Text = $"📦 Stored Reserves:   " +
                   $"🌾 Food: {treasury?.Food ?? 0:N0}   ·   " +
                   $"🪵 Wood: {treasury?.Wood ?? 0:N0}   ·   " +
                   $"🪨 Stone: {treasury?.Stone ?? 0:N0}   ·   " +
                   $"⛏️ Iron: {treasury?.Iron ?? 0:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        storedResourcesLbl.AddThemeFontSizeOverride("font_size", 13);
        storehouseVBox.AddChild(storedResourcesLbl);

        // Deposit Row
        var canDeposit = detail.Me != null && detail.Me.ActiveSanctions?.Any(s => s.IsActive && ((s.RestrictedFeatures & AllianceFeature.Storehouse) != 0)) != true;
        // canDeposit, computed just above, is false for non-members and for any member with an
        // active sanction whose RestrictedFeatures flags include Storehouse. A null
        // ActiveSanctions list makes the Any result null, and null != true is true, so having no
        // list means no restriction.
        var depositRow = new HBoxContainer();
        depositRow.AddThemeConstantOverride("separation", 8);
        storehouseVBox.AddChild(depositRow);

        var depLbl = new Label { Text = "Deposit:", CustomMinimumSize = new Vector2(70, 0) };
        depositRow.AddChild(depLbl);

        // Items are added in resOptions order, so the selected index maps straight back to the
        // resource name sent to the server.
        var depResOpt = new OptionButton { CustomMinimumSize = new Vector2(110, 34) };
        string[] resOptions = { "Food", "Wood", "Stone", "Iron" };
        foreach (var res in resOptions) depResOpt.AddItem(res);
        depositRow.AddChild(depResOpt);

        // Accepts 1,000 to 10,000,000 in steps of 1,000, starting at 10,000.
        var depAmtSpin = new SpinBox
        {
            MinValue = 1000, MaxValue = 10000000, Step = 1000, Value = 10000,
            CustomMinimumSize = new Vector2(130, 34),
            TooltipText = $"Deposit amount (minimum 1,000; {upkeepPct}% upkeep fee applies)."
        };
        depositRow.AddChild(depAmtSpin);

        var depPreviewLbl = new Label
        {
            Text = $"({upkeepPct}% upkeep: net +9,000)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        depPreviewLbl.AddThemeFontSizeOverride("font_size", 11);
        depPreviewLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.90f, 1f));
        // Recomputes the fee on every change using whole-number long arithmetic. Example: 25,000
        // at 10 percent gives upkeep 2,500 and net +22,500. At 15 percent, 1,000 gives upkeep 150
        // and net +850.
        depAmtSpin.ValueChanged += (double val) =>
        {
            long amt = (long)val;
            long upkeep = amt * upkeepPct / 100;
            depPreviewLbl.Text = $"({upkeepPct}% upkeep: -{upkeep:N0}, net +{amt - upkeep:N0})";
        };
        depositRow.AddChild(depPreviewLbl);

        // Depositing needs both the unlock and the absence of a storehouse sanction. The tooltip
        // reports the lock before the sanction.
        bool canDepClickable = isUnlocked && canDeposit;
        var depBtn = new Button
        {
            Text = "📥 Deposit to Storehouse",
            CustomMinimumSize = new Vector2(175, 36),
            Disabled = !canDepClickable,
            TooltipText = !isUnlocked 
                ? "The Alliance Storehouse unlocks at Alliance Level 3."
                : (!canDeposit ? "You are currently restricted from using the Alliance Storehouse." : $"Deposit resources into the Alliance Storehouse ({upkeepPct}% upkeep fee).")
        };
        depBtn.Pressed += async () =>
        {
            // Selected is -1 when no item is chosen. Clamping turns that into the first resource
            // and caps any index past the end at the last one. The resource and amount are read
            // when the button is pressed, not when the view is built.
            var resItem = resOptions[Math.Clamp(depResOpt.Selected, 0, resOptions.Length - 1)];
            var amtVal = (long)depAmtSpin.Value;
            var depResp = await NetworkClient.Instance.DepositStorehouseAsync(resItem, amtVal);
            SetStatus(depResp.Message, depResp.Success ? Colors.LightGreen : Colors.Salmon);
            if (depResp.Treasury != null) _treasuryData = depResp.Treasury;
            await RefreshAllAndRebuildAsync();
        };
        depositRow.AddChild(depBtn);

        // Distribute Row
        bool canDist = AlliancePermissions.Can(myRank, myRoles, AllianceAction.DistributeStorehouse);
        // canDist, just above, comes from AlliancePermissions for the viewer's rank and roles.
        // Without treasury data the daily caps show 0 of 0, and the per-recipient cap and minimum
        // membership days fall back to shared constants.
        long myRemainingCap = treasury?.MyRemainingDailyDistributeCap ?? 0;
        long myMaxCap = treasury?.MyMaxDailyDistributeCap ?? 0;
        long recCap = treasury?.RecipientDailyCap ?? AlliancePermissions.RecipientStorehouseDailyLimit;
        int minDays = treasury?.RecipientMinMemberDays ?? Kingdom.Shared.Capital.DistributionRules.MinMemberDaysForDistribution;

        var distHeaderLbl = new Label
        {
            Text = $"📤 Distribute Reserves — Your Daily Cap Remaining: {myRemainingCap:N0} / {myMaxCap:N0}  ·  Per-Recipient Cap: {recCap:N0}/day (Member {minDays}+ days)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        distHeaderLbl.AddThemeFontSizeOverride("font_size", 11);
        distHeaderLbl.AddThemeColorOverride("font_color", new Color(0.92f, 0.84f, 0.55f, 1f));
        storehouseVBox.AddChild(distHeaderLbl);

        var distRow = new HBoxContainer();
        distRow.AddThemeConstantOverride("separation", 8);
        storehouseVBox.AddChild(distRow);

        // Member list selector
        var recOpt = new OptionButton
        {
            CustomMinimumSize = new Vector2(180, 34),
            TooltipText = $"Select a member to receive Storehouse resources (must be a member for at least {minDays} days)."
        };
        // memberIds runs parallel to recOpt's items: item i names _members[i], and memberIds[i]
        // holds that member's PlayerId. This lets the selected index resolve to a player id.
        List<int> memberIds = new();
        foreach (var m in _members)
        {
            // Days are counted from JoinedUtc to the local clock's UTC time. Members under minDays
            // are still listed, only tagged. With minDays 7, a member who joined 3.6 days ago
            // shows "3d (<7d)" and one who joined 7.2 days ago shows "7d".
            var days = (DateTime.UtcNow - m.JoinedUtc).TotalDays;
            string dayStr = days >= minDays ? $"{(int)days}d" : $"{(int)days}d (<{minDays}d)";
            recOpt.AddItem($"{m.DisplayName} [{dayStr}]");
            memberIds.Add(m.PlayerId);
        }
        distRow.AddChild(recOpt);

        var distResOpt = new OptionButton { CustomMinimumSize = new Vector2(100, 34) };
        foreach (var res in resOptions) distResOpt.AddItem(res);
        distRow.AddChild(distResOpt);

        // Accepts 1,000 to 500,000 per request in steps of 1,000, starting at 10,000.
        var distAmtSpin = new SpinBox
        {
            MinValue = 1000, MaxValue = 500000, Step = 1000, Value = 10000,
            CustomMinimumSize = new Vector2(120, 34),
            TooltipText = $"Amount to distribute (Recipient daily cap: {recCap:N0}/day)."
        };
        distRow.AddChild(distAmtSpin);

        // Optional note of up to 120 characters. Its text is sent unchanged, and an empty note is
        // allowed.
        var distNoteEdit = new LineEdit
        {
            PlaceholderText = "Reason / note (optional)",
            MaxLength = 120,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        distRow.AddChild(distNoteEdit);

        // Kept for the storehouse handlers (OnDepositStorehousePressed, OnDistributeResourcesPressed).
        _resOptions = resOptions;
        // These fields are overwritten on every build, so they always point at the newest
        // controls. The Pressed handlers below use the captured locals instead.
        _depResOpt = depResOpt;
        _depAmtSpin = depAmtSpin;
        _recOpt = recOpt;
        _memberIds = memberIds;
        _distResOpt = distResOpt;
        _distAmtSpin = distAmtSpin;
        _distNoteEdit = distNoteEdit;

        // Besides the unlock and the permission, distributing requires at least one entry in the
        // member list.
        bool canDistClickable = isUnlocked && canDist && memberIds.Count > 0;
        var distBtn = new Button
        {
            Text = "📤 Distribute",
            CustomMinimumSize = new Vector2(120, 36),
            Disabled = !canDistClickable,
            TooltipText = !isUnlocked
                ? "The Alliance Storehouse unlocks at Alliance Level 3."
                : (!canDist 
                    ? AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.DistributeStorehouse)
                    : $"Distribute Storehouse resources to the selected member (King 500k/day, Marshal 200k/day, Quartermaster 100k/day; {recCap:N0}/day per recipient).")
        };
        distBtn.Pressed += async () =>
        {
            // This guard is needed because with an empty list Math.Clamp would get a maximum of
            // -1, below its minimum of 0, and throw ArgumentException.
            if (memberIds.Count == 0) return;
            var targetId = memberIds[Math.Clamp(recOpt.Selected, 0, memberIds.Count - 1)];
            var resItem = resOptions[Math.Clamp(distResOpt.Selected, 0, resOptions.Length - 1)];
            var amtVal = (long)distAmtSpin.Value;
            // The recipient, resource, amount and note are all read at press time, so the values
            // sent are whatever the controls hold when the button is clicked.
            var distResp = await NetworkClient.Instance.DistributeStorehouseAsync(targetId, resItem, amtVal, distNoteEdit.Text);
            SetStatus(distResp.Message, distResp.Success ? Colors.LightGreen : Colors.Salmon);
            if (distResp.Treasury != null) _treasuryData = distResp.Treasury;
            await RefreshAllAndRebuildAsync();
        };
        distRow.AddChild(distBtn);

        _bodyVBox.AddChild(storehousePanel);

        // ── Treasury & Storehouse Ledger Panel ──
        var ledgerPanel = CreateStyledRowCard();
        // The ledger card is always added; only its contents depend on access and on whether
        // entries exist.
        var ledgerVBox = new VBoxContainer();
        ledgerVBox.AddThemeConstantOverride("separation", 6);
        ledgerPanel.AddChild(ledgerVBox);

        var ledgerTitleLbl = new Label
        {
            Text = "📜 Treasury & Storehouse Ledger",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        ledgerTitleLbl.AddThemeFontSizeOverride("font_size", 14);
        ledgerTitleLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1f));
        ledgerVBox.AddChild(ledgerTitleLbl);

        // Hidden when no treasury is loaded or the server sets CanViewLedger to false. The message
        // names roles, but the check relies on the server flag alone.
        if (treasury == null || !treasury.CanViewLedger)
        {
            var lockLbl = new Label
            {
                Text = "🔒 Detailed Treasury & Storehouse ledger entries are visible to the King, Marshals, and Quartermaster.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lockLbl.AddThemeFontSizeOverride("font_size", 12);
            lockLbl.AddThemeColorOverride("font_color", new Color(0.72f, 0.78f, 0.86f, 1f));
            ledgerVBox.AddChild(lockLbl);
        }
        else if (treasury.LedgerEntries == null || treasury.LedgerEntries.Count == 0)
        {
            var emptyLbl = new Label { Text = "No treasury or storehouse transactions recorded yet." };
            emptyLbl.AddThemeFontSizeOverride("font_size", 12);
            ledgerVBox.AddChild(emptyLbl);
        }
        else
        {
            // Entries appear in the order the server lists them. Times are converted from UTC to
            // local and shown as month abbreviation, day and 24-hour time. Entries of type
            // "StorehouseDistribute" get a gold tint and all others a pale green.
            foreach (var entry in treasury.LedgerEntries)
            {
                var logLbl = new Label
                {
                    Text = $"[{entry.CreatedUtc.ToLocalTime():MMM dd HH:mm}] {entry.ActorDisplayName}: {entry.ReasonText}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                logLbl.AddThemeFontSizeOverride("font_size", 11);
                logLbl.AddThemeColorOverride("font_color", entry.EntryType == "StorehouseDistribute" 
                    ? new Color(0.98f, 0.86f, 0.55f, 1f) 
                    : new Color(0.82f, 0.92f, 0.86f, 1f));
                ledgerVBox.AddChild(logLbl);
            }
        }
        // The ledger is added last, so it sits below the storehouse card.
        _bodyVBox.AddChild(ledgerPanel);
    }
}
