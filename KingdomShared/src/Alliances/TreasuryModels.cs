using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances
{
}
