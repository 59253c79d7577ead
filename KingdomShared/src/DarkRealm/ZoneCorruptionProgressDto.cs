using System;
using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm
{
	/// <summary>
	/// 心臟 DTO
	/// </summary>
	public record CorruptionHeartDto(
		long                                    HeartId,
		int                                     ZoneId,
		string                                  ZoneName,
		int                                     NodeId,
		int                                     WorldX,
		int                                     WorldY,
		int                                     Level,
		int                                     VoidAuraLevel,
		bool                                    RallyOnly,
		long                                    RecommendedPower,
		bool                                    IsDestroyed,
		System.DateTime                         SpawnedUtc,
		System.DateTime?                        DestroyedUtc);

	/// <summary>
	/// 區域腐化進度 DTO
	/// </summary>
	public record ZoneCorruptionProgressDto(
		int                                     ZoneId,
		string                                  ZoneName,
		Kingdom.Shared.Territory.ZoneCorruptionState State,
		string                                  StateDisplayName,
		int                                     RemainingHearts,
		int                                     TotalHearts,
		System.DateTime?                        CorruptedUtc,
		System.DateTime?                        ImmuneUntilUtc,
		List<CorruptionHeartDto>                Hearts);
}
