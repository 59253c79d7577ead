using Kingdom.Shared.Alliances;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Generiek resultaat voor alliantie-kassa operaties. Bevat naast het
    /// succes en een eventuele foutcode ook de gemuteerde kassa zelf, zodat
    /// clients die direct kunnen tonen zonder extra refresh-call.
    /// </summary>
    public record AllianceTreasuryOpResponse(
        bool Success,
        string ErrorCode = "",
        string Message = "",
        AllianceStorehouseDto? Treasury = null);
}
