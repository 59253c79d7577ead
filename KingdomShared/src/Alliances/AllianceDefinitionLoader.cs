/*
 * Loads alliance tech node, shop item and quest definitions from three JSON resources embedded in
 * the assembly, and keeps each kind as a list plus a case-insensitive by-id dictionary in static
 * fields. Every public getter calls EnsureLoaded first, which fills all three caches together on
 * first use. TryApplyStreamedDisplayData can later replace any kind with a validated UTF-8
 * payload. ResetToEmbeddedDefaults clears the caches and reloads them from the embedded resources.
 * All assignments to the cache fields happen while holding _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Kingdom.Shared.Content;

namespace Kingdom.Shared.Alliances
{
    public static class AllianceDefinitionLoader
    {
        /// <summary>
        /// Case-insensitive property matching lets the embedded JSON use either "nodes" or "Nodes"
        /// style keys.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly object _lock = new();
        /// <summary>
        /// A null list means that kind is not loaded yet. EnsureLoaded tests only the three lists,
        /// and each dictionary is rebuilt right after its list.
        /// </summary>
        private static List<AllianceTechNodeDef>? _techNodes;
        private static Dictionary<string, AllianceTechNodeDef>? _techById;
        private static List<AllianceShopItemDef>? _shopItems;
        private static Dictionary<string, AllianceShopItemDef>? _shopById;
        private static List<AllianceQuestDef>? _quests;
        private static Dictionary<string, AllianceQuestDef>? _questById;

        public static IReadOnlyList<AllianceTechNodeDef> GetAllTechNodes()
        {
            EnsureLoaded();
            return _techNodes!;
        }

        /// <summary>
        /// Alias of GetAllTechNodes that returns the same cached list.
        /// </summary>
        public static IReadOnlyList<AllianceTechNodeDef> GetAllTechs() => GetAllTechNodes();

        public static AllianceTechNodeDef? GetTechNode(string id)
        {
            // Blank or whitespace ids return null without triggering a load. Other ids are trimmed
            // and matched ignoring case, so " Barracks " finds "barracks".
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            return _techById != null && _techById.TryGetValue(id.Trim(), out var def) ? def : null;
        }

        public static AllianceTechNodeDef? GetTech(string id) => GetTechNode(id);

        public static IReadOnlyList<AllianceShopItemDef> GetAllShopItems()
        {
            EnsureLoaded();
            return _shopItems!;
        }

        public static AllianceShopItemDef? GetShopItem(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            return _shopById != null && _shopById.TryGetValue(id.Trim(), out var def) ? def : null;
        }

        public static IReadOnlyList<AllianceQuestDef> GetAllQuests()
        {
            EnsureLoaded();
            return _quests!;
        }

        public static AllianceQuestDef? GetQuest(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            return _questById != null && _questById.TryGetValue(id.Trim(), out var def) ? def : null;
        }

        private static void EnsureLoaded()
        {
            // This is an unlocked fast path. The test is repeated inside the lock so that threads
            // racing on first access load the data only once.
            if (_techNodes != null && _shopItems != null && _quests != null) return;
            lock (_lock)
            {
                if (_techNodes != null && _shopItems != null && _quests != null) return;

                // A missing resource reads as "", and JSON "null" deserializes to null. Both cases
                // fall back to an empty root, so the list ends up empty rather than null.
                var techJson = ReadEmbeddedResource("Kingdom.Shared.Data.alliance_tech.json");
                var techRoot = !string.IsNullOrWhiteSpace(techJson)
                    ? JsonSerializer.Deserialize<TechRoot>(techJson, JsonOptions) ?? new TechRoot()
                    : new TechRoot();
                _techNodes = techRoot.Nodes ?? new List<AllianceTechNodeDef>();
                // Embedded entries are not validated. ToDictionary throws if two ids are equal
                // ignoring case, or if an id is null.
                _techById = _techNodes.ToDictionary(n => n.Id, n => n, StringComparer.OrdinalIgnoreCase);

                var shopJson = ReadEmbeddedResource("Kingdom.Shared.Data.alliance_shop.json");
                var shopRoot = !string.IsNullOrWhiteSpace(shopJson)
                    ? JsonSerializer.Deserialize<ShopRoot>(shopJson, JsonOptions) ?? new ShopRoot()
                    : new ShopRoot();
                _shopItems = shopRoot.Items ?? new List<AllianceShopItemDef>();
                _shopById = _shopItems.ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);

                var questJson = ReadEmbeddedResource("Kingdom.Shared.Data.alliance_quests.json");
                var questRoot = !string.IsNullOrWhiteSpace(questJson)
                    ? JsonSerializer.Deserialize<QuestRoot>(questJson, JsonOptions) ?? new QuestRoot()
                    : new QuestRoot();
                _quests = questRoot.Quests ?? new List<AllianceQuestDef>();
                _questById = _quests.ToDictionary(q => q.Id, q => q, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>Apply streamed tech/shop (and optional quests), replacing the cached definitions for each non-empty payload.</summary>
        public static bool TryApplyStreamedDisplayData(
            ReadOnlySpan<byte> techUtf8Bytes,
            ReadOnlySpan<byte> shopUtf8Bytes,
            ReadOnlySpan<byte> questsUtf8Bytes,
            out string? errorReason)
        {
            errorReason = null;
            // Loading first keeps the embedded definitions in place for any kind whose payload is
            // left empty in this call.
            EnsureLoaded();
            lock (_lock)
            {
                // A zero-length span keeps the current cache for this kind, so callers can stream
                // only the kinds they have.
                if (techUtf8Bytes.Length > 0)
                {
                    // The validator rejects the whole payload on its first bad entry. Its message
                    // then becomes the returned errorReason.
                    var techResult = SafeContentDecoders.TryParseStrictJson<TechRoot>(techUtf8Bytes, r =>
                    {
                        if (r.Nodes == null || r.Nodes.Count == 0)
                            return (false, "Streamed alliance tech nodes list is empty.");
                        // The HashSet ignores case, matching the dictionary comparer. This
                        // guarantees that ToDictionary below cannot throw on duplicates.
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var n in r.Nodes)
                        {
                            if (n == null || string.IsNullOrWhiteSpace(n.Id) || !seen.Add(n.Id))
                                return (false, $"Invalid or duplicate alliance tech id '{n?.Id}'.");
                            // MaxLevel must be in 1 to 100, and the base points and funds must not
                            // be negative. The per-level step values are not checked.
                            if (n.MaxLevel < 1 || n.MaxLevel > 100 || n.BasePointsRequired < 0 || n.BaseFundsCost < 0)
                                return (false, $"Alliance tech '{n.Id}' has out-of-range numeric values.");
                        }

                        return (true, null);
                    }, true);
                    // When parsing fails, the method returns before this kind's cache is touched,
                    // so the previous tech definitions stay in effect.
                    if (!techResult.IsSuccess || techResult.Value?.Nodes == null)
                    {
                        errorReason = techResult.ErrorReason ?? "Failed to parse streamed alliance tech JSON.";
                        return false;
                    }

                    // The parsed list itself becomes the cache, and GetAllTechNodes returns it
                    // directly.
                    _techNodes = techResult.Value.Nodes;
                    _techById = _techNodes.ToDictionary(n => n.Id, n => n, StringComparer.OrdinalIgnoreCase);
                }

                if (shopUtf8Bytes.Length > 0)
                {
                    var shopResult = SafeContentDecoders.TryParseStrictJson<ShopRoot>(shopUtf8Bytes, r =>
                    {
                        if (r.Items == null || r.Items.Count == 0)
                            return (false, "Streamed alliance shop items list is empty.");
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in r.Items)
                        {
                            if (item == null || string.IsNullOrWhiteSpace(item.Id) || !seen.Add(item.Id))
                                return (false, $"Invalid or duplicate alliance shop item id '{item?.Id}'.");
                            // Only the two price fields are checked for being negative. Stock,
                            // limits and grant amounts are not checked.
                            if (item.HonorPrice < 0 || item.RestockFundsCost < 0)
                                return (false, $"Alliance shop item '{item.Id}' has negative price.");
                        }

                        return (true, null);
                    }, true);
                    // Kinds are applied in order: tech, shop, quests. If this step fails, a tech
                    // payload already applied earlier in the same call stays applied, even though
                    // the method returns false.
                    if (!shopResult.IsSuccess || shopResult.Value?.Items == null)
                    {
                        errorReason = shopResult.ErrorReason ?? "Failed to parse streamed alliance shop JSON.";
                        return false;
                    }

                    _shopItems = shopResult.Value.Items;
                    _shopById = _shopItems.ToDictionary(i => i.Id, i => i, StringComparer.OrdinalIgnoreCase);
                }

                if (questsUtf8Bytes.Length > 0)
                {
                    var questResult = SafeContentDecoders.TryParseStrictJson<QuestRoot>(questsUtf8Bytes, r =>
                    {
                        if (r.Quests == null || r.Quests.Count == 0)
                            return (false, "Streamed alliance quests list is empty.");
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var q in r.Quests)
                        {
                            if (q == null || string.IsNullOrWhiteSpace(q.Id) || !seen.Add(q.Id))
                                return (false, $"Invalid or duplicate alliance quest id '{q?.Id}'.");
                            // A quest needs a target of at least 1 and a non-negative honor
                            // reward. The XP and funds rewards are not checked.
                            if (q.TargetCount < 1 || q.RewardHonor < 0)
                                return (false, $"Alliance quest '{q.Id}' has invalid target or reward.");
                        }

                        return (true, null);
                    }, true);
                    if (!questResult.IsSuccess || questResult.Value?.Quests == null)
                    {
                        errorReason = questResult.ErrorReason ?? "Failed to parse streamed alliance quests JSON.";
                        return false;
                    }

                    _quests = questResult.Value.Quests;
                    _questById = _quests.ToDictionary(q => q.Id, q => q, StringComparer.OrdinalIgnoreCase);
                }
            }

            // True means every non-empty payload was applied. Empty payloads count as success.
            return true;
        }

        /// <summary>Clears caches and re-reads the embedded JSON.</summary>
        public static void ResetToEmbeddedDefaults()
        {
            // Clearing only the lists is enough to make EnsureLoaded reload all three kinds. The
            // old dictionaries are replaced during that reload.
            lock (_lock)
            {
                _techNodes = null;
                _shopItems = null;
                _quests = null;
                // EnsureLoaded takes _lock again on the same thread, which C# lock permits. The
                // clear and the reload therefore happen as one locked step.
                EnsureLoaded();
            }
        }

        /// <summary>
        /// Returns "" instead of throwing when the named resource is not in the assembly. Callers
        /// treat "" the same as an empty definition list.
        /// </summary>
        private static string ReadEmbeddedResource(string resourceName)
        {
            var asm = typeof(AllianceDefinitionLoader).GetTypeInfo().Assembly;
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null) return "";
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// These wrapper types map the top-level JSON object of each payload. A root whose list
        /// property is absent deserializes with that property null.
        /// </summary>
        private class TechRoot { public List<AllianceTechNodeDef>? Nodes { get; set; } }
        private class ShopRoot { public List<AllianceShopItemDef>? Items { get; set; } }
        private class QuestRoot { public List<AllianceQuestDef>? Quests { get; set; } }
    }
}
