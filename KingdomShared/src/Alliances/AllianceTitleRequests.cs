using System;

namespace Kingdom.Shared.Alliances;

/// <summary>Запрос на выдачу пользовательского титула (почётное имя) игроку.</summary>
public record GrantCustomTitleRequest(Guid RequestId, string SlotKey, string TitleName, int TargetPlayerId);

/// <summary>Ответ на операцию выдачи/назначения титулов.</summary>
public record AllianceTitleOpResponse(bool Success, string ErrorCode = "", string Message = "", AllianceTitlesOverviewDto? TitlesOverview = null);
