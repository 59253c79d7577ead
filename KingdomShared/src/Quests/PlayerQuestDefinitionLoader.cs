/*
 * Loads quest definitions once from a JSON resource embedded in the assembly and serves them both
 * as a list and by case-insensitive id. GetAllQuests and GetQuest each call EnsureLoaded, which
 * parses the resource under a lock on first use and fills two static fields that nothing writes
 * again afterwards. Two helpers turn a tome reward id, in either its valor spelling or its item
 * spelling, into an item id or a display name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Kingdom.Shared.Quests
{
    public class PlayerQuestRewardsDef
    {
        public long Food { get; set; } = 0;
        public long Wood { get; set; } = 0;
        public long Stone { get; set; } = 0;
        public long Iron { get; set; } = 0;
        public long Gold { get; set; } = 0;
        public int HeroExp { get; set; } = 0;
        public string? TomeId { get; set; }
        public int TomeCount { get; set; } = 0;
    }

    /// <summary>
    /// Properties missing from the JSON keep these defaults, so an entry with only an id becomes a
    /// daily camp_clear quest with a target of 1 and zero rewards.
    /// </summary>
    public class PlayerQuestDef
    {
        public string Id { get; set; } = "";
        public string Period { get; set; } = "daily";
        // Narrative chapter number for story quests. 0 for non-story quests.
        public int Chapter { get; set; } = 0;

        public string EventType { get; set; } = "camp_clear";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public int TargetCount { get; set; } = 1;
        public PlayerQuestRewardsDef Rewards { get; set; } = new PlayerQuestRewardsDef();

        // Optional Quest Chain Fields
        public string? RequiresQuestId { get; set; }
        public string? CampTypeId { get; set; }
        public int? LevelSlackBelow { get; set; }
        public int? LevelSlackAbove { get; set; }
    }

    public static class PlayerQuestDefinitionLoader
    {
        private class QuestRoot
        {
            public List<PlayerQuestDef>? Quests { get; set; }
        }

        /// <summary>
        /// Lets camelCase or lowercase JSON keys bind to these PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };


        private static List<PlayerQuestDef>? _quests;
        private static Dictionary<string, PlayerQuestDef>? _questById;

        private static readonly object _lock = new();

        public static IReadOnlyList<PlayerQuestDef> GetAllQuests()
        {
            EnsureLoaded();
            return _quests!;
        }

        public static PlayerQuestDef? GetQuest(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            // The id is trimmed and matched ignoring case, so " Quest_A " finds an entry stored as
            // "quest_a". A blank id returns null without triggering a load.
            return _questById!.TryGetValue(id.Trim(), out var def) ? def : null;
        }

        public static string MapTomeIdToItemId(string tomeId)
        {
            // The input is trimmed and lowercased. Valor names and item ids map to the same item
            // id, so " Minor_Valor " gives "tome_minor", and any other value comes back in its
            // normalized form.
            var normalized = tomeId.Trim().ToLowerInvariant();
            return normalized switch
            {
                "minor_valor" or "tome_minor" => "tome_minor",
                "major_valor" or "tome_major" => "tome_major",
                "grand_valor" or "tome_grand" => "tome_grand",
                _ => normalized
            };
        }

        public static string GetTomeDisplayName(string tomeId)
        {
            var normalized = tomeId.Trim().ToLowerInvariant();
            // Unknown ids return the caller's string as given, not the trimmed lowercase form used
            // for matching.
            return normalized switch
            {
                "minor_valor" or "tome_minor" => "Minor Tome of Valor",
                "major_valor" or "tome_major" => "Major Tome of Valor",
                "grand_valor" or "tome_grand" => "Grand Tome of Valor",
                _ => tomeId
            };
        }

        private static void EnsureLoaded()
        {
            // Fast path without the lock. The second check inside the lock stops a thread that
            // waited on it from parsing again.
            if (_quests != null) return;

            lock (_lock)
            {
                if (_quests != null) return;

                var json = ReadEmbeddedResource("Kingdom.Shared.Data.player_quests.json");
                // A missing resource or a JSON null document yields an empty quest list rather
                // than an error.
                QuestRoot root = string.IsNullOrWhiteSpace(json)
                    ? new QuestRoot()
                    : (JsonSerializer.Deserialize<QuestRoot>(json, JsonOptions) ?? new QuestRoot());

                // The dictionary is set before the list, so a thread on the fast path that sees
                // the list also sees the dictionary.
                var quests = root.Quests ?? new List<PlayerQuestDef>();
                // ToDictionary throws on two quests whose ids are equal ignoring case. The
                // exception leaves _quests null, so the next call tries the load again.
                _questById = quests.ToDictionary(q => q.Id, q => q, StringComparer.OrdinalIgnoreCase);
                Volatile.Write(ref _quests, quests);
            }
        }

        private static string ReadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(resourceName);
            // Returns an empty string when no resource has exactly this name, which EnsureLoaded
            // treats as no quests.
            if (stream == null) return string.Empty;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    public record PlayerQuestRewardsDto(
        long Food,
        long Wood,
        long Stone,
        long Iron,
        long Gold,
        int HeroExp,
        string? TomeId = null,
        int TomeCount = 0);
}
