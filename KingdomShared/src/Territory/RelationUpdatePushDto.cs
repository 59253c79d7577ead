namespace Kingdom.Shared.Territory
{
    /// <summary>
    /// Represents a targeted relation change push message.
    /// Includes the new relation alongside its status display name.
    /// </summary>
    public record RelationUpdatePushDto(
        int OtherAllianceId,
        string OtherAllianceTag,
        ViewerRelation NewRelation,
        string StatusDisplayName);
}
