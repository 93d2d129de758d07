/*
 * Finds creatures that other loaded mods register, by reflecting over the non-dynamic assemblies
 * in the app domain. It recognises two provider shapes: a `CreatureManager.Creature` type with
 * static creature lists, and a Jotunn `CreatureManager` singleton with a `Creatures` collection.
 * Each creature with a named `GameObject` prefab becomes a projection holding a normalized prefab
 * name, an owner name and the item names it consumes. Projections are merged per prefab name,
 * ignoring case, into a cached snapshot. The public lookups read that snapshot and build it on
 * first use; `RefreshSnapshot` rebuilds it only when the assemblies or the collected data change,
 * and `Shutdown` drops every cache so the next lookup starts over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class FeedExternalReferenceSupport
    {
        /// <summary>
        /// Only `RefreshSnapshot` and `Shutdown` take this lock, so the provider cache and the
        /// three snapshot fields change together; the lookup methods read `_snapshotCache` through
        /// `GetSnapshot` without holding it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Assembly signature that `_providerCache` was built for. `BuildStableHash` always yields
        /// eight hex digits, so the empty start value never matches and forces the first scan.
        /// </summary>
        private static string _providerAssemblySignature = "";
        /// <summary>
        /// Provider handles found for `_providerAssemblySignature`, reused as long as the set of
        /// loaded assemblies hashes the same.
        /// </summary>
        private static List<ProviderHandle> _providerCache = new List<ProviderHandle>();

        /// <summary>
        /// The assembly and data signatures below belong to `_snapshotCache`; the snapshot is null
        /// until the first refresh and again after `Shutdown`.
        /// </summary>
        private static string _snapshotAssemblySignature = "";
        private static string _snapshotDataSignature = "";
        private static ProjectionSnapshot _snapshotCache;

        /// <summary>
        /// Providers are reused when the assemblies are unchanged, but their projections are read
        /// again on every call. Creatures can be registered later without any new assembly loading,
        /// and the data signature is what catches that.
        /// </summary>
        internal static void RefreshSnapshot()
        {
            // Dynamic assemblies are left out of both the signature and the provider scan.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .ToArray();
            string assemblySignature = BuildAssemblySignature(assemblies);
            lock (Sync)
            {
                // Projections keep provider order: template providers in assembly order, then the
                // single Jotunn provider if any. Entries with no prefab or a blank name are
                // dropped here.
                List<ExternalFeedProjection> snapshotProjections = GetProviders(assemblies, assemblySignature)
                    .SelectMany(CollectProjections)
                    .Where(projection => projection.Prefab is not null && !string.IsNullOrWhiteSpace(projection.PrefabName))
                    .ToList();
                string snapshotSignature = BuildProjectionSignature(snapshotProjections);
                // When both signatures match the cached ones, the existing snapshot object stays
                // in place and nothing is rebuilt.
                if (_snapshotCache != null &&
                    string.Equals(_snapshotAssemblySignature, assemblySignature, StringComparison.Ordinal) &&
                    string.Equals(_snapshotDataSignature, snapshotSignature, StringComparison.Ordinal))
                {
                    return;
                }

                // Merging works by prefab name, ignoring case. The first projection seen keeps its
                // prefab and name, and also its owner unless that owner is blank. Consume names
                // are unioned.
                Dictionary<string, ExternalFeedProjection> byPrefabName =
                    new Dictionary<string, ExternalFeedProjection>(StringComparer.OrdinalIgnoreCase);
                foreach (ExternalFeedProjection projection in snapshotProjections)
                {
                    ExternalFeedProjection existing;
                    if (!byPrefabName.TryGetValue(projection.PrefabName, out existing))
                    {
                        byPrefabName[projection.PrefabName] = projection;
                        continue;
                    }

                    // Example: the existing entry has `[Meat]` and the new one has `[Fish, meat]`.
                    // The concatenation is `[Meat, Fish, meat]`, `Distinct` keeps the first
                    // spelling to give `[Meat, Fish]`, and sorting gives `[Fish, Meat]`.
                    List<string> mergedConsumeNames = existing.ConsumeItemNames
                        .Concat(projection.ConsumeItemNames)
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // A new object is built instead of changing `existing`, because projections
                    // are init-only.
                    byPrefabName[projection.PrefabName] = new ExternalFeedProjection
                    {
                        Prefab = existing.Prefab,
                        PrefabName = existing.PrefabName,
                        OwnerName = string.IsNullOrWhiteSpace(existing.OwnerName) ? projection.OwnerName : existing.OwnerName,
                        ConsumeItemNames = mergedConsumeNames
                    };
                }

                // Both signatures are stored only once the merge has finished, so they always
                // describe the snapshot assigned next.
                _snapshotAssemblySignature = assemblySignature;
                _snapshotDataSignature = snapshotSignature;
                // `Projections` is sorted by name for stable enumeration. `ByPrefabName` is the
                // same dictionary that was used for merging, so both views hold the same objects.
                _snapshotCache = new ProjectionSnapshot
                {
                    Projections = byPrefabName.Values.OrderBy(projection => projection.PrefabName, StringComparer.OrdinalIgnoreCase).ToList(),
                    ByPrefabName = byPrefabName
                };
            }
        }

        /// <summary>
        /// Resets every cache to its start state. The next lookup goes through `GetSnapshot` and
        /// rescans the assemblies from scratch.
        /// </summary>
        internal static void Shutdown()
        {
            lock (Sync)
            {
                _providerAssemblySignature = "";
                _providerCache.Clear();
                _snapshotAssemblySignature = "";
                _snapshotDataSignature = "";
                _snapshotCache = null;
            }
        }

        /// <summary>
        /// `GetSnapshot` runs at once, but the `Select` and `Where` are deferred over that
        /// snapshot's list. Unity's `!=` comparison drops prefabs that have since been destroyed.
        /// </summary>
        internal static IEnumerable<GameObject> GetExternalPrefabs()
        {
            return GetSnapshot().Projections
                .Select(projection => projection.Prefab)
                .Where(prefab => prefab != null);
        }

        /// <summary>
        /// The lookup normalizes the instance name first, so an instance named `Wolf(Clone)` finds
        /// the projection stored under `Wolf`. The result is a copy, so callers may change it
        /// without touching the snapshot.
        /// </summary>
        internal static List<string> GetConfiguredConsumeItemNames(GameObject prefab)
        {
            if (prefab is null || string.IsNullOrWhiteSpace(prefab.name))
            {
                return new List<string>();
            }

            ExternalFeedProjection projection;
            if (!GetSnapshot().ByPrefabName.TryGetValue(NormalizePrefabName(prefab.name), out projection))
            {
                return new List<string>();
            }

            return projection.ConsumeItemNames.ToList();
        }

        /// <summary>
        /// Turns the configured names into `ItemDrop` components through `ObjectDB`. The result is
        /// empty while no `ObjectDB` instance exists, and names without an item prefab or without
        /// an `ItemDrop` are skipped silently.
        /// </summary>
        internal static List<ItemDrop> ResolveConfiguredConsumeItems(GameObject prefab)
        {
            List<ItemDrop> resolved = new List<ItemDrop>();
            if (ObjectDB.instance is null)
            {
                return resolved;
            }

            foreach (string itemName in GetConfiguredConsumeItemNames(prefab))
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                ItemDrop itemDrop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop is not null)
                {
                    resolved.Add(itemDrop);
                }
            }

            return resolved;
        }

        /// <summary>
        /// Returns false, with `ownerName` set to "", for a blank name, an unknown prefab, or a
        /// projection whose owner is blank; it returns true only with a non-blank owner.
        /// </summary>
        internal static bool TryGetOwnerName(string prefabName, out string ownerName)
        {
            ownerName = "";
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                return false;
            }

            ExternalFeedProjection projection;
            if (!GetSnapshot().ByPrefabName.TryGetValue(NormalizePrefabName(prefabName), out projection))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(projection.OwnerName))
            {
                return false;
            }

            ownerName = projection.OwnerName;
            return true;
        }

        /// <summary>
        /// Prefers the name of the item data's drop prefab and falls back to the name of the
        /// `ItemDrop`'s own `GameObject`; both are normalized. A null `ItemDrop` gives "".
        /// </summary>
        internal static string ExtractItemDropPrefabName(ItemDrop itemDrop)
        {
            if (itemDrop is null)
            {
                return "";
            }

            GameObject dropPrefab = itemDrop.m_itemData?.m_dropPrefab;
            if (dropPrefab is not null && !string.IsNullOrWhiteSpace(dropPrefab.name))
            {
                return NormalizePrefabName(dropPrefab.name);
            }

            return NormalizePrefabName(itemDrop.gameObject.name);
        }

        /// <summary>
        /// Builds the snapshot on first use. The `??` fallback hands back an empty snapshot
        /// whenever the field is null at that moment, so callers never receive null.
        /// </summary>
        private static ProjectionSnapshot GetSnapshot()
        {
            if (_snapshotCache == null)
            {
                RefreshSnapshot();
            }

            return _snapshotCache ?? new ProjectionSnapshot();
        }

        /// <summary>
        /// Called only from `RefreshSnapshot`, under `Sync`. Every assembly that defines
        /// `CreatureManager.Creature` with a `registeredCreatures` field gets its own template
        /// provider; the `creatureConfigs` field is optional and may stay null.
        /// </summary>
        private static List<ProviderHandle> GetProviders(Assembly[] assemblies, string assemblySignature)
        {
            if (string.Equals(_providerAssemblySignature, assemblySignature, StringComparison.Ordinal))
            {
                return _providerCache;
            }

            List<ProviderHandle> providers = new List<ProviderHandle>();
            foreach (Assembly assembly in assemblies)
            {
                Type creatureType = SafeGetType(assembly, "CreatureManager.Creature");
                if (creatureType == null)
                {
                    continue;
                }

                FieldInfo registeredField = TryGetTypeField(creatureType, "registeredCreatures");
                if (registeredField == null)
                {
                    continue;
                }

                providers.Add(new ProviderHandle
                {
                    Kind = ProviderKind.CreatureManagerTemplate,
                    AssemblyName = assembly.GetName().Name ?? assembly.FullName ?? FeedAssetOwnerCatalog.Unknown,
                    OwnerName = ResolveAssemblyOwnerName(assembly),
                    RegisteredCreaturesField = registeredField,
                    CreatureConfigsField = TryGetTypeField(creatureType, "creatureConfigs")
                });
            }

            // At most one Jotunn provider is added, and it always comes after all template
            // providers.
            ProviderHandle jotunnProvider = TryCreateJotunnCreatureProvider(assemblies);
            if (jotunnProvider != null)
            {
                providers.Add(jotunnProvider);
            }

            _providerAssemblySignature = assemblySignature;
            _providerCache = providers;
            return _providerCache;
        }

        /// <summary>
        /// Returns a provider for the first assembly that defines both Jotunn types, has an
        /// `Instance` property, and has `Creatures` as a field or a property. Later matching
        /// assemblies are ignored, and null means no such assembly.
        /// </summary>
        private static ProviderHandle TryCreateJotunnCreatureProvider(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type managerType = SafeGetType(assembly, "Jotunn.Managers.CreatureManager");
                Type customCreatureType = SafeGetType(assembly, "Jotunn.Entities.CustomCreature");
                if (managerType == null || customCreatureType == null)
                {
                    continue;
                }

                PropertyInfo instanceProperty = TryGetTypeProperty(managerType, "Instance");
                FieldInfo creaturesField = TryGetTypeField(managerType, "Creatures");
                PropertyInfo creaturesProperty = TryGetTypeProperty(managerType, "Creatures");
                if (instanceProperty == null || (creaturesField == null && creaturesProperty == null))
                {
                    continue;
                }

                return new ProviderHandle
                {
                    Kind = ProviderKind.JotunnCreatureManager,
                    AssemblyName = assembly.GetName().Name ?? assembly.FullName ?? "Jotunn",
                    OwnerName = ResolveAssemblyOwnerName(assembly),
                    ManagerInstanceProperty = instanceProperty,
                    ManagerCreaturesField = creaturesField,
                    ManagerCreaturesProperty = creaturesProperty
                };
            }

            return null;
        }

        /// <summary>
        /// `Kind` picks the collector; every kind other than the Jotunn one is read as a template
        /// provider.
        /// </summary>
        private static IEnumerable<ExternalFeedProjection> CollectProjections(ProviderHandle provider)
        {
            if (provider.Kind == ProviderKind.JotunnCreatureManager)
            {
                return CollectJotunnCreatureProjections(provider);
            }

            return CollectCreatureManagerTemplateProjections(provider);
        }

        /// <summary>
        /// A lazy iterator that reads the static `Instance` and then its `Creatures` member. The
        /// field is tried first, and the property is used when the field is missing or holds null.
        /// </summary>
        private static IEnumerable<ExternalFeedProjection> CollectJotunnCreatureProjections(ProviderHandle provider)
        {
            object managerInstance = provider.ManagerInstanceProperty?.GetValue(null, null);
            if (managerInstance == null)
            {
                yield break;
            }

            object rawCreatures = provider.ManagerCreaturesField?.GetValue(managerInstance);
            if (rawCreatures == null)
            {
                rawCreatures = provider.ManagerCreaturesProperty?.GetValue(managerInstance, null);
            }

            // `GetEnumerable` turns a null or non-collection value into an empty sequence, so a
            // missing collection yields no projections instead of throwing.
            foreach (object creature in GetEnumerable(rawCreatures))
            {
                // A creature is skipped unless it has a `Prefab` member holding a `GameObject`
                // with a non-blank name.
                if (creature == null || !TryGetRawMemberValue(creature, "Prefab", out object rawPrefab))
                {
                    continue;
                }

                if (rawPrefab is not GameObject prefab || string.IsNullOrWhiteSpace(prefab.name))
                {
                    continue;
                }

                // For Jotunn creatures the consume names always come from the prefab's
                // `MonsterAI`; the owner comes from the creature's source mod when that can be
                // resolved.
                yield return new ExternalFeedProjection
                {
                    Prefab = prefab,
                    PrefabName = NormalizePrefabName(prefab.name),
                    OwnerName = ResolveJotunnOwnerName(creature, provider.OwnerName),
                    ConsumeItemNames = ExtractConsumeItemNames(prefab)
                };
            }
        }

        /// <summary>
        /// Both fields are static, so they are read with a null target. `creatureConfigs` is used
        /// only if it is an `IDictionary` keyed by the creature object itself.
        /// </summary>
        private static IEnumerable<ExternalFeedProjection> CollectCreatureManagerTemplateProjections(ProviderHandle provider)
        {
            object rawRegistered = provider.RegisteredCreaturesField?.GetValue(null);
            IEnumerable registeredEnumerable = GetEnumerable(rawRegistered);
            IDictionary creatureConfigs = provider.CreatureConfigsField?.GetValue(null) as IDictionary;

            foreach (object creature in registeredEnumerable)
            {
                if (creature == null || !TryGetRawMemberValue(creature, "Prefab", out object rawPrefab))
                {
                    continue;
                }

                if (rawPrefab is not GameObject prefab || string.IsNullOrWhiteSpace(prefab.name))
                {
                    continue;
                }

                object creatureConfig = null;
                if (creatureConfigs != null && creatureConfigs.Contains(creature))
                {
                    creatureConfig = creatureConfigs[creature];
                }

                // Names configured on the creature or its config win. The prefab's `MonsterAI`
                // list is used only when those yield nothing.
                List<string> configuredNames = ReadCreatureManagerConsumeNames(creature, creatureConfig);
                if (configuredNames.Count == 0)
                {
                    configuredNames = ExtractConsumeItemNames(prefab);
                }

                yield return new ExternalFeedProjection
                {
                    Prefab = prefab,
                    PrefabName = NormalizePrefabName(prefab.name),
                    OwnerName = string.IsNullOrWhiteSpace(provider.OwnerName) ? provider.AssemblyName : provider.OwnerName,
                    ConsumeItemNames = configuredNames
                };
            }
        }

        /// <summary>
        /// The order of precedence is the config's `ConsumesItemName`, then the creature's own
        /// `ConsumesItemName`, then `FoodItems`. The first two count only when they unwrap to a
        /// string that yields at least one name; otherwise the next source is tried.
        /// </summary>
        private static List<string> ReadCreatureManagerConsumeNames(object creature, object creatureConfig)
        {
            if (TryGetWrappedMemberValue(creatureConfig, "ConsumesItemName", out object rawSingle))
            {
                if (rawSingle is string singleValue)
                {
                    List<string> values = SplitConsumeItemNames(singleValue);
                    if (values.Count > 0)
                    {
                        return values;
                    }
                }
            }

            if (TryGetWrappedMemberValue(creature, "ConsumesItemName", out object creatureSingle))
            {
                if (creatureSingle is string singleValue)
                {
                    List<string> values = SplitConsumeItemNames(singleValue);
                    if (values.Count > 0)
                    {
                        return values;
                    }
                }
            }

            // `FoodItems` is read raw, not unwrapped, and split from its `ToString` text. Its
            // result is returned even when it is empty.
            if (TryGetRawMemberValue(creature, "FoodItems", out object rawList))
            {
                return SplitConsumeItemNames(rawList?.ToString());
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns the normalized, de-duplicated, sorted prefab names of the items in the
        /// `MonsterAI`'s consume list. The list is empty when the prefab has no `MonsterAI` or its
        /// consume list is null.
        /// </summary>
        private static List<string> ExtractConsumeItemNames(GameObject prefab)
        {
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai is null || ai.m_consumeItems == null)
            {
                return new List<string>();
            }

            return ai.m_consumeItems
                .Where(item => item is not null)
                .Select(ExtractItemDropPrefabName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Example: "Apple, Pear(Clone),,apple" splits into four parts, which normalize to Apple,
        /// Pear, "" and apple. Dropping blanks and de-duplicating without case gives `[Apple,
        /// Pear]`, and sorting keeps `[Apple, Pear]`.
        /// </summary>
        private static List<string> SplitConsumeItemNames(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }

            return value.Split(',')
                .Select(NormalizePrefabName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Works down a chain of sources. First, the creature's `SourceMod` `GUID` is looked up in
        /// the BepInEx plugin table to get the plugin name, falling back to the GUID itself. Next
        /// comes the `SourceMod` `Name`, and last the provider's owner passed in as `fallback`.
        /// </summary>
        private static string ResolveJotunnOwnerName(object creature, string fallback)
        {
            if (TryGetRawMemberValue(creature, "SourceMod", out object sourceMod) && sourceMod != null)
            {
                if (TryGetRawMemberValue(sourceMod, "GUID", out object guidValue))
                {
                    string guid = NormalizePrefabName(guidValue?.ToString());
                    // Normalizing here only trims the text and strips the clone suffix and mock
                    // prefixes; a GUID that is blank after that is treated as absent.
                    if (guid.Length > 0 && Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo pluginInfo))
                    {
                        string pluginName = NormalizePrefabName(pluginInfo.Metadata.Name);
                        return pluginName.Length > 0 ? pluginName : guid;
                    }

                    if (guid.Length > 0)
                    {
                        return guid;
                    }
                }

                if (TryGetRawMemberValue(sourceMod, "Name", out object nameValue))
                {
                    string name = NormalizePrefabName(nameValue?.ToString());
                    if (name.Length > 0)
                    {
                        return name;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Uses the first loaded plugin whose instance type is defined in this assembly. Its name
        /// is preferred, then its GUID, then the assembly's simple name, and finally the unknown
        /// marker.
        /// </summary>
        private static string ResolveAssemblyOwnerName(Assembly assembly)
        {
            PluginInfo pluginInfo = Chainloader.PluginInfos.Values
                .FirstOrDefault(info => info.Instance != null && info.Instance.GetType().Assembly == assembly);
            if (pluginInfo != null)
            {
                string pluginName = NormalizePrefabName(pluginInfo.Metadata.Name);
                if (pluginName.Length > 0)
                {
                    return pluginName;
                }

                string guid = NormalizePrefabName(pluginInfo.Metadata.GUID);
                if (guid.Length > 0)
                {
                    return guid;
                }
            }

            return assembly.GetName().Name ?? FeedAssetOwnerCatalog.Unknown;
        }

        /// <summary>
        /// Returns true whenever the member exists, even when the unwrapped value is null; `value`
        /// is then whatever `UnwrapConfigValue` reached.
        /// </summary>
        private static bool TryGetWrappedMemberValue(object instance, string memberName, out object value)
        {
            value = null;
            if (!TryGetRawMemberValue(instance, memberName, out object raw))
            {
                return false;
            }

            value = UnwrapConfigValue(raw);
            return true;
        }

        /// <summary>
        /// Looks up static or instance members of any visibility, trying the exact name first and
        /// then a case-insensitive match. Fields win over properties. The method returns true even
        /// when the value read is null, and false only when no member is found or the property has
        /// no getter.
        /// </summary>
        private static bool TryGetRawMemberValue(object instance, string memberName, out object value)
        {
            value = null;
            if (instance == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = instance.GetType();
            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ??
                              type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                                  .FirstOrDefault(candidate => string.Equals(candidate.Name, memberName, StringComparison.OrdinalIgnoreCase));
            if (field != null)
            {
                value = field.GetValue(instance);
                return true;
            }

            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ??
                                    type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                                        .FirstOrDefault(candidate => string.Equals(candidate.Name, memberName, StringComparison.OrdinalIgnoreCase));
            if (property == null || !property.CanRead)
            {
                return false;
            }

            value = property.GetValue(instance, null);
            return true;
        }

        /// <summary>
        /// Follows wrappers for at most five steps. Strings, primitives and enums are returned as
        /// they are, and a `ConfigEntryBase` gives its `BoxedValue` at once. Otherwise the loop
        /// invokes a parameterless delegate or follows a non-null `config` member. It then tries a
        /// `get` member holding a delegate, a parameterless non-void `get` method, and finally a
        /// `BoxedValue` or `Value` property. Example: an object whose `config` field holds a
        /// `ConfigEntry&lt;string&gt;` moves to that entry in step one and returns its `BoxedValue`
        /// in step two.
        /// </summary>
        private static object UnwrapConfigValue(object value)
        {
            object current = value;
            for (int i = 0; i < 5 && current != null; i++)
            {
                if (current is string || current.GetType().IsPrimitive || current.GetType().IsEnum)
                {
                    return current;
                }

                if (current is ConfigEntryBase configEntry)
                {
                    return configEntry.BoxedValue;
                }

                if (current is Delegate resolver)
                {
                    try
                    {
                        // If the delegate throws, the loop stops and the delegate itself is
                        // returned as the value.
                        current = resolver.DynamicInvoke();
                        continue;
                    }
                    catch
                    {
                        break;
                    }
                }

                // The member lookup ignores case, so a member named `Config` is followed as well.
                if (TryGetRawMemberValue(current, "config", out object config) && config != null)
                {
                    current = config;
                    continue;
                }

                if (TryGetRawMemberValue(current, "get", out object getter) && getter is Delegate getterDelegate)
                {
                    try
                    {
                        current = getterDelegate.DynamicInvoke();
                        continue;
                    }
                    catch
                    {
                        break;
                    }
                }

                MethodInfo getMethod = current.GetType().GetMethod("get", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (getMethod != null && getMethod.ReturnType != typeof(void))
                {
                    current = getMethod.Invoke(current, null);
                    continue;
                }

                PropertyInfo boxedValueProperty = current.GetType().GetProperty("BoxedValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (boxedValueProperty != null && boxedValueProperty.CanRead)
                {
                    current = boxedValueProperty.GetValue(current, null);
                    continue;
                }

                PropertyInfo valueProperty = current.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (valueProperty != null && valueProperty.CanRead)
                {
                    current = valueProperty.GetValue(current, null);
                    continue;
                }

                // Nothing left to unwrap, so the current object is returned as it is; the same
                // happens once the five steps are used up.
                break;
            }

            return current;
        }

        /// <summary>
        /// Strings are excluded so they are not iterated character by character. Null and
        /// non-collections become an empty array.
        /// </summary>
        private static IEnumerable GetEnumerable(object value)
        {
            return value is string || value is not IEnumerable enumerable
                ? Array.Empty<object>()
                : enumerable;
        }

        /// <summary>
        /// Same matching rule as `TryGetRawMemberValue`: the exact name first, then a
        /// case-insensitive match, over static and instance members of any visibility. Returns null
        /// when nothing matches.
        /// </summary>
        private static FieldInfo TryGetTypeField(Type type, string fieldName)
        {
            return type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ??
                   type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                       .FirstOrDefault(field => string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Property counterpart of `TryGetTypeField`, with the same exact-then-case-insensitive
        /// lookup.
        /// </summary>
        private static PropertyInfo TryGetTypeProperty(Type type, string propertyName)
        {
            return type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ??
                   type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                       .FirstOrDefault(property => string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With `throwOnError` false, a missing type gives null; any exception that still escapes,
        /// for example while loading the assembly's dependencies, is turned into null too.
        /// </summary>
        private static Type SafeGetType(Assembly assembly, string typeName)
        {
            try
            {
                return assembly.GetType(typeName, throwOnError: false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the assemblies' full names, falling back to the simple name. `BuildStableHash`
        /// sorts the names, so the load order does not affect the result.
        /// </summary>
        private static string BuildAssemblySignature(IEnumerable<Assembly> assemblies)
        {
            return BuildStableHash(
                assemblies
                    .Select(assembly => assembly.FullName ?? assembly.GetName().Name ?? "")
                    .Where(token => token.Length > 0));
        }

        /// <summary>
        /// Each token joins the name, owner, prefab instance id and consume list, so a prefab
        /// replaced under the same name still changes the signature. Consume names enter in list
        /// order.
        /// </summary>
        private static string BuildProjectionSignature(IEnumerable<ExternalFeedProjection> projections)
        {
            return BuildStableHash(
                projections.Select(projection => string.Format(
                    "{0}|{1}|{2}|{3}",
                    projection.PrefabName,
                    projection.OwnerName,
                    projection.Prefab == null ? 0 : projection.Prefab.GetInstanceID(),
                    string.Join(",", projection.ConsumeItemNames))));
        }

        /// <summary>
        /// Sorting the tokens ordinally makes the result independent of input order. The 17/31
        /// combination wraps on overflow in the default unchecked context. With no tokens the hash
        /// stays 17 and formats as "00000011". Signatures are only compared with others built in
        /// the same process.
        /// </summary>
        private static string BuildStableHash(IEnumerable<string> tokens)
        {
            int hash = 17;
            foreach (string token in tokens.OrderBy(token => token, StringComparer.Ordinal))
            {
                hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(token);
            }

            return hash.ToString("x8");
        }

        /// <summary>
        /// Removes every "(Clone)", trims, and strips a leading `JVLmock_` or `VLmock_`. Only after
        /// such a prefix is the name cut at its first "__", and only when that "__" is not at the
        /// start. Example: "JVLmock_Wolf__2(Clone)" becomes "JVLmock_Wolf__2", then "Wolf__2", then
        /// "Wolf". A plain "Wolf__2" is left unchanged, and null becomes "".
        /// </summary>
        private static string NormalizePrefabName(string name)
        {
            string normalized = (name ?? "").Replace("(Clone)", "").Trim();
            bool stripMockPrefix = false;
            if (normalized.StartsWith("JVLmock_", StringComparison.Ordinal))
            {
                normalized = normalized.Substring("JVLmock_".Length);
                stripMockPrefix = true;
            }
            else if (normalized.StartsWith("VLmock_", StringComparison.Ordinal))
            {
                normalized = normalized.Substring("VLmock_".Length);
                stripMockPrefix = true;
            }

            int duplicateIndex = normalized.IndexOf("__", StringComparison.Ordinal);
            if (stripMockPrefix && duplicateIndex > 0)
            {
                normalized = normalized.Substring(0, duplicateIndex);
            }

            return normalized.Trim();
        }

        /// <summary>
        /// Tells `CollectProjections` which reflection handles in a `ProviderHandle` are filled and
        /// which collector reads them.
        /// </summary>
        private enum ProviderKind
        {
            CreatureManagerTemplate,
            JotunnCreatureManager
        }

        /// <summary>
        /// One creature prefab as seen by this class. Values are init-only, so merging builds new
        /// instances instead of changing shared ones.
        /// </summary>
        internal sealed class ExternalFeedProjection
        {
            public GameObject Prefab { get; init; }
            public string PrefabName { get; init; } = "";
            public string OwnerName { get; init; } = "";
            public List<string> ConsumeItemNames { get; init; } = new List<string>();
        }

        /// <summary>
        /// Reflection handles for one provider. The three Manager members are set for the Jotunn
        /// kind; the registered-creatures field and the optional config field are set for the
        /// template kind.
        /// </summary>
        private sealed class ProviderHandle
        {
            public ProviderKind Kind { get; init; }
            public string AssemblyName { get; init; } = "";
            public string OwnerName { get; init; } = "";
            public PropertyInfo ManagerInstanceProperty { get; init; }
            public FieldInfo ManagerCreaturesField { get; init; }
            public PropertyInfo ManagerCreaturesProperty { get; init; }
            public FieldInfo RegisteredCreaturesField { get; init; }
            public FieldInfo CreatureConfigsField { get; init; }
        }

        /// <summary>
        /// The sorted list and the case-insensitive dictionary hold the same projections. A default
        /// instance is empty, which is what `GetSnapshot` returns when no snapshot exists.
        /// </summary>
        private sealed class ProjectionSnapshot
        {
            public List<ExternalFeedProjection> Projections { get; init; } = new List<ExternalFeedProjection>();
            public Dictionary<string, ExternalFeedProjection> ByPrefabName { get; init; } =
                new Dictionary<string, ExternalFeedProjection>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
