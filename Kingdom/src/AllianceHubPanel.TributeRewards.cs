/*
 * Builds the Daily Capital Tribute sub-view of the alliance hub panel from two cached overviews,
 * _capitalTributeData and _capitalRewardsHubData, by appending cards to _bodyVBox. The view is
 * built in order: the tribute claim card, a tier breakdown read from CapitalDefinitionLoader, and
 * then, only when hub data is present, the structure bonuses, milestone chests, merit shop, skins
 * and prestige leaderboard. Each action button first shows a status message from the NetworkClient
 * response through SetStatus and then awaits RefreshAllAndRebuildAsync. The method only adds
 * children and never clears _bodyVBox itself, so it expects to be handed an emptied body.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Draws every section from the cached overviews. Of the two parameters, only detail.Me is
    /// read, to decide whether the capital-skin buttons appear.
    /// </summary>
    private void BuildCapitalTributeSubView(AllianceDetailDto detail, CapitalDto cap)
    {
        // Reads the cached tribute overview once, so every section below uses the same snapshot.
        CapitalTributeOverviewDto? data = _capitalTributeData;
        // A null overview means it has not arrived yet. Only the loading label is shown, and the
        // return also skips the hub sections, even if hub data is already cached.
        if (data == null)
        {
            _bodyVBox!.AddChild(new Label { Text = "Loading Daily Capital Tribute..." });
            return;
        }

        // Clamps the castle level to at least 1 so the per-level previews never show zero. For
        // example, CastleLevel 0 with a base of 500 Food per level still shows 500 Food.
        int castleLv = Math.Max(1, data.CastleLevel);

        // 🏆 CLAIM HEADER CARD
        var claimCard = CreateStyledRowCard();
        var claimVbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        claimVbox.AddThemeConstantOverride("separation", 8);
        claimCard.AddChild(claimVbox);

        var headerRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headerRow.AddThemeConstantOverride("separation", 10);
        claimVbox.AddChild(headerRow);

        var titleLbl = new Label
        {
            Text = $"🏆 Daily Capital Tribute ({data.DayKey}) — {data.MyTributeTierDisplayName}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        titleLbl.AddThemeFontSizeOverride("font_size", 14);
        titleLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        headerRow.AddChild(titleLbl);

        // The label checks AlreadyClaimedToday first, then CanClaimToday, and otherwise falls back
        // to "Unavailable". Whether the button is enabled depends only on CanClaimToday, and the
        // tooltip shows ClaimDenyReason whenever a claim is not possible.
        var claimBtn = new Button
        {
            Text = data.AlreadyClaimedToday ? "✅ Tribute Claimed Today" : (data.CanClaimToday ? $"🏆 Claim Tier {data.MyTributeTier} Tribute Chest" : "🔒 Tribute Unavailable"),
            CustomMinimumSize = new Vector2(235, 48),
            Disabled = !data.CanClaimToday,
            TooltipText = data.CanClaimToday ? $"Claim your {data.MyTributeTierDisplayName} reward chest scaled to Capital Castle Lv.{castleLv}." : data.ClaimDenyReason
        };
        claimBtn.Pressed += async () =>
        {
            // Disabling the button first blocks repeated presses while the claim request is still
            // pending. The handler never re-enables it.
            claimBtn.Disabled = true;
            var resp = await NetworkClient.Instance.ClaimDailyTributeAsync(null);
            SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
            // Only a successful claim triggers a full game-state fetch, which is handed to
            // GameLoopManager.HandleStateReceived. The fetch is skipped when no manager instance
            // exists, and a null result is ignored.
            if (resp.Success && GameLoopManager.Instance != null)
            {
                var fresh = await NetworkClient.Instance.FetchGameStateAsync();
                if (fresh != null)
                {
                    GameLoopManager.Instance.HandleStateReceived(fresh);
                }
            }
            // This runs whether the claim succeeded or failed.
            await RefreshAllAndRebuildAsync();
        };
        headerRow.AddChild(claimBtn);

        // Next Tier progression line
        string nextHint;
        // Tier 1 is the top tier and has no next target. Tiers 2 and 3 show the merit gap to the
        // tier above. Any other value, such as 0 for no tier, falls to the else branch, where
        // Math.Max shows at least "+1". For example, a MeritNeededForNextTier of 0 is displayed as
        // +1 Merit.
        if (data.MyTributeTier == 1)
            nextHint = "🌟 Maximum Tier Reached (Tier 1 — Top 10% of Merit Contributors)!";
        else if (data.MyTributeTier == 2)
            nextHint = $"📈 Merit Needed for Tier 1 (Top 10%): +{data.MeritNeededForNextTier:N0} Merit";
        else if (data.MyTributeTier == 3)
            nextHint = $"📈 Merit Needed for Tier 2 (Next 30%): +{data.MeritNeededForNextTier:N0} Merit";
        else
            nextHint = $"📈 Merit Needed for Tier 3 (Any Contribution): +{Math.Max(1, data.MeritNeededForNextTier):N0} Merit";

        // Shows yesterday's merit as the snapshot that qualifies for the tier, next to today's
        // live merit, which has not yet counted toward the tier.
        var meritHint = new Label { Text = $"🎖️ Qualifying Merit Snapshot: {data.YesterdayMerit:N0} Merit  ·  {nextHint}  ·  ⚡ Today's Live Merit: {data.TodayLiveMerit:N0}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        meritHint.AddThemeFontSizeOverride("font_size", 12);
        meritHint.AddThemeColorOverride("font_color", new Color(0.84f, 0.94f, 1.0f));
        claimVbox.AddChild(meritHint);

        // The preview is drawn only when the server sent RewardPreview.
        if (data.RewardPreview != null)
        {
            var rew = data.RewardPreview;
            // Each base amount is multiplied by the clamped castle level. For example, 2,000 Food
            // per level at Castle Lv.5 gives 10,000, and the results are held in long.
            long previewFood = rew.BaseFoodPerCastleLevel * castleLv;
            long previewWood = rew.BaseWoodPerCastleLevel * castleLv;
            long previewStone = rew.BaseStonePerCastleLevel * castleLv;
            long previewIron = rew.BaseIronPerCastleLevel * castleLv;
            long previewGold = rew.BaseGoldPerCastleLevel * castleLv;
            int previewAether = rew.AetherPerCastleLevel * castleLv;
            // The starstone note appears only when the chance is above zero. The "0.#" format
            // prints 2.5 as "2.5" and 3 as "3", and the alliance's claimed count is shown against
            // its daily cap.
            string starstoneNote = rew.StarstoneChancePercent > 0 ? $"  ·  🌟 {rew.StarstoneChancePercent:0.#}% Starstone Chance (Castle Lv.{rew.StarstoneMinCastleLevel}+ · Alliance Daily Cap: {data.AllianceStarstonesGrantedToday}/{data.AllianceStarstoneDailyCap} claimed)" : "";

            var previewLbl = new Label { Text = $"🎁 Chest Reward Preview (Scaled to Capital Castle Lv.{castleLv}):\n" +
                                                $"🌾 {previewFood:N0} Food  ·  🪵 {previewWood:N0} Wood  ·  🪨 {previewStone:N0} Stone  ·  ⛏️ {previewIron:N0} Iron  ·  🪙 {previewGold:N0} Gold  ·  ✨ {previewAether:N0} Aether  ·  ⏩ {rew.SpeedupQuantity}x {rew.SpeedupItemId}{starstoneNote}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            previewLbl.AddThemeFontSizeOverride("font_size", 12);
            previewLbl.AddThemeColorOverride("font_color", Colors.LightGreen);
            claimVbox.AddChild(previewLbl);
        }

        // The extra reason line appears only when the claim is blocked and the reason is not
        // blank, so an empty reason adds no stray label.
        if (!data.CanClaimToday && !string.IsNullOrWhiteSpace(data.ClaimDenyReason))
        {
            var denyLbl = new Label { Text = "ℹ️ " + data.ClaimDenyReason, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            denyLbl.AddThemeFontSizeOverride("font_size", 11);
            denyLbl.AddThemeColorOverride("font_color", new Color(1f, 0.8f, 0.5f));
            claimVbox.AddChild(denyLbl);
        }

        // The claim card is attached only after all its children have been added.
        _bodyVBox!.AddChild(claimCard);

        // 📊 RANKS & REWARDS TIER LIST
        var tierSectionTitle = new Label { Text = $"📊 Daily Tribute Tier Breakdown (Scaled to Capital Castle Lv.{castleLv} · Excludes Members < {3} Days)" };
        tierSectionTitle.AddThemeFontSizeOverride("font_size", 14);
        tierSectionTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        _bodyVBox.AddChild(tierSectionTitle);

        // The tier list comes from the locally loaded rewards configuration, not from the server
        // overview. Every configured tier is therefore listed, and the player's own tier is marked
        // by comparing MyTributeTier with each tier.Tier.
        var rewardsConfig = CapitalDefinitionLoader.GetRewardsConfig();
        foreach (var tier in rewardsConfig.TributeTiers)
        {
            var row = CreateStyledRowCard();
            var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            vbox.AddThemeConstantOverride("separation", 4);
            row.AddChild(vbox);

            // If MyTributeTier matches no configured tier, no row gets the marker or the highlight
            // colour.
            bool isMyTier = data.MyTributeTier == tier.Tier;
            string myTierMarker = isMyTier ? "  👈 [YOUR CURRENT TIER]" : "";

            var tierHead = new Label { Text = $"🏅 {tier.DisplayName}{myTierMarker}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            tierHead.AddThemeFontSizeOverride("font_size", 13);
            tierHead.AddThemeColorOverride("font_color", isMyTier ? new Color(1f, 0.92f, 0.48f) : Colors.White);
            vbox.AddChild(tierHead);

            // Uses the same clamped castle level as the preview, so the row for the player's tier
            // shows numbers scaled the same way as the chest preview.
            long tFood = tier.BaseFoodPerCastleLevel * castleLv;
            long tWood = tier.BaseWoodPerCastleLevel * castleLv;
            long tStone = tier.BaseStonePerCastleLevel * castleLv;
            long tIron = tier.BaseIronPerCastleLevel * castleLv;
            long tGold = tier.BaseGoldPerCastleLevel * castleLv;
            int tAether = tier.AetherPerCastleLevel * castleLv;
            // Per-tier starstone details show the minimum castle level and the daily cap per
            // alliance from the configuration, rather than the live claimed count shown in the
            // claim card.
            string starstoneNote = tier.StarstoneChancePercent > 0 ? $"  ·  🌟 {tier.StarstoneChancePercent:0.#}% Starstone at Castle Lv.{tier.StarstoneMinCastleLevel}+ (Cap {tier.StarstoneDailyAllianceCap}/day/alliance)" : "";

            // The "0.##" format prints a shrine multiplier of 1.25 as "1.25" and 1.5 as "1.5".
            var tierDescLbl = new Label { Text = $"{tier.Description}\n" +
                                                 $"Rewards at Castle Lv.{castleLv}: 🌾 {tFood:N0} Food · 🪵 {tWood:N0} Wood · 🪨 {tStone:N0} Stone · ⛏️ {tIron:N0} Iron · 🪙 {tGold:N0} Gold · ✨ {tAether:N0} Aether · ⏩ {tier.SpeedupQuantity}x {tier.SpeedupItemId} · ⛩️ Shrine EXP ×{tier.ShrineExpMultiplier:0.##}{starstoneNote}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            tierDescLbl.AddThemeFontSizeOverride("font_size", 11);
            tierDescLbl.AddThemeColorOverride("font_color", new Color(0.8f, 0.9f, 0.98f));
            vbox.AddChild(tierDescLbl);

            _bodyVBox.AddChild(row);
        }

        // 🏰 CAPITAL REWARD STRUCTURES & BLESSINGS HUB
        var hubData = _capitalRewardsHubData;
        // Without hub data the view ends after the tier list, because every section below reads
        // from hubData.
        if (hubData == null) return;

        var hubCard = CreateStyledRowCard();
        var hubVbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hubVbox.AddThemeConstantOverride("separation", 6);
        hubCard.AddChild(hubVbox);

        // Shows spendable merit, which the shop consumes, next to weekly merit.
        var hubTitle = new Label { Text = $"⛩️ Capital Reward Structures & Daily Blessings  ·  🎖️ Spendable Merit: {hubData.MySpendableMerit:N0} (Weekly Merit: {hubData.MyWeeklyMerit:N0})", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hubTitle.AddThemeFontSizeOverride("font_size", 14);
        hubTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        hubVbox.AddChild(hubTitle);

        var btnRow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        btnRow.AddThemeConstantOverride("h_separation", 8);
        btnRow.AddThemeConstantOverride("v_separation", 6);
        hubVbox.AddChild(btnRow);

        // Shrine Claim
        var shrineBtn = new Button
        {
            Text = hubData.CanClaimShrineToday ? $"⛩️ Claim Shrine EXP (+{hubData.TodayShrineExpAmount:N0})" : $"⛩️ Shrine Lv.{hubData.ShrineOfValorLevel} ({hubData.ShrineClaimStatusText})",
            CustomMinimumSize = new Vector2(240, 38),
            Disabled = !hubData.CanClaimShrineToday,
            TooltipText = $"Shrine of Valor Lv.{hubData.ShrineOfValorLevel}: Grants daily Starwarden EXP scaled by Shrine level and your Daily Tribute Tier. ({hubData.ShrineClaimStatusText})"
        };
        shrineBtn.Pressed += async () =>
        {
            // Disabled right away so the claim cannot be sent twice. Unlike the tribute claim,
            // this handler does not fetch the full game state again.
            shrineBtn.Disabled = true;
            var resp = await NetworkClient.Instance.ClaimShrineOfValorAsync(null, null);
            SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        btnRow.AddChild(shrineBtn);

        // Muster Claim
        var mustersBtn = new Button
        {
            Text = hubData.CanClaimMustersToday ? $"📯 Claim {hubData.TodayFreeMusterWrits}x Muster Writ" : $"📯 Musters Lv.{hubData.HallOfMustersLevel} ({hubData.MustersClaimStatusText})",
            CustomMinimumSize = new Vector2(240, 38),
            Disabled = !hubData.CanClaimMustersToday,
            TooltipText = $"Hall of Musters Lv.{hubData.HallOfMustersLevel}: Claim daily Muster Writs (+1 at Lv.1, +2 at Lv.10, +3 at Lv.20) and -{hubData.StarfallGemDiscountPercent:0.##}% Starfall Gem summon discount (Starstone item costs unchanged)."
        };
        mustersBtn.Pressed += async () =>
        {
            // Same flow as the shrine claim: disable, call the server, report the response
            // message, then await the rebuild.
            mustersBtn.Disabled = true;
            var resp = await NetworkClient.Instance.ClaimHallOfMustersAsync(null);
            SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        btnRow.AddChild(mustersBtn);

        // Below Waystone Array Lv.5 the text reads "Unlocks Lv.5" whatever
        // HasWeeklyFreeMoveAvailable says. From Lv.5 on, that flag chooses between ready and used.
        string waystoneStatus = hubData.WaystoneArrayLevel >= 5 ? (hubData.HasWeeklyFreeMoveAvailable ? "✅ 1 Free Move Ready" : "⏳ Weekly Free Move Used") : "Unlocks Lv.5";
        
        // Infrastructure Bonuses List
        string infraLines = $"• 📯 Hall of Musters Lv.{hubData.HallOfMustersLevel}: -{hubData.StarfallGemDiscountPercent:0.##}% Starfall Gem Summon Cost (Starstone item cost unchanged)\n" +
                            $"• 🗿 Waystone Array Lv.{hubData.WaystoneArrayLevel}: -{hubData.RelocationDiscountPercent:0.#}% Relocation Diamond Cost · {waystoneStatus}\n" +
                            $"• 📚 Archive of Stars Lv.{hubData.ArchiveOfStarsLevel}: +{hubData.ArchiveOfStarsLevel * 2}% Personal Research Speed · +{hubData.ArchiveOfStarsLevel}% Alliance Tech Speed\n" +
                            $"• 🏮 Lantern Spire Lv.{hubData.LanternSpireLevel}: +{hubData.LanternSpireLevel * 1.5:0.#}% Void Resistance · +{hubData.LanternSpireLevel * 2}% Void Shard Drops  |  🗼 Watchtower Lv.{hubData.WatchtowerLevel}: +{hubData.WatchtowerLevel * 3} Scout Range\n" +
                            $"• ⚖️ Trading Post Lv.{hubData.TradingPostLevel}: -{hubData.TradingPostLevel * 0.5:0.#}% Storehouse Fee ({hubData.TradingPostStatusNote})  |  🏛️ Embassy Lv.{hubData.EmbassyLevel}: +{hubData.EmbassyLevel} Max Members & +{hubData.EmbassyLevel * 2}% Reinforce Cap";

        // Apart from the two discount percentages and the trading post note, every bonus here is
        // computed in this code from the building levels: Archive 2% and 1% per level, Lantern
        // 1.5% and 2%, Watchtower 3 range, Trading Post 0.5%, Embassy 1 member and 2%. For
        // example, Lantern Spire Lv.3 shows +4.5% Void Resistance and +6% Void Shard Drops.
        var infraLbl = new Label { Text = infraLines, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        infraLbl.AddThemeFontSizeOverride("font_size", 11);
        infraLbl.AddThemeColorOverride("font_color", new Color(0.82f, 0.92f, 1.0f));
        hubVbox.AddChild(infraLbl);

        // The hub card is added before the optional sections, so structure bonuses always come
        // before milestones, shop, skins and leaderboard.
        _bodyVBox.AddChild(hubCard);

        // 🏰 MILESTONE CHESTS SECTION
        if (hubData.Milestones != null && hubData.Milestones.Count > 0)
        {
            // The milestone section, title included, is skipped when the list is null or empty.
            var msTitle = new Label { Text = "🏰 Capital Castle Milestone Chests (One-Time Claim per Player · Requires ≥1,000 Lifetime Merit)", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            msTitle.AddThemeFontSizeOverride("font_size", 14);
            msTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
            _bodyVBox.AddChild(msTitle);

            foreach (var ms in hubData.Milestones)
            {
                var msRow = CreateStyledRowCard();
                var msHb = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                msHb.AddThemeConstantOverride("separation", 10);
                msRow.AddChild(msHb);

                var msCol = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                msCol.AddThemeConstantOverride("separation", 2);
                msHb.AddChild(msCol);

                // The label turns green only for milestones that can be claimed now. Claimed and
                // locked milestones both stay white.
                var mDefLbl = new Label { Text = $"🏰 Castle Lv.{ms.Definition.CastleLevel} — {ms.Definition.DisplayName} ({ms.StatusText})", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                mDefLbl.AddThemeFontSizeOverride("font_size", 13);
                mDefLbl.AddThemeColorOverride("font_color", ms.EligibleToClaim ? Colors.LightGreen : Colors.White);
                msCol.AddChild(mDefLbl);

                // One amount, RewardFood, is shown for all four basic resources together.
                var mRewLbl = new Label { Text = $"🎁 {ms.Definition.RewardFood:N0} Food/Wood/Stone/Iron · 🪙 {ms.Definition.RewardGold:N0} Gold · ✨ {ms.Definition.RewardAether:N0} Aether · 🌟 {ms.Definition.RewardStarstones} Starstones · 🎨 Unlocks Skin: {ms.Definition.UnlockedSkinId}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                mRewLbl.AddThemeFontSizeOverride("font_size", 11);
                mRewLbl.AddThemeColorOverride("font_color", new Color(0.8f, 0.9f, 0.98f));
                msCol.AddChild(mRewLbl);

                // Copies the milestone's castle level so the handler sends it as the key of the
                // milestone to claim.
                int capturedLv = ms.Definition.CastleLevel;
                // The label checks AlreadyClaimed before EligibleToClaim. The button can be
                // pressed only when EligibleToClaim is true, and StatusText doubles as the
                // tooltip.
                var msBtn = new Button
                {
                    Text = ms.AlreadyClaimed ? "✅ Claimed" : (ms.EligibleToClaim ? "🎁 Claim Chest" : "🔒 Locked"),
                    CustomMinimumSize = new Vector2(145, 36),
                    Disabled = !ms.EligibleToClaim,
                    TooltipText = ms.StatusText
                };
                msBtn.Pressed += async () => 
                {
                    msBtn.Disabled = true;
                    // Claims the milestone for the captured castle level. The response message is
                    // shown whether or not the claim succeeded.
                    var resp = await NetworkClient.Instance.ClaimCapitalMilestoneAsync(capturedLv, null);
                    SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                msHb.AddChild(msBtn);

                _bodyVBox.AddChild(msRow);
            }
        }

        // 🛒 MERIT SHOP SECTION
        if (hubData.MeritShopItems != null && hubData.MeritShopItems.Count > 0)
        {
            // The shop section is drawn only when the server sent at least one item.
            var shopTitle = new Label { Text = $"🛒 Capital Merit Shop — Spendable Merit: {hubData.MySpendableMerit:N0} (Spending Merit never reduces Lifetime Merit)", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            shopTitle.AddThemeFontSizeOverride("font_size", 14);
            shopTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
            _bodyVBox.AddChild(shopTitle);

            foreach (var shopItem in hubData.MeritShopItems)
            {
                var itemRow = CreateStyledRowCard();
                var itemHb = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                itemHb.AddThemeConstantOverride("separation", 10);
                itemRow.AddChild(itemHb);

                var itemCol = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                itemCol.AddThemeConstantOverride("separation", 2);
                itemHb.AddChild(itemCol);

                // Shows this week's purchases against the weekly limit. Locked items get a greyer
                // name colour.
                var iNameLbl = new Label { Text = $"🎖️ {shopItem.Definition.DisplayName}  —  Cost: {shopItem.Definition.MeritCost:N0} Merit  ·  Weekly Limit: {shopItem.PurchasedThisWeek}/{shopItem.Definition.WeeklyPurchaseLimit}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                iNameLbl.AddThemeFontSizeOverride("font_size", 13);
                iNameLbl.AddThemeColorOverride("font_color", shopItem.IsUnlocked ? new Color(1f, 0.92f, 0.55f) : new Color(0.75f, 0.78f, 0.82f));
                itemCol.AddChild(iNameLbl);

                // The lock reason is added to the description only for locked items.
                var iDescLbl = new Label { Text = shopItem.Definition.Description + (shopItem.IsUnlocked ? "" : $"  (🔒 {shopItem.LockedReason})"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                iDescLbl.AddThemeFontSizeOverride("font_size", 11);
                iDescLbl.AddThemeColorOverride("font_color", new Color(0.8f, 0.9f, 0.98f));
                itemCol.AddChild(iDescLbl);

                // Buying needs three things at once: the item is unlocked, at least one is left
                // this week, and spendable merit covers the cost. For example, a 500-merit item
                // with 450 spendable is disabled even though its label still reads "Buy (500)".
                bool canAfford = shopItem.IsUnlocked && shopItem.RemainingThisWeek > 0 && hubData.MySpendableMerit >= shopItem.Definition.MeritCost;
                string capturedShopId = shopItem.Definition.ShopItemId;
                // Lock status is checked before stock. A locked item shows its required castle
                // level even if it is also sold out.
                var buyBtn = new Button
                {
                    Text = !shopItem.IsUnlocked ? $"🔒 Castle Lv.{shopItem.Definition.RequiredCastleLevel}" : (shopItem.RemainingThisWeek <= 0 ? "Sold Out" : $"🛒 Buy ({shopItem.Definition.MeritCost:N0})"),
                    CustomMinimumSize = new Vector2(150, 36),
                    Disabled = !canAfford,
                    TooltipText = !shopItem.IsUnlocked ? shopItem.LockedReason : $"Spend {shopItem.Definition.MeritCost:N0} Spendable Merit to purchase {shopItem.Definition.DisplayName}."
                };
                buyBtn.Pressed += async () => 
                {
                    buyBtn.Disabled = true;
                    // Each press buys exactly one unit of the captured shop item id.
                    var resp = await NetworkClient.Instance.BuyMeritShopItemAsync(capturedShopId, 1, null);
                    SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                itemHb.AddChild(buyBtn);

                _bodyVBox.AddChild(itemRow);
            }
        }

        // 🎨 COSMETIC SKINS & APPLICATION BUTTONS
        if (hubData.Skins != null && hubData.Skins.Count > 0)
        {
            // The skin section appears only when at least one skin definition came back.
            var skinTitle = new Label { Text = "🎨 Cosmetic City & Capital Skins (Purely Visual — Zero Combat Stat Modifiers)", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            skinTitle.AddThemeFontSizeOverride("font_size", 14);
            skinTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
            _bodyVBox.AddChild(skinTitle);

            var skinRow = CreateStyledRowCard();
            var skinBtnFlow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            skinBtnFlow.AddThemeConstantOverride("h_separation", 8);
            skinBtnFlow.AddThemeConstantOverride("v_separation", 6);
            skinRow.AddChild(skinBtnFlow);

            // King, Marshal or the Castellan role may also set the alliance capital skin. A null
            // Me leaves this false, so only the city-skin buttons are shown.
            bool isLeader = detail.Me != null && (detail.Me.Rank == AllianceRank.King || detail.Me.Rank == AllianceRank.Marshal || detail.Me.Roles.HasFlag(AllianceRole.Castellan));

            foreach (var skin in hubData.Skins)
            {
                // Captures the skin id per iteration so each handler sends its own skin.
                string capturedSkin = skin.Definition.SkinId;
                string cityMarker = skin.IsSelectedForMyCity ? " [My City ✅]" : "";
                
                // The city button is disabled for locked skins and for the skin already on the
                // player's city. Locked skins show their lock reason as the tooltip.
                var applyCityBtn = new Button
                {
                    Text = "🏙️ " + skin.Definition.DisplayName + cityMarker,
                    CustomMinimumSize = new Vector2(195, 34),
                    Disabled = !skin.IsUnlocked || skin.IsSelectedForMyCity,
                    TooltipText = skin.IsUnlocked ? skin.Definition.Description + " — Click to apply to your City." : skin.LockedReason
                };
                applyCityBtn.Pressed += async () =>
                {
                    // Passes false here, while the capital button below passes true with the same
                    // skin id. That flag is the only difference between the two requests.
                    var resp = await NetworkClient.Instance.SelectCapitalSkinAsync(capturedSkin, false, null);
                    SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                skinBtnFlow.AddChild(applyCityBtn);

                // Capital buttons are added only for leaders and only for unlocked skins. Members
                // without that rank or role see just the city buttons.
                if (isLeader && skin.IsUnlocked)
                {
                    // The capital button is disabled only when this skin is already the capital's
                    // selection.
                    var applyCapBtn = new Button
                    {
                        Text = skin.IsSelectedForCapital ? "🏰 Capital Skin ✅" : $"🏰 Set Capital: {skin.Definition.DisplayName}",
                        CustomMinimumSize = new Vector2(195, 34),
                        Disabled = skin.IsSelectedForCapital,
                        TooltipText = $"Apply {skin.Definition.DisplayName} to your Alliance Capital."
                    };
                    applyCapBtn.Pressed += async () =>
                    {
                        var resp = await NetworkClient.Instance.SelectCapitalSkinAsync(capturedSkin, true, null);
                        SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                        await RefreshAllAndRebuildAsync();
                    };
                    skinBtnFlow.AddChild(applyCapBtn);
                }
            }
            // All skin buttons share one flowing card that wraps them across rows.
            _bodyVBox.AddChild(skinRow);
        }

        // 👑 PRESTIGE LEADERBOARD SECTION
        if (hubData.PrestigeLeaderboard != null && hubData.PrestigeLeaderboard.Count > 0)
        {
            // The leaderboard is skipped when the list is null or empty.
            var lbTitle = new Label { Text = "👑 Weekly Capital Prestige Leaderboard (Monday 00:00 UTC Payouts · Season Crowns on Map Flags)", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lbTitle.AddThemeFontSizeOverride("font_size", 14);
            lbTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
            _bodyVBox.AddChild(lbTitle);

            var lbRow = CreateStyledRowCard();
            var lbVbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            lbVbox.AddThemeConstantOverride("separation", 4);
            lbRow.AddChild(lbVbox);

            // Shows at most the first ten entries in the order received. The displayed rank comes
            // from entry.Rank, not from the position in the list.
            foreach (var entry in hubData.PrestigeLeaderboard.Take(10))
            {
                // Gold, Silver and Bronze crowns each get a marker, and any other crown value
                // leaves it blank.
                string crownMarker = entry.ActiveCrown == SeasonCrownType.Gold ? "👑 [Gold Crown]" : (entry.ActiveCrown == SeasonCrownType.Silver ? "👑 [Silver Crown]" : (entry.ActiveCrown == SeasonCrownType.Bronze ? "👑 [Bronze Crown]" : ""));
                var pLbl = new Label { Text = $"#{entry.Rank}  [{entry.AllianceTag}] {entry.AllianceName}  ·  Castle Lv.{entry.CastleLevel} ({CapitalRules.GetVisualTierDisplayName(entry.VisualTier)})  ·  ⭐ Prestige: {entry.TotalPrestige:N0} {crownMarker}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                pLbl.AddThemeFontSizeOverride("font_size", 12);
                // Entries with rank 3 or better are highlighted in gold.
                pLbl.AddThemeColorOverride("font_color", entry.Rank <= 3 ? new Color(1f, 0.92f, 0.5f) : Colors.White);
                lbVbox.AddChild(pLbl);
            }
            // The leaderboard card is the last thing added to the body.
            _bodyVBox.AddChild(lbRow);
        }
    }
}
