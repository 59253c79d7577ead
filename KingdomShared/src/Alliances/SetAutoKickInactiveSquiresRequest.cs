/*
 * Request record carrying the new on or off setting for automatically kicking inactive squires.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

public record SetAutoKickInactiveSquiresRequest(
    Guid RequestId,
    bool Enabled);
