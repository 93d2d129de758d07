/*
 * Builds two YAML texts for the feed configuration: a commented starter template for the override
 * file, and a reference listing each creature or egg prefab's taming, breeding, growth and
 * consume-item values. The reference reads from snapshots kept per prefab name, ignoring case,
 * which are drawn from the ZNetScene prefab list followed by the external prefabs from
 * FeedExternalReferenceSupport. A snapshot is only added for a name not yet stored, so the first
 * captured values stay until Shutdown clears the cache. RestoreReferenceSnapshots writes those
 * stored values back onto matching prefabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class FeedReferenceWriter
    {
        /// <summary>
        /// Holds one prefab's component values as captured; each Has flag records whether that
        /// component was present, and the value fields stay zero or false when it was absent.
        /// </summary>
        private sealed class ReferencePrefabSnapshot
        {
            public bool HasMonsterAI { get; init; }
            public bool HasTameable { get; init; }
            public float FedDuration { get; init; }
            public float TamingTime { get; init; }
            public bool StartsTamed { get; init; }
            public bool Commandable { get; init; }
            public bool HasProcreation { get; init; }
            public int MaxCreatures { get; init; }
            public float TotalCheckRange { get; init; }
            public bool HasGrowup { get; init; }
            public float GrowTime { get; init; }
            public bool HasEggGrow { get; init; }
            public float EggGrowTime { get; init; }
            /// <summary>
            /// Merged, deduplicated and sorted names used only for the reference output.
            /// </summary>
            public List<string> ConsumeItemNames { get; init; } = new();
            /// <summary>
            /// The MonsterAI's own list in its original order, used only when restoring the prefab.
            /// </summary>
            public List<string> MonsterAIConsumeItemNames { get; init; } = new();

            private bool HasTameRelatedComponent => HasTameable || HasProcreation || HasGrowup || HasEggGrow;
            /// <summary>
            /// MonsterAI is not part of this test, so a prefab with only MonsterAI and consume
            /// items is never stored and never listed.
            /// </summary>
            public bool HasData => HasTameRelatedComponent;
        }

        /// <summary>
        /// Keyed ignoring case, so "Boar" and "boar" share one entry; it lives until Shutdown
        /// clears it.
        /// </summary>
        private static readonly Dictionary<string, ReferencePrefabSnapshot> ReferenceSnapshots =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns fixed text and reads no game state: a schema block commented out with "# ", then
        /// live defaults, a foodNumbers list, an Asksvin example and a commented-out example block.
        /// </summary>
        internal static string BuildDefaultOverrideYaml()
        {
            StringBuilder builder = new();

            AppendTemplateComment(builder, "FeedLikeGrandma feed configuration.");
            AppendTemplateComment(builder, "Copy prefab blocks from feed.reference.yml. Omitted prefab fields keep the current game value.");
            AppendTemplateBlankLine(builder);
            AppendTemplateComment(builder, "Schema:");
            // Schema lines carry a leading "# " so a YAML parser ignores them; the indent argument
            // adds two spaces per level after that prefix.
            AppendTemplateLine(builder, 0, "Boar:                                  # creature prefab id.");
            AppendTemplateLine(builder, 1, "feed: [1, 1, 2, 0.5, 60]            # overrides defaults.feed for this prefab.");
            AppendTemplateLine(builder, 1, "consumeItems:                       # everyday foods; ItemName or ItemName, localFeedNumber.");
            AppendTemplateLine(builder, 2, "- Raspberry");
            AppendTemplateLine(builder, 2, "- Blueberries, 5");
            AppendTemplateLine(builder, 1, "levelUpItems:                       # level-up-only foods keyed by current Character level.");
            AppendTemplateLine(builder, 2, "4:                                  # Character level 4 -> 5. Stars: 3 -> 4.");
            AppendTemplateLine(builder, 3, "- Fish1@5, 500                      # requires Fish1 quality 5 and adds 500 level-up progress.");
            AppendTemplateLine(builder, 1, "tame: [30, 1800, false, true]       # fedDuration, tamingTime, startsTamed, commandable.");
            AppendTemplateLine(builder, 1, "procreation: [5, 10]                # maxCreatures, totalCheckRange.");
            AppendTemplateLine(builder, 1, "grow: [3000]                        # growTime.");
            AppendTemplateLine(builder, 1, "eggGrow: [1800]                     # EggGrow growTime for egg item prefabs.");
            AppendTemplateLine(builder, 1, "mountStamina: [150, 80, 0.75]       # BetterRiding attackStaminaCost, jumpStaminaCost, attackCooldown.");
            AppendTemplateLine(builder, 1, "restrictedBiome: [Ashlands]         # BetterRiding dragon flight block list; use [] to opt out.");
            AppendTemplateBlankLine(builder);

            builder.AppendLine("defaults:                            # Global defaults used when a prefab omits feed.");
            AppendLine(builder, 1, "feed: [20, 15, 30, 25, 120]         # levelupconstant, tamingconstant, growthconstant, healconstant, fedconstant.");
            AppendLine(builder, 1, "# effect = foodNumber * constant. levelup/taming/growth/fed are progress or seconds; heal is max-health percent.");
            AppendLine(builder, 1, "# levelUpItems override level-up food for that level; otherwise consumeItems can also add level progress.");
            AppendLine(builder, 1, "# level-up-only food still applies healconstant and fedconstant.");
            builder.AppendLine();

            builder.AppendLine("foodNumbers:                         # Global numbers used by bare consumeItems; omitted values default to 1.");
            // Each entry is either a bare item name or "ItemName, number"; bare names fall back to
            // 1 as the foodNumbers header says.
            string[] foodNumberPlaceholders =
            {
                "Mushroom",
                "Raspberry",
                "Honey, 2",
                "NeckTail, 1.5",
                "NeckTailGrilled, 2",
                "RawMeat, 1.5",
                "CookedMeat, 2",
                "DeerMeat, 2",
                "CookedDeerMeat, 2.5",
                "Blueberries, 2",
                "Carrot, 2",
                "BjornMeat, 3",
                "CookedBjornMeat, 4",
                "Turnip, 2",
                "Sausages, 4",
                "FishRaw, 3",
                "FishCooked, 4",
                "SerpentMeat, 4",
                "SerpentMeatCooked, 5",
                "Onion, 3",
                "WolfMeat, 2",
                "CookedWolfMeat, 3",
                "ChickenMeat, 4",
                "CookedChickenMeat, 5",
                "MushroomJotunPuffs, 2",
                "Barley, 2",
                "Cloudberry, 2",
                "Flax, 2",
                "LoxMeat, 3",
                "CookedLoxMeat, 4",
                "HareMeat, 4",
                "CookedHareMeat, 6",
                "MushroomMagecap, 2",
                "AsksvinMeat, 3",
                "CookedAsksvinMeat, 5",
                "VoltureMeat, 3",
                "CookedVoltureMeat, 5",
                "BoneMawSerpentMeat, 5",
                "CookedBoneMawSerpentMeat, 8",
                "Fiddleheadfern, 3",
                "MushroomSmokePuff, 3",
                "Vineberry, 2"
            };
            // Each entry is written as a live "  - " sequence item under foodNumbers.
            foreach (string foodNumberPlaceholder in foodNumberPlaceholders)
            {
                AppendLine(builder, 1, "- " + foodNumberPlaceholder);
            }
            builder.AppendLine();

            // Unlike the schema, this block is live YAML and takes effect as written.
            builder.AppendLine("Asksvin:");
            AppendLine(builder, 1, "levelUpItems:                       # level-up-only foods keyed by current Character level.");
            AppendLine(builder, 2, "2:                                  # Character level 2 -> 3. Stars: 1 -> 2.");
            AppendLine(builder, 3, "- Fish11, 300");
            builder.AppendLine();

            // Kept as an example only: every line starts with "#" at column zero, so the whole
            // block is ignored by the parser.
            builder.AppendLine("#DModer_Ygg4_Elder:");
            AppendLine(builder, 0, "#  levelUpItems:");
            AppendLine(builder, 0, "#    1:");
            AppendLine(builder, 0, "#      - Fish4_cave@2, 300");

            return builder.ToString();
        }

        /// <summary>
        /// Optionally refreshes the external snapshot, captures any snapshots still missing,
        /// filters the prefabs, then writes a header and hands each prefab to AppendPrefabEntry
        /// through FeedReferenceSections.
        /// </summary>
        internal static string BuildReferenceYaml(bool refreshExternalSnapshot = true)
        {
            if (refreshExternalSnapshot)
            {
                FeedExternalReferenceSupport.RefreshSnapshot();
            }

            // Materialized once so snapshot capture and prefab listing both work from the same
            // external list instead of enumerating the source twice.
            List<GameObject> externalPrefabs = FeedExternalReferenceSupport.GetExternalPrefabs().ToList();
            EnsureReferenceSnapshotAvailable(externalPrefabs);

            List<GameObject> prefabs = GetFeedPrefabs(externalPrefabs);
            if (prefabs.Count == 0)
            {
                // An empty YAML sequence, written without the generated header when no prefab
                // qualifies.
                return "[]\n";
            }

            StringBuilder builder = new();
            AppendGeneratedHeader(builder, "feed reference");
            FeedReferenceSections.AppendPrefabSections(builder, prefabs, AppendPrefabEntry);

            return builder.ToString();
        }

        /// <summary>
        /// Drops null or blank-named prefabs, keeps the first prefab per name ignoring case, skips
        /// ignored prefabs and names already stored, then stores only snapshots with taming-related
        /// data. With "Boar" and "boar" both present, only whichever comes first is captured, and a
        /// later call never replaces an existing entry.
        /// </summary>
        internal static void CaptureMissingReferenceSnapshots(IEnumerable<GameObject> prefabs)
        {
            IEnumerable<GameObject> captureCandidates = prefabs
                .Where(static prefab => prefab != null && !string.IsNullOrWhiteSpace(prefab.name))
                .GroupBy(static prefab => prefab.name, StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.First())
                .Where(prefab => !FeedSystem.ShouldIgnorePrefab(prefab));

            foreach (GameObject prefab in captureCandidates)
            {
                if (ReferenceSnapshots.ContainsKey(prefab.name))
                {
                    continue;
                }

                ReferencePrefabSnapshot snapshot = CaptureReferenceSnapshot(prefab);
                if (snapshot.HasData)
                {
                    ReferenceSnapshots[prefab.name] = snapshot;
                }
            }
        }

        /// <summary>
        /// Returns at once when nothing was captured; otherwise deduplicates by name the same way,
        /// but does not apply ShouldIgnorePrefab, and writes values only for names that have a
        /// snapshot.
        /// </summary>
        internal static void RestoreReferenceSnapshots(IEnumerable<GameObject> prefabs)
        {
            if (ReferenceSnapshots.Count == 0)
            {
                return;
            }

            foreach (GameObject prefab in prefabs
                .Where(static prefab => prefab != null && !string.IsNullOrWhiteSpace(prefab.name))
                .GroupBy(static prefab => prefab.name, StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.First()))
            {
                if (!ReferenceSnapshots.TryGetValue(prefab.name, out ReferencePrefabSnapshot snapshot))
                {
                    continue;
                }

                if (snapshot == null)
                {
                    continue;
                }

                RestoreReferenceSnapshot(prefab, snapshot);
            }
        }

        /// <summary>
        /// Capture is skipped when there is neither a ZNetScene prefab list nor any external
        /// prefab; otherwise both sources are scanned.
        /// </summary>
        private static void EnsureReferenceSnapshotAvailable(List<GameObject> externalPrefabs = null)
        {
            // The null-conditional covers a missing scene instance as well as a missing prefab
            // list.
            bool hasZNetPrefabs = ZNetScene.instance?.m_prefabs != null;

            externalPrefabs ??= FeedExternalReferenceSupport.GetExternalPrefabs().ToList();
            if (!hasZNetPrefabs && externalPrefabs.Count == 0)
            {
                return;
            }

            CaptureMissingReferenceSnapshots(EnumerateReferencePrefabs(externalPrefabs));
        }

        internal static void Shutdown()
        {
            ReferenceSnapshots.Clear();
        }

        /// <summary>
        /// Depends on snapshots having been captured first: a prefab with no stored snapshot is
        /// dropped here. The result is deduplicated by name, filtered and sorted by name ignoring
        /// case.
        /// </summary>
        private static List<GameObject> GetFeedPrefabs(List<GameObject> externalPrefabs = null)
        {
            externalPrefabs ??= FeedExternalReferenceSupport.GetExternalPrefabs().ToList();
            if ((ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) && externalPrefabs.Count == 0)
            {
                return new List<GameObject>();
            }

            return EnumerateReferencePrefabs(externalPrefabs)
                .Where(static prefab => prefab != null && !string.IsNullOrWhiteSpace(prefab.name))
                .GroupBy(static prefab => prefab.name, StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.First())
                .Where(prefab => !FeedSystem.ShouldIgnorePrefab(prefab))
                .Where(prefab => ReferenceSnapshots.TryGetValue(prefab.name, out ReferencePrefabSnapshot snapshot) && ShouldIncludeInReference(snapshot))
                .OrderBy(static prefab => prefab.name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the key line, then consumeItems, tame, procreation and grow when any of those
        /// applies, then eggGrow. A Tameable prefab with no consume items still gets "consumeItems:
        /// []"; an egg prefab with only EggGrow and no consume items gets just the key and eggGrow.
        /// </summary>
        private static void AppendPrefabEntry(StringBuilder builder, GameObject prefab)
        {
            if (!ReferenceSnapshots.TryGetValue(prefab.name, out ReferencePrefabSnapshot snapshot))
            {
                return;
            }

            bool emitProcreation = ShouldEmitProcreation(snapshot);
            bool emitGrowup = ShouldEmitGrowup(snapshot);
            bool emitTameOrLifecycle = snapshot.HasTameable || emitProcreation || emitGrowup ||
                                       snapshot.ConsumeItemNames.Count > 0;
            bool emitEggGrow = snapshot.HasEggGrow;
            if (!emitTameOrLifecycle && !emitEggGrow)
            {
                return;
            }

            AppendLine(builder, 0, FormatKey(prefab.name) + ":");

            if (emitTameOrLifecycle)
            {
                AppendConsumeItems(builder, snapshot.ConsumeItemNames);

                if (snapshot.HasTameable)
                {
                    AppendTameable(builder, snapshot);
                }

                if (emitProcreation)
                {
                    AppendProcreation(builder, snapshot);
                }

                if (emitGrowup)
                {
                    AppendGrowup(builder, snapshot);
                }
            }

            if (emitEggGrow)
            {
                AppendEggGrow(builder, snapshot);
            }
        }

        /// <summary>
        /// Mirrors the emit conditions in AppendPrefabEntry, so every listed prefab writes at least
        /// one field under its key.
        /// </summary>
        private static bool ShouldIncludeInReference(ReferencePrefabSnapshot snapshot)
        {
            return snapshot.HasTameable || ShouldEmitProcreation(snapshot) || ShouldEmitGrowup(snapshot) ||
                   snapshot.HasEggGrow || snapshot.ConsumeItemNames.Count > 0;
        }

        /// <summary>
        /// Needs the component plus a nonzero maxCreatures or a range above 0.0001 in absolute
        /// value; with maxCreatures 0 and range 0.00005 the section is left out.
        /// </summary>
        private static bool ShouldEmitProcreation(ReferencePrefabSnapshot snapshot)
        {
            return snapshot.HasProcreation && (snapshot.MaxCreatures != 0 || Math.Abs(snapshot.TotalCheckRange) > 0.0001f);
        }

        /// <summary>
        /// A grow time within 0.0001 of zero is treated as unset and left out.
        /// </summary>
        private static bool ShouldEmitGrowup(ReferencePrefabSnapshot snapshot)
        {
            return snapshot.HasGrowup && Math.Abs(snapshot.GrowTime) > 0.0001f;
        }

        /// <summary>
        /// Reads each component once; absent components leave their fields at zero or false.
        /// </summary>
        private static ReferencePrefabSnapshot CaptureReferenceSnapshot(GameObject prefab)
        {
            Tameable tameable = prefab.GetComponent<Tameable>();
            Procreation procreation = prefab.GetComponent<Procreation>();
            Growup growup = prefab.GetComponent<Growup>();
            EggGrow eggGrow = prefab.GetComponent<EggGrow>();
            MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();
            // The reference's consume list joins the items the game resolves with the names another
            // plug-in's settings give. Those names are deduplicated ignoring case and sorted. Only
            // the MonsterAI's own list is restored.
            FeedConsumeData resolvedData = FeedSystem.ResolveConsumeData(prefab);
            // Null items are dropped before conversion to prefab names, and blank names only after
            // the two sources are joined.
            List<string> consumeItemNames = resolvedData.ConsumeItems
                .Where(static item => item != null)
                .Select(FeedExternalReferenceSupport.ExtractItemDropPrefabName)
                .Concat(FeedExternalReferenceSupport.GetConfiguredConsumeItemNames(prefab))
                .Where(static name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The Has flags later tell RestoreReferenceSnapshot which sections to write. The
            // MonsterAI list is neither deduplicated nor sorted, and becomes empty when there is
            // no MonsterAI or no list.
            return new ReferencePrefabSnapshot
            {
                HasMonsterAI = monsterAI != null,
                HasTameable = tameable != null,
                FedDuration = tameable?.m_fedDuration ?? 0f,
                TamingTime = tameable?.m_tamingTime ?? 0f,
                StartsTamed = tameable?.m_startsTamed ?? false,
                Commandable = tameable?.m_commandable ?? false,
                HasProcreation = procreation != null,
                MaxCreatures = procreation?.m_maxCreatures ?? 0,
                TotalCheckRange = procreation?.m_totalCheckRange ?? 0f,
                HasGrowup = growup != null,
                GrowTime = growup?.m_growTime ?? 0f,
                HasEggGrow = eggGrow != null,
                EggGrowTime = eggGrow?.m_growTime ?? 0f,
                ConsumeItemNames = consumeItemNames,
                MonsterAIConsumeItemNames = monsterAI?.m_consumeItems?
                    .Where(static item => item != null)
                    .Select(FeedExternalReferenceSupport.ExtractItemDropPrefabName)
                    .ToList() ?? new List<string>()
            };
        }

        /// <summary>
        /// Yields lazily, scene prefabs first, so name-based deduplication keeps the scene prefab
        /// when an external prefab shares its name; a fresh external list is used when none is
        /// passed.
        /// </summary>
        private static IEnumerable<GameObject> EnumerateReferencePrefabs(IEnumerable<GameObject> externalPrefabs = null)
        {
            if (ZNetScene.instance?.m_prefabs != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    yield return prefab;
                }
            }

            foreach (GameObject prefab in externalPrefabs ?? FeedExternalReferenceSupport.GetExternalPrefabs())
            {
                yield return prefab;
            }
        }

        /// <summary>
        /// Each section runs only if the component was present at capture and is still present now;
        /// a component that has since disappeared is skipped.
        /// </summary>
        private static void RestoreReferenceSnapshot(GameObject prefab, ReferencePrefabSnapshot snapshot)
        {
            if (snapshot.HasMonsterAI)
            {
                MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();
                if (monsterAI is not null)
                {
                    // Replaces the list with a new one built from the stored names; names that no
                    // longer resolve are left out.
                    monsterAI.m_consumeItems = ResolveItemDrops(snapshot.MonsterAIConsumeItemNames);
                }
            }

            if (snapshot.HasTameable)
            {
                Tameable tameable = prefab.GetComponent<Tameable>();
                if (tameable is not null)
                {
                    tameable.m_fedDuration = snapshot.FedDuration;
                    tameable.m_tamingTime = snapshot.TamingTime;
                    tameable.m_startsTamed = snapshot.StartsTamed;
                    tameable.m_commandable = snapshot.Commandable;
                }
            }

            if (snapshot.HasProcreation)
            {
                Procreation procreation = prefab.GetComponent<Procreation>();
                if (procreation is not null)
                {
                    procreation.m_maxCreatures = snapshot.MaxCreatures;
                    procreation.m_totalCheckRange = snapshot.TotalCheckRange;
                }
            }

            if (snapshot.HasGrowup)
            {
                Growup growup = prefab.GetComponent<Growup>();
                if (growup is not null)
                {
                    growup.m_growTime = snapshot.GrowTime;
                }
            }

            if (snapshot.HasEggGrow)
            {
                EggGrow eggGrow = prefab.GetComponent<EggGrow>();
                if (eggGrow is not null)
                {
                    eggGrow.m_growTime = snapshot.EggGrowTime;
                }
            }
        }

        /// <summary>
        /// Looks each name up in ObjectDB and keeps only prefabs that carry an ItemDrop; when
        /// ObjectDB has no instance the list is empty, so the caller assigns an empty list.
        /// </summary>
        private static List<ItemDrop> ResolveItemDrops(IEnumerable<string> itemNames)
        {
            List<ItemDrop> result = new();
            if (ObjectDB.instance is null)
            {
                return result;
            }

            foreach (string itemName in itemNames)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                // The == null check uses Unity's object comparison, covering a missing or
                // destroyed prefab before GetComponent is called.
                ItemDrop itemDrop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop is not null)
                {
                    result.Add(itemDrop);
                }
            }

            return result;
        }

        /// <summary>
        /// An empty list still writes "consumeItems: []" instead of leaving the key out; names are
        /// quoted only when FormatYamlString needs it.
        /// </summary>
        private static void AppendConsumeItems(StringBuilder builder, List<string> itemNames)
        {
            if (itemNames.Count == 0)
            {
                AppendLine(builder, 1, "consumeItems: []");
                return;
            }

            AppendLine(builder, 1, "consumeItems:");
            foreach (string itemName in itemNames)
            {
                AppendLine(builder, 2, "- " + FormatYamlString(itemName));
            }
        }

        /// <summary>
        /// Field order matches the template schema: fedDuration, tamingTime, startsTamed,
        /// commandable, as in [30, 1800, false, true].
        /// </summary>
        private static void AppendTameable(StringBuilder builder, ReferencePrefabSnapshot snapshot)
        {
            AppendLine(builder, 1,
                "tame: " + FormatInlineRawList(
                    FormatFloat(snapshot.FedDuration),
                    FormatFloat(snapshot.TamingTime),
                    FormatBool(snapshot.StartsTamed),
                    FormatBool(snapshot.Commandable)));
        }

        /// <summary>
        /// maxCreatures is written as an integer in invariant culture, and the range through
        /// FormatFloat.
        /// </summary>
        private static void AppendProcreation(StringBuilder builder, ReferencePrefabSnapshot snapshot)
        {
            AppendLine(builder, 1,
                "procreation: " + FormatInlineRawList(
                    snapshot.MaxCreatures.ToString(CultureInfo.InvariantCulture),
                    FormatFloat(snapshot.TotalCheckRange)));
        }

        private static void AppendGrowup(StringBuilder builder, ReferencePrefabSnapshot snapshot)
        {
            AppendLine(builder, 1, "grow: [" + FormatFloat(snapshot.GrowTime) + "]");
        }

        private static void AppendEggGrow(StringBuilder builder, ReferencePrefabSnapshot snapshot)
        {
            AppendLine(builder, 1, "eggGrow: [" + FormatFloat(snapshot.EggGrowTime) + "]");
        }

        /// <summary>
        /// These comment lines explain the file to its reader and are ignored by the parser.
        /// </summary>
        private static void AppendGeneratedHeader(StringBuilder builder, string artifactKind)
        {
            builder.AppendLine("# Generated by FeedLikeGrandma (" + artifactKind + ").");
            builder.AppendLine("# Owner sections are best-effort guesses from the Valheim manifest and loaded asset bundles.");
            builder.AppendLine("# Includes prefabs with Tameable, Procreation, Growup, or EggGrow components.");
            builder.AppendLine("# Copy blocks into feed.yml and remove fields you do not want to override.");
            builder.AppendLine();
        }

        private static void AppendTemplateComment(StringBuilder builder, string text)
        {
            builder.Append("# ");
            builder.AppendLine(text);
        }

        private static void AppendTemplateBlankLine(StringBuilder builder)
        {
            builder.AppendLine("#");
        }

        /// <summary>
        /// Template line: "# " then two spaces per indent level, so indent 2 with "- Raspberry"
        /// gives "#     - Raspberry".
        /// </summary>
        private static void AppendTemplateLine(StringBuilder builder, int indent, string text)
        {
            builder.Append("# ");
            builder.Append(' ', indent * 2);
            builder.AppendLine(text);
        }

        /// <summary>
        /// YAML nesting depends on this two-spaces-per-level indent matching the keys' levels.
        /// </summary>
        private static void AppendLine(StringBuilder builder, int indent, string text)
        {
            builder.Append(' ', indent * 2);
            builder.AppendLine(text);
        }

        private static string FormatInlineRawList(params string[] values)
        {
            return "[" + string.Join(", ", values) + "]";
        }

        /// <summary>
        /// Rounds to at most three decimals, drops trailing zeros and always uses '.': 1800 gives
        /// "1800", 0.75 gives "0.75", 2.12345 gives "2.123".
        /// </summary>
        private static string FormatFloat(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatBool(bool value)
        {
            return value ? "true" : "false";
        }

        private static string FormatKey(string value)
        {
            return FormatYamlString(value);
        }

        /// <summary>
        /// Leaves text plain when it is nonempty and holds only letters, digits, '_', '-', '.', '/'
        /// or '$'; otherwise wraps it in single quotes with each inner quote doubled, as YAML
        /// requires. "Fish4_cave" stays plain, "Troll's Egg" becomes 'Troll''s Egg', and null or
        /// empty becomes ''.
        /// </summary>
        private static string FormatYamlString(string value)
        {
            string text = value ?? "";
            if (text.Length > 0 && text.All(static character =>
                    char.IsLetterOrDigit(character) || character == '_' || character == '-' || character == '.' || character == '/' || character == '$'))
            {
                return text;
            }

            return "'" + text.Replace("'", "''") + "'";
        }
    }
}
