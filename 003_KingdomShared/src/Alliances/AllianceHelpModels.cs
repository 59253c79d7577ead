namespace Kingdom.Shared.Alliances
{
}
