using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Snapshot of the Dark-Realm settings: the master pause flag, the <see cref="DarkRealmDefaultsConfig"/>
/// tuning in effect, and when it was last updated.
/// </summary>
public record AdminDarkRealmSettingsDto(
    bool MasterPauseEnabled,
    DarkRealmDefaultsConfig Config,
    DateTime UpdatedUtc);
