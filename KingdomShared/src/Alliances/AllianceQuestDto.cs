using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Bir ittifak gorevinin tek kalem anlık ifadesi. Gunluk ve haftalik
/// gorevler ayni sinifi tasir; hangi takvimin ait oldugu <c>Period</c>
/// alaninda tutulur ("daily" veya "weekly").
/// </summary>
/// <param name="Id">katalog tanimlayicisi (orn. "DailyWars", "WeeklyAttacks")</param>
/// <param name="Period">"daily" veya "weekly"</param>
/// <param name="Title">gosterim basligi (Turkce)</param>
/// <param name="Description">gorevin ne yaptigini anlatan Turkce metin</param>
/// <param name="EventType">hangi event'lerin sayilacagini belirler</param>
/// <param name="CurrentCount">periyotla sıfırlanan ilerleme sayaci</param>
/// <param name="TargetCount">hedef sayi</param>
/// <param name="RewardHonor">tamamlanma onuru (kullaniciya)</param>
/// <param name="RewardAllianceXp">talep anindaki ittifaka eklenen XP</param>
/// <param name="RewardAllianceFunds">talep anindaki ittifaka eklenen para</param>
/// <param name="IsClaimed">kullanici bu gorevin odulunu bu periyotta aldi mi</param>
/// <param name="CanClaim">odul su an talep edilebilir mi</param>
public record AllianceQuestItemDto(
    string Id,
    string Period,
    string Title,
    string Description,
    string EventType,
    int CurrentCount,
    int TargetCount,
    long RewardHonor,
    long RewardAllianceXp,
    long RewardAllianceFunds,
    bool IsClaimed,
    bool CanClaim);

/// <summary>
/// Ittifak gorev ekraninin tam ozeti: kaynak ittifak, periyot anahtarlari,
/// kullanicinin kisisel toplam onru ve ittifak kasasi para bakiyesi ile
/// gunluk + haftalik liste ayri ayri.
/// </summary>
public record AllianceQuestsOverviewDto(
    int AllianceId,
    string DayKey,
    string WeekKey,
    long MyPersonalHonor,
    long AllianceFunds,
    List<AllianceQuestItemDto> DailyQuests,
    List<AllianceQuestItemDto> WeeklyQuests);

/// <summary>
/// Istek kimligi ile bir ittifak gorev odulunu talep et.
/// </summary>
public record ClaimAllianceQuestRequest(System.Guid RequestId, string QuestId);

/// <summary>
/// Talep sonucu: basari, hata kodu, mesaj, verilen oduller ve guncel overview.
/// </summary>
/// <param name="Success">odul verildi mi</param>
/// <param name="ErrorCode">basarisiz ise hata kodu</param>
/// <param name="Message">Turkce aciklama</param>
/// <param name="HonorGranted">kullaniciya verilen onur (0 = odul almadi)</param>
/// <param name="XpGranted">ittifaka eklenen XP (0 = odul almadi)</param>
/// <param name="FundsGranted">ittifaka eklenen para (0 = odul almadi)</param>
/// <param name="Overview">guncel ozet</param>
public record AllianceQuestOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    long HonorGranted = 0,
    long XpGranted = 0,
    long FundsGranted = 0,
    AllianceQuestsOverviewDto? Overview = null);
