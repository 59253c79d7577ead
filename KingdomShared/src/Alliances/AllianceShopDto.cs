/*
 * Immutable records describing an alliance shop: one record per item with its costs, alliance-wide
 * and per-player weekly counters and unlock state, one per purchase, and an overview that bundles
 * both lists with the alliance's funds and level.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Each item carries two separate weekly pairs: alliance stock remaining against its cap, and this
/// player's purchases against their own limit.
/// </summary>
public record AllianceShopItemDto(
	string Id,
	string Name,
	string Category,
	string Description,
	long HonorCost,
	long RestockFundsCost,
	int RemainingAllianceStock,
	int WeeklyAllianceStockCap,
	int MyPurchasedThisWeek,
	int WeeklyPlayerLimit,
	int RequiredAllianceLevel,
	bool IsUnlocked);

public record AllianceShopPurchaseDto(
	long Id,
	int PlayerId,
	string PlayerDisplayName,
	string ItemId,
	string ItemName,
	int Quantity,
	long HonorSpent,
	DateTime CreatedUtc);

/// <summary>
/// Holds the alliance funds and the player's personal honor side by side.
/// </summary>
public record AllianceShopOverviewDto(
	int AllianceId,
	int AllianceLevel,
	long AllianceFunds,
	long MyPersonalHonor,
	string WeekKey,
	bool CanRestock,
	List<AllianceShopItemDto> Items,
	List<AllianceShopPurchaseDto> RecentPurchases);
