/*
 * Builds the Alliance Shop and Dawn Exchange sections of the hub panel by appending cards to
 * _bodyVBox. The cards are drawn from the cached _shopData and _dawnExchangeData snapshots, with
 * fallback values when either is null. Each item row gets buttons whose disabled state and tooltip
 * come from the same set of checks, so the tooltip explains why a button is off. Button handlers
 * send a one-unit request through NetworkClient.Instance and show the result message as a status.
 * When the response carries a fresh snapshot, they replace the matching cache field and then await
 * RefreshAllAndRebuildAsync.
 */
using System.Collections.Generic;
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Nothing here removes earlier children of _bodyVBox, so each call adds a full set of shop and
    /// exchange cards after whatever the container already holds.
    /// </summary>
    private void BuildShopView(AllianceDetailDto detail)
    {
        // Without a membership record, this falls back to Banneret with no roles, so permission
        // checks run against that rank instead of failing on null.
        var rank = detail.Me?.Rank ?? AllianceRank.Banneret;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        var canBuy = AlliancePermissions.Can(rank, roles, AllianceAction.BuyFromShop);
        var canRestock = AlliancePermissions.Can(rank, roles, AllianceAction.RestockShop);

        // Honor resolves in order from the shop snapshot, then the member record, then 0; with
        // _shopData null and Me.PersonalHonor 1200, the header and affordability checks use 1200.
        long myPersonalHonor = _shopData?.MyPersonalHonor ?? detail.Me?.PersonalHonor ?? 0;
        // With no snapshot, funds fall to 0, so every restock button is disabled unless an item's
        // restock cost is 0 or less.
        long allianceFunds = _shopData?.AllianceFunds ?? 0;
        // This label is also the fallback week key for the Dawn Exchange header further down.
        string weekKey = _shopData?.WeekKey ?? "Current Week";

        // An empty or missing item list still draws the header card, just with no item rows under
        // it.
        var items = _shopData?.Items ?? new List<AllianceShopItemDto>();

        var headerCard = CreateStyledRowCard();
        var headerVBox = new VBoxContainer();
        headerVBox.AddThemeConstantOverride("separation", 4);
        headerCard.AddChild(headerVBox);

        // The N0 format adds group separators for the current culture, so 12500 shows as 12,500.
        var shopHeaderLabel = new Label
        {
            Text = $"🛒 Alliance Shop ({weekKey})  ·  🎖️ My Personal Honor: {myPersonalHonor:N0}  ·  💰 Alliance Funds: {allianceFunds:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        shopHeaderLabel.AddThemeFontSizeOverride("font_size", 14);
        shopHeaderLabel.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f, 1.0f));
        headerVBox.AddChild(shopHeaderLabel);

        var subtitleLabel = new Label
        {
            Text = "💡 Spend Personal Honor to buy items for your kingdom. King, Marshal, or Quartermaster can restock weekly items using Alliance Funds.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        subtitleLabel.AddThemeFontSizeOverride("font_size", 11);
        subtitleLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.84f, 0.94f, 1.0f));
        headerVBox.AddChild(subtitleLabel);

        _bodyVBox.AddChild(headerCard);

        foreach (var item in items)
        {
            var rowCard = CreateStyledRowCard();
            var rowHBox = new HBoxContainer();
            rowHBox.AddThemeConstantOverride("separation", 10);
            rowCard.AddChild(rowHBox);

            var nameVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            nameVBox.AddThemeConstantOverride("separation", 3);
            rowHBox.AddChild(nameVBox);

            // The lock suffix is added only for locked items; unlocked items get an empty string
            // and a white name instead of the grey one.
            string levelText = item.IsUnlocked ? "" : $" [🔒 Requires Alliance Lv.{item.RequiredAllianceLevel}]";
            var nameLabel = new Label
            {
                Text = $"📦 {item.Name} ({item.Category}){levelText}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 13);
            nameLabel.AddThemeColorOverride("font_color", item.IsUnlocked ? Colors.White : new Color(0.65f, 0.7f, 0.78f, 1.0f));
            nameVBox.AddChild(nameLabel);

            var descLabel = new Label
            {
                Text = $"{item.Description}\nStock: {item.RemainingAllianceStock}/{item.WeeklyAllianceStockCap}  ·  My Weekly Limit: {item.MyPurchasedThisWeek}/{item.WeeklyPlayerLimit}  ·  Restock Cost: {item.RestockFundsCost:N0} Funds",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            descLabel.AddThemeFontSizeOverride("font_size", 11);
            descLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.84f, 0.94f, 1.0f));
            nameVBox.AddChild(descLabel);

            // The button handlers capture this local rather than the loop item, so a press sends
            // the id of the row it was built for, even though it runs after the loop has finished.
            string capturedItemId = item.Id;
            // The check is inclusive: with 500 honor and a cost of 500, the item counts as
            // affordable.
            bool canAfford = myPersonalHonor >= item.HonorCost;
            bool hasStock = item.RemainingAllianceStock > 0;
            // With 2 bought and a limit of 2, this is false and the Buy button is disabled.
            bool underWeeklyLimit = item.MyPurchasedThisWeek < item.WeeklyPlayerLimit;
            // Buying is gated by the BuyFromShop permission, so a member without it sees every Buy
            // button disabled.
            bool fullyAvailable = canBuy && item.IsUnlocked && hasStock && underWeeklyLimit && canAfford;

            // The branches test the same conditions as fullyAvailable, in the order permission,
            // lock, stock, personal limit, honor, so the tooltip names the first failing one. A
            // locked item that is also out of stock shows only the unlock message.
            string buyReason;
            if (!canBuy)
            {
                buyReason = AlliancePermissions.DenyReason(rank, roles, AllianceAction.BuyFromShop);
            }
            else if (!item.IsUnlocked)
            {
                buyReason = $"Unlocks at Alliance Level {item.RequiredAllianceLevel}.";
            }
            else if (!hasStock)
            {
                buyReason = "Out of alliance stock this week. Ask the King, Marshal, or Quartermaster to restock!";
            }
            else if (!underWeeklyLimit)
            {
                buyReason = $"Weekly personal limit reached ({item.MyPurchasedThisWeek}/{item.WeeklyPlayerLimit}).";
            }
            else if (!canAfford)
            {
                buyReason = $"Insufficient Personal Honor (need {item.HonorCost:N0}, have {myPersonalHonor:N0}).";
            }
            else
            {
                buyReason = $"Buy 1x {item.Name} for {item.HonorCost:N0} Personal Honor.";
            }

            // A disabled button keeps its tooltip, which is how the player sees the reason it
            // cannot be used.
            var buyButton = new Button
            {
                Text = $"🛒 Buy ({item.HonorCost:N0} 🎖️)",
                CustomMinimumSize = new Vector2(145, 34),
                Disabled = !fullyAvailable,
                TooltipText = buyReason
            };
            // The handler asks for exactly one unit and colours the status green or salmon by
            // res.Success. It overwrites _shopData only when the response includes an overview, so
            // a reply without one leaves the older snapshot in place.
            buyButton.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.BuyAllianceShopItemAsync(capturedItemId, 1);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                if (res.Overview != null)
                {
                    _shopData = res.Overview;
                }
                // The cache is replaced before this await, so a rebuild that reads _shopData sees
                // the response's overview.
                await RefreshAllAndRebuildAsync();
            };
            rowHBox.AddChild(buyButton);

            // Restocking is gated only by permission, unlock state and funds; remaining stock and
            // the weekly cap are not checked. With 3000 funds and a cost of 2500 the button is
            // enabled.
            bool canRestockItem = canRestock && item.IsUnlocked && allianceFunds >= item.RestockFundsCost;
            // The branches follow the same order as canRestockItem, so the tooltip reports
            // permission first, then the lock, then a funds shortfall.
            string restockReason;
            if (!canRestock)
            {
                restockReason = AlliancePermissions.DenyReason(rank, roles, AllianceAction.RestockShop);
            }
            else if (!item.IsUnlocked)
            {
                restockReason = $"Unlocks at Alliance Level {item.RequiredAllianceLevel}.";
            }
            else if (allianceFunds < item.RestockFundsCost)
            {
                restockReason = $"Insufficient Alliance Funds (need {item.RestockFundsCost:N0}, have {allianceFunds:N0}).";
            }
            else
            {
                restockReason = $"Spend {item.RestockFundsCost:N0} Alliance Funds to add +1 stock of {item.Name}.";
            }

            var restockButton = new Button
            {
                Text = $"📥 +1 Stock ({item.RestockFundsCost:N0}💰)",
                CustomMinimumSize = new Vector2(155, 34),
                Disabled = !canRestockItem,
                TooltipText = restockReason
            };
            // This mirrors the Buy handler, but adds one unit of stock instead of buying one.
            restockButton.Pressed += async () =>
            {
                var res = await NetworkClient.Instance.RestockAllianceShopItemAsync(capturedItemId, 1);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                if (res.Overview != null)
                {
                    _shopData = res.Overview;
                }
                await RefreshAllAndRebuildAsync();
            };
            rowHBox.AddChild(restockButton);

            _bodyVBox.AddChild(rowCard);
        }

        // The Dawn section reads only _dawnExchangeData; it borrows nothing from the shop data
        // except the week-key fallback.
        long dawnmarksBalance = _dawnExchangeData?.DawnmarksBalance ?? 0;
        // A null, empty or whitespace week key from the exchange snapshot falls back to the shop's
        // weekKey, which may itself be the "Current Week" text.
        string dawnWeekKey = !string.IsNullOrWhiteSpace(_dawnExchangeData?.WeekKey) ? _dawnExchangeData.WeekKey : weekKey;
        var dawnItems = _dawnExchangeData?.Items ?? new List<DawnExchangeItemStateDto>();

        var dawnHeaderCard = CreateStyledRowCard();
        var dawnHeaderVBox = new VBoxContainer();
        dawnHeaderVBox.AddThemeConstantOverride("separation", 4);
        dawnHeaderCard.AddChild(dawnHeaderVBox);

        var dawnHeaderLabel = new Label
        {
            Text = $"🌅 Dawn Exchange ({dawnWeekKey})  ·  🌅 My Dawnmarks: {dawnmarksBalance:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        dawnHeaderLabel.AddThemeFontSizeOverride("font_size", 14);
        dawnHeaderLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.68f, 1.0f, 1.0f));
        dawnHeaderVBox.AddChild(dawnHeaderLabel);

        var dawnSubtitleLabel = new Label
        {
            Text = "💡 Earn Dawnmarks by defending cities, Territory Banners, or the Alliance Capital against Dark Realm Incursions (+150 bonus Dawnmarks for open-field Interceptions).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        dawnSubtitleLabel.AddThemeFontSizeOverride("font_size", 11);
        dawnSubtitleLabel.AddThemeColorOverride("font_color", new Color(0.84f, 0.78f, 0.96f, 1.0f));
        dawnHeaderVBox.AddChild(dawnSubtitleLabel);

        _bodyVBox.AddChild(dawnHeaderCard);

        // Each exchange row repeats the shop row layout, with a single Exchange button instead of
        // the Buy and Restock pair.
        foreach (var dawnItem in dawnItems)
        {
            var rowCard = CreateStyledRowCard();
            var rowHBox = new HBoxContainer();
            rowHBox.AddThemeConstantOverride("separation", 10);
            rowCard.AddChild(rowHBox);

            var nameVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            nameVBox.AddThemeConstantOverride("separation", 3);
            rowHBox.AddChild(nameVBox);

            var nameLabel = new Label
            {
                Text = "🌅 " + dawnItem.Name,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            nameLabel.AddThemeFontSizeOverride("font_size", 13);
            nameLabel.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 1.0f, 1.0f));
            nameVBox.AddChild(nameLabel);

            var descLabel = new Label
            {
                Text = $"{dawnItem.Description}\nCost: {dawnItem.DawnmarkCost:N0} Dawnmarks  ·  My Weekly Purchases: {dawnItem.PurchasedThisWeek}/{dawnItem.WeeklyLimit} ({dawnItem.RemainingThisWeek} left)",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            descLabel.AddThemeFontSizeOverride("font_size", 11);
            descLabel.AddThemeColorOverride("font_color", new Color(0.8f, 0.84f, 0.94f, 1.0f));
            nameVBox.AddChild(descLabel);

            string capturedDawnItemId = dawnItem.ItemId;
            // Availability uses the server-supplied RemainingThisWeek directly rather than
            // deriving it from PurchasedThisWeek and WeeklyLimit.
            bool hasRemaining = dawnItem.RemainingThisWeek > 0;
            bool canAffordDawn = dawnmarksBalance >= dawnItem.DawnmarkCost;
            // Unlike shop items, exchange items have no permission or unlock gate; only the
            // remaining weekly count and the Dawnmark balance decide this.
            bool canExchange = hasRemaining && canAffordDawn;

            string exchangeReason;
            // The weekly limit is reported before a balance shortfall, matching the order of the
            // two flags in canExchange.
            if (!hasRemaining)
            {
                exchangeReason = $"Weekly personal limit reached ({dawnItem.PurchasedThisWeek}/{dawnItem.WeeklyLimit}).";
            }
            else if (!canAffordDawn)
            {
                exchangeReason = $"Insufficient Dawnmarks (need {dawnItem.DawnmarkCost:N0}, have {dawnmarksBalance:N0}).";
            }
            else
            {
                exchangeReason = $"Exchange {dawnItem.DawnmarkCost:N0} Dawnmarks for 1x {dawnItem.Name}.";
            }

            var exchangeButton = new Button
            {
                Text = $"🌅 Exchange ({dawnItem.DawnmarkCost:N0})",
                CustomMinimumSize = new Vector2(155, 34),
                Disabled = !canExchange,
                TooltipText = exchangeReason
            };
            exchangeButton.Pressed += async () =>
            {
                // With no NetworkClient instance, the press does nothing: no status is shown and
                // no rebuild runs.
                if (NetworkClient.Instance == null)
                {
                    return;
                }
                var res = await NetworkClient.Instance.BuyDawnExchangeItemAsync(capturedDawnItemId, 1);
                SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                // The exchange response carries its snapshot in Exchange, not Overview, and it
                // replaces _dawnExchangeData only when present.
                if (res.Exchange != null)
                {
                    _dawnExchangeData = res.Exchange;
                }
                await RefreshAllAndRebuildAsync();
            };
            rowHBox.AddChild(exchangeButton);

            _bodyVBox.AddChild(rowCard);
        }
    }
}
