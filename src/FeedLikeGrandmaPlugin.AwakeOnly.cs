/*
 * Serves as the plugin entry point that wires config, YAML feed rules, server sync, Harmony
 * patches and file watching together. Awake binds every config entry into both BepInEx and
 * ServerSync, makes sure feed.yml exists, loads it once locally, applies patches, and starts
 * watchers on the .cfg and on feed.yml. A YAML edit goes through a debounced coroutine and, on the
 * source of truth only, into SyncedYaml; its ValueChanged handler then reloads rules on host and
 * clients alike. Runtime-affecting setting changes are gathered as flags and applied together by a
 * frame-deferred coroutine. ShutdownRuntime undoes only the steps that the bookkeeping flags show
 * as done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace FeedLikeGrandma;

/// <summary>
/// Soft dependencies make BepInEx load the listed plugins before this one when they are installed,
/// without requiring them.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency("Yggdrah.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Yggdrah.DragonRiders", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("expand_world_data", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Therzie.MonstrumDeepNorth", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("XutzBR.ValheimCuisine", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zenritor.STUWard", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class FeedLikeGrandmaPlugin : BaseUnityPlugin
{
    internal const string ModName = "FeedLikeGrandma";
    internal const string ModVersion = "1.1.8";
    internal const string Author = "zenritor";
    /// <summary>
    /// Used as the Harmony id, the ServerSync name and the base of the .cfg file name, so changing
    /// it orphans existing config files.
    /// </summary>
    private const string ModGuid = $"{Author}.{ModName}";
    /// <summary>
    /// Quiet period a watched file must stay unchanged before it is reloaded; it is measured in
    /// realtime seconds by the reload coroutines.
    /// </summary>
    private const float FileReloadDebounceSeconds = 0.25f;

    private static readonly string ConfigFileName = ModGuid + ".cfg";
    private static readonly string ConfigFileFullPath = Path.Combine(BepInEx.Paths.ConfigPath, ConfigFileName);
    internal static readonly string ConfigDirectoryPath = Path.Combine(BepInEx.Paths.ConfigPath, ModName);
    /// <summary>
    /// feed.yml is the user-editable rule file and the only file the YAML watcher reacts to.
    /// </summary>
    internal static readonly string YamlFileFullPath = Path.Combine(ConfigDirectoryPath, "feed.yml");
    /// <summary>
    /// Generated reference file; it lives in the same folder but is not watched, so rewriting it
    /// never triggers a rule reload.
    /// </summary>
    internal static readonly string ReferenceFileFullPath = Path.Combine(ConfigDirectoryPath, "feed.reference.yml");

    private readonly Harmony _harmony = new(ModGuid);
    /// <summary>
    /// Serializes ReloadConfigFromDisk and ReloadYamlFromDisk so a config reload and a YAML push
    /// never interleave.
    /// </summary>
    private readonly object _reloadLock = new();
    private FileSystemWatcher? _configWatcher;
    private FileSystemWatcher? _yamlWatcher;
    private Coroutine? _configReloadCoroutine;
    private Coroutine? _yamlReloadCoroutine;
    /// <summary>
    /// Each file event bumps its generation counter; a reload coroutine snapshots the value before
    /// waiting and reloads only if no newer event arrived meanwhile.
    /// </summary>
    private int _configReloadGeneration;
    private int _yamlReloadGeneration;
    /// <summary>
    /// Refresh flags accumulated by QueueRuntimeRefresh and consumed, then cleared, by
    /// FlushRuntimeRefresh.
    /// </summary>
    private RuntimeRefreshFlags _pendingRuntimeRefresh;
    private Coroutine? _runtimeRefreshCoroutine;
    private int _runtimeRefreshGeneration;
    private bool _isShuttingDown;
    /// <summary>
    /// These flags record which Awake steps completed, so ShutdownRuntime reverses only those,
    /// including after Awake fails partway.
    /// </summary>
    private bool _runtimeConfigChangesSubscribed;
    private bool _syncedYamlChangedSubscribed;
    private bool _sourceOfTruthChangedSubscribed;
    private bool _harmonyPatched;
    /// <summary>
    /// Makes ShutdownRuntime run at most once, whether it is reached from Awake's catch block, from
    /// OnDestroy, or from both.
    /// </summary>
    private bool _shutdownCompleted;

    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);

    /// <summary>
    /// MinimumRequiredVersion equals CurrentVersion, so ServerSync treats any peer reporting an
    /// older version as incompatible.
    /// </summary>
    internal static readonly ConfigSync ConfigSync = new(ModGuid)
    {
        DisplayName = ModName,
        CurrentVersion = ModVersion,
        MinimumRequiredVersion = ModVersion
    };
    /// <summary>
    /// Assigned first in Awake; the static QueueRuntimeRefresh reaches coroutine state through it
    /// and does nothing while it is still null.
    /// </summary>
    internal static FeedLikeGrandmaPlugin Instance = null!;
    /// <summary>
    /// Carries the whole feed.yml text between server and clients; it is created in Awake after
    /// config binding.
    /// </summary>
    internal static CustomSyncedValue<string> SyncedYaml = null!;

    /// <summary>
    /// All entries below stay null until BindConfigEntries runs; code that reads them before Awake
    /// would throw.
    /// </summary>
    internal static ConfigEntry<Toggle> ServerConfigLocked = null!;
    internal static ConfigEntry<Toggle> ShowFeedingHelp = null!;
    internal static ConfigEntry<int> MaxItemsPerFeed = null!;
    internal static ConfigEntry<float> FeedCooldownSeconds = null!;
    internal static ConfigEntry<LevelUpLimit> LevelUpLimitMode = null!;
    internal static ConfigEntry<int> LevelUpMaxLevel = null!;
    internal static ConfigEntry<float> LevelTamingTimeMultiplier = null!;
    internal static ConfigEntry<float> LevelFedDurationMultiplier = null!;
    internal static ConfigEntry<float> EggHatchTimeMultiplier = null!;
    internal static ConfigEntry<Toggle> HorizontalProcreationLimit = null!;
    internal static ConfigEntry<string> FeedBarrelRecipe = null!;
    internal static ConfigEntry<FeedBarrelMaterial> FeedBarrelMaterialStyle = null!;
    internal static ConfigEntry<int> FeedBarrelContainerColumns = null!;
    internal static ConfigEntry<int> FeedBarrelContainerRows = null!;
    internal static ConfigEntry<Toggle> StableMountCamera = null!;
    internal static ConfigEntry<float> MountStaminaDrainMultiplier = null!;
    internal static ConfigEntry<float> MountStaminaRegenMultiplier = null!;
    internal static ConfigEntry<float> RidingSkillStaminaRegenMultiplierAt100 = null!;
    internal static ConfigEntry<Toggle> EncumberedMountSpeedReduction = null!;
    internal static ConfigEntry<Toggle> EncumberedWalkStaminaDrain = null!;
    internal static ConfigEntry<float> EncumberedMountStaminaDrainMultiplier = null!;
    internal static ConfigEntry<float> EncumberedMountStaminaRegenMultiplier = null!;
    internal static ConfigEntry<Toggle> BlockEncumberedDragonFlight = null!;
    internal static ConfigEntry<Toggle> BetterRidingFeedHealPriority = null!;
    internal static ConfigEntry<Toggle> MonstrumMountJumpCompatibility = null!;
    internal static ConfigEntry<string> DefaultDragonRestrictedBiomes = null!;
    internal static ConfigEntry<float> MeadTamerTameMultiplier = null!;
    internal static ConfigEntry<float> MeadTamerGrowthMultiplier = null!;
    internal static ConfigEntry<float> MeadTamerFeedMultiplier = null!;
    internal static ConfigEntry<bool> RequireCrouchForFoodIcons = null!;
    internal static ConfigEntry<float> FoodIconSize = null!;
    internal static ConfigEntry<Toggle> ShowFoodEvenIfAlerted = null!;
    internal static ConfigEntry<string> TamingOrbRecipe = null!;
    internal static ConfigEntry<string> TamingOrbCraftingStation = null!;

    /// <summary>
    /// Startup order matters: entries must exist before they are subscribed, feed.yml must exist
    /// before it is read, and watchers start last so no reload can race the initial load.
    /// </summary>
    public void Awake()
    {
        Instance = this;
        FeedLocalization.Load();
        // Auto-save is suspended while dozens of entries are bound so the file is written once by
        // Config.Save below; the finally block restores the previous setting even on failure.
        bool saveOnConfigSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        try
        {
            BindConfigEntries();
            // The flag is set before subscribing so that a throw in the middle still makes
            // shutdown detach whatever handlers were attached; removing a handler that was never
            // added is harmless.
            _runtimeConfigChangesSubscribed = true;
            SubscribeRuntimeConfigChanges();
            EnsureYamlFileExists();

            // Starts empty; the host fills it from disk below, and clients receive the server's
            // text through ServerSync.
            SyncedYaml = new CustomSyncedValue<string>(ConfigSync, "YamlText", string.Empty);
            SyncedYaml.ValueChanged += OnSyncedYamlChanged;
            _syncedYamlChangedSubscribed = true;
            ConfigSync.SourceOfTruthChanged += OnSourceOfTruthChanged;
            _sourceOfTruthChangedSubscribed = true;
            FeedConsoleCommands.Register();
            // Rules are loaded from the local file first so feeding works before any synced value
            // arrives; a later synced value replaces them.
            LoadAndRefreshFeedRules(File.ReadAllText(YamlFileFullPath), "local fallback");

            // Makes ServerConfigLocked the lock switch that ServerSync uses to decide whether
            // synced entries are server-controlled.
            ConfigSync.AddLockingConfigEntry(ServerConfigLocked);
            // Set before PatchAll so that if patching throws partway, shutdown still calls
            // UnpatchSelf to remove the patches already applied.
            _harmonyPatched = true;
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            FeedCuisineCompatibility.Initialize(_harmony);

            // Only the authoritative side publishes its file; a client that pushed here would try
            // to overwrite server data.
            if (ConfigSync.IsSourceOfTruth)
            {
                PushLocalYamlToSync();
            }

            Config.Save();

            SetupWatchers();
        }
        catch
        {
            // Undoes every completed step, then rethrows so BepInEx still reports the plugin as
            // failed.
            ShutdownRuntime();
            throw;
        }
        finally
        {
            Config.SaveOnConfigSet = saveOnConfigSet;
        }
    }

    private void OnDestroy()
    {
        ShutdownRuntime();
    }

    /// <summary>
    /// Teardown runs in a fixed order: the shutting-down flag first so handlers and coroutines stop
    /// queuing work, then coroutines, pending flags and event subscriptions, then subsystem
    /// shutdowns, watchers and finally Harmony patches.
    /// </summary>
    private void ShutdownRuntime()
    {
        if (_shutdownCompleted)
            return;
        _shutdownCompleted = true;

        // Checked by the file handlers, the reload loops and QueueRuntimeRefresh, so nothing new
        // starts once teardown begins.
        _isShuttingDown = true;
        if (_runtimeConfigChangesSubscribed)
        {
            UnsubscribeRuntimeConfigChanges();
            _runtimeConfigChangesSubscribed = false;
        }
        if (_runtimeRefreshCoroutine != null)
        {
            StopCoroutine(_runtimeRefreshCoroutine);
            _runtimeRefreshCoroutine = null;
        }
        if (_configReloadCoroutine != null)
        {
            StopCoroutine(_configReloadCoroutine);
            _configReloadCoroutine = null;
        }
        if (_yamlReloadCoroutine != null)
        {
            StopCoroutine(_yamlReloadCoroutine);
            _yamlReloadCoroutine = null;
        }
        // Flags cleared here would otherwise be left pending with no coroutine to flush them.
        _pendingRuntimeRefresh = RuntimeRefreshFlags.None;
        // SyncedYaml can still be null when Awake failed before creating it.
        if (_syncedYamlChangedSubscribed && SyncedYaml != null)
        {
            SyncedYaml.ValueChanged -= OnSyncedYamlChanged;
            _syncedYamlChangedSubscribed = false;
        }
        if (_sourceOfTruthChangedSubscribed)
        {
            ConfigSync.SourceOfTruthChanged -= OnSourceOfTruthChanged;
            _sourceOfTruthChangedSubscribed = false;
        }
        TamingOrbSystem.Shutdown();
        FeedCuisineCompatibility.Shutdown();
        FeedBetterRidingCompatibility.Shutdown();
        FeedDragonFlightRestrictionSystem.Shutdown();
        FeedRidingSystem.Shutdown();
        FeedAutoFeedSystem.Shutdown();
        FeedProcreationSystem.Shutdown();
        FeedSystem.Shutdown();
        FeedHoverHud.Shutdown();
        FeedCreatureModifierCompatibility.Shutdown();
        FeedReferenceWriter.Shutdown();
        FeedExternalReferenceSupport.Shutdown();
        // Watchers are disposed after their handlers have been disabled by the shutting-down flag,
        // so a late event cannot start a coroutine.
        _yamlWatcher?.Dispose();
        _yamlWatcher = null;
        _configWatcher?.Dispose();
        _configWatcher = null;
        if (_harmonyPatched)
        {
            _harmony.UnpatchSelf();
            _harmonyPatched = false;
        }
    }

    /// <summary>
    /// Each entry is bound through the config helper, which appends the sync marker to its
    /// description and registers it with ServerSync. The order argument sorts entries inside their
    /// section for a configuration manager, with higher values listed first. Only the entries
    /// hooked in SubscribeRuntimeConfigChanges trigger rebuilds when they change; the rest are read
    /// by their systems when needed.
    /// </summary>
    private void BindConfigEntries()
    {
        ServerConfigLocked = config("01 - General", "Lock Configuration", Toggle.On, "If on, the synced config and YAML are controlled by the server.", synchronizedSetting: true, order: 1000);
        ShowFeedingHelp = config("01 - General", "Show Feeding Help", Toggle.On, "If on, shows a brief hotbar feeding instruction below creature progress while food icons are visible.", synchronizedSetting: false, order: 995);
        HorizontalProcreationLimit = config("01 - General", "Horizontal Procreation Limit", Toggle.On, "If on, breeding total limits count adults and offspring by horizontal XZ distance, preventing vertical breeder limit bypasses.", synchronizedSetting: true, order: 990);
        TamingOrbRecipe = config("01 - General", "Taming Orb Recipe", "AncientSeed:3, Ectoplasm:5, SurtlingCore:7, Chitin:9", "Crafting recipe for FLG_TamingOrb. Format: ItemPrefab:Amount,OtherPrefab:Amount. Leave empty to disable Taming Orb.", synchronizedSetting: true, order: 980);
        TamingOrbCraftingStation = config("01 - General", "Taming Orb Crafting Station", "piece_workbench:1", "Crafting station for FLG_TamingOrb. Format: StationPrefab:Level. Use None for no station.", synchronizedSetting: true, order: 970);
        FeedBarrelRecipe = config("01 - General", "Feed Barrel Recipe", "BarrelRings:1, Ectoplasm:3, RoundLog:6, ElderBark:9", "Build cost for Feed Barrel. Format: ItemPrefab:Amount,OtherPrefab:Amount. Leave empty to disable the Feed Barrel and container auto-feed.", synchronizedSetting: true, order: 960);
        FeedBarrelMaterialStyle = config("01 - General", "Feed Barrel Material", FeedBarrelMaterial.Ectoplasm, "Visual material for Feed Barrel. Ectoplasm applies Valheim's ectoplasm_mat and regenerates the hammer piece icon; Default keeps the source barrel material.", synchronizedSetting: true, order: 950);
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so a hand-edited 12 is
        // read as 8.
        FeedBarrelContainerColumns = config("01 - General", "Feed Barrel Container Columns", 6, new ConfigDescription("Inventory width for Feed Barrel. Clamped to 6-8 columns.", new AcceptableValueRange<int>(6, 8)), synchronizedSetting: true, order: 940);
        FeedBarrelContainerRows = config("01 - General", "Feed Barrel Container Rows", 2, new ConfigDescription("Inventory height for Feed Barrel. Clamped to 2-100 rows.", new AcceptableValueRange<int>(2, 100)), synchronizedSetting: true, order: 939);

        RequireCrouchForFoodIcons = config("02 - Feeding", "Require Crouch For Food Icons", true, "If on, food icons are only shown while the local player is crouching.", synchronizedSetting: false, order: 1000);
        FoodIconSize = config("02 - Feeding", "Food Icon Size", 36f, new ConfigDescription("Size of each hover food icon in pixels.", new AcceptableValueRange<float>(16f, 96f)), synchronizedSetting: false, order: 990);
        ShowFoodEvenIfAlerted = config("02 - Feeding", "Show Food Even If Alerted", Toggle.On, "If on, food icons remain visible while a creature is alerted. Feeding is still blocked while alerted.", synchronizedSetting: true, order: 985);
        MaxItemsPerFeed = config("02 - Feeding", "Max Items Per Feed", 10, new ConfigDescription("Maximum number of items consumed by one manual feed action.", new AcceptableValueRange<int>(1, 100)), synchronizedSetting: true, order: 980);
        FeedCooldownSeconds = config("02 - Feeding", "Feed Cooldown Seconds", 3f, new ConfigDescription("Cooldown between manual feed actions on the same creature.", new AcceptableValueRange<float>(0f, 300f)), synchronizedSetting: true, order: 970);

        LevelUpLimitMode = config("03 - Leveling", "Level Up Limit Mode", LevelUpLimit.Vanilla, "Vanilla keeps Lox and Hen at Character level 1 and lets other creatures reach Character level 3. Level uses the Level Up Max Level setting.", synchronizedSetting: true, order: 1000);
        LevelUpMaxLevel = config("03 - Leveling", "Level Up Max Level", 3, new ConfigDescription("Maximum Character level FLG can raise creatures to when Level Up Limit Mode is Level.", new AcceptableValueRange<int>(1, 100)), synchronizedSetting: true, order: 990);
        LevelTamingTimeMultiplier = config("03 - Leveling", "Level Taming Time Multiplier", 1.5f, new ConfigDescription("Scales tame.tamingTime by target creature level. Level 1 uses tamingTime; each higher target level adds tamingTime * (value - 1).", new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 980);
        LevelFedDurationMultiplier = config("03 - Leveling", "Level Fed Duration Multiplier", 1.5f, new ConfigDescription("Scales tame.fedDuration by creature level for FLG's stacked fed gauge. Level 1 uses fedDuration; each higher level adds fedDuration * (value - 1).", new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 970);
        EggHatchTimeMultiplier = config("03 - Leveling", "Egg Hatch Time Multiplier", 1f, new ConfigDescription("Multiplier from x0 to x1 applied to EggGrow hatch times. x0 hatches on the next valid growth update and x1 keeps the original time. A prefab eggGrow value in feed.yml is used unchanged.", new AcceptableValueRange<float>(0f, 1f)), synchronizedSetting: true, order: 960);

        MeadTamerTameMultiplier = config("04 - MeadTamer", "Passive Tame Multiplier", 2f, new ConfigDescription("Multiplier applied to passive taming speed while a nearby player has the TamingBoost status attribute. x2.0 means double speed.", new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 1000);
        MeadTamerGrowthMultiplier = config("04 - MeadTamer", "Passive Growth Multiplier", 1.5f, new ConfigDescription("Multiplier applied to passive growth speed while a nearby player has the TamingBoost status attribute. x1.5 means 50% faster growth.", new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 990);
        MeadTamerFeedMultiplier = config("04 - MeadTamer", "Feed Multiplier", 1.5f, new ConfigDescription("Multiplier applied to FLG manual and automatic feeding while the feeding player, or any nearby player for automatic feeding, has the TamingBoost status attribute. Affects taming, growth, level-up, healing, and fed time.", new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 980);

        StableMountCamera = config("05 - Riding", "Stable Mount Camera", Toggle.On, "If on, skips Valheim's camera tilt while riding a saddle.", synchronizedSetting: false, order: 1000);
        MountStaminaDrainMultiplier = config("05 - Riding", "Mount Stamina Drain Multiplier", 1f, new ConfigDescription("Multiplier applied to saddle stamina costs.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 990);
        MountStaminaRegenMultiplier = config("05 - Riding", "Mount Stamina Regen Multiplier", 3f, new ConfigDescription("Base multiplier applied to saddle stamina regeneration while the local rider is not encumbered.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 980);
        RidingSkillStaminaRegenMultiplierAt100 = config("05 - Riding", "Riding Skill Stamina Regen Multiplier At 100", 5f, new ConfigDescription("Riding-skill multiplier applied after the selected normal or encumbered regen multiplier. Scales linearly from x1 at Riding 0 to this value at Riding 100.", new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 970);
        EncumberedMountSpeedReduction = config("05 - Riding", "Encumbered Mount Speed Reduction", Toggle.On, "If on, a mounted creature is treated as encumbered while its local rider is encumbered. Valheim then blocks run/jump and uses the creature's m_crouchSpeed, which is 2f by vanilla default.", synchronizedSetting: true, order: 960);
        EncumberedWalkStaminaDrain = config("05 - Riding", "Encumbered Walk Stamina Drain", Toggle.On, "If on, walking on a mount while encumbered drains saddle stamina. Uses vanilla saddle run stamina drain as the base, scaled by riding skill and Encumbered Mount Stamina Drain Multiplier.", synchronizedSetting: true, order: 950);
        EncumberedMountStaminaDrainMultiplier = config("05 - Riding", "Encumbered Mount Stamina Drain Multiplier", 2f, new ConfigDescription("Multiplier applied to saddle stamina costs while the local rider is encumbered.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 940);
        EncumberedMountStaminaRegenMultiplier = config("05 - Riding", "Encumbered Mount Stamina Regen Multiplier", 0f, new ConfigDescription("Base multiplier applied to saddle stamina regeneration while the local rider is encumbered. At x0, Riding skill cannot restore regeneration.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 930);

        BlockEncumberedDragonFlight = config("06 - Compatibility", "Block Encumbered Dragon Flight", Toggle.On, "If on, BetterRiding dragons cannot start or continue flying while the local rider is encumbered.", synchronizedSetting: true, order: 1000);
        BetterRidingFeedHealPriority = config("06 - Compatibility", "FLG Feed Heal Priority", Toggle.On, "If on, FLG reapplies its automatic feed/heal result after other OnConsumedItem postfixes such as BetterRiding's full heal.", synchronizedSetting: true, order: 990);
        MonstrumMountJumpCompatibility = config("06 - Compatibility", "Monstrum Mount Jump Compatibility", Toggle.On, "If on, jump stays on the saddle for Monstrum and MonstrumDeepNorth rideable creatures instead of triggering their forced dismount path.", synchronizedSetting: false, order: 980);
        DefaultDragonRestrictedBiomes = config("06 - Compatibility", "Default Dragon Restricted Biomes", "Ashlands", "Comma-separated biome names used for dragons without a prefab restrictedBiome override. Leave empty for no global default; prefab restrictedBiome entries still apply. Expand World Data custom biome display names are supported when available.", synchronizedSetting: true, order: 960);
    }

    /// <summary>
    /// Never overwrites an existing feed.yml, so user edits survive restarts; only a missing file
    /// is seeded with the default override YAML.
    /// </summary>
    private void EnsureYamlFileExists()
    {
        Directory.CreateDirectory(ConfigDirectoryPath);
        if (!File.Exists(YamlFileFullPath))
        {
            File.WriteAllText(YamlFileFullPath, FeedReferenceWriter.BuildDefaultOverrideYaml());
        }
    }

    /// <summary>
    /// Rewrites the reference YAML only on the source of truth and only once ZNetScene and ObjectDB
    /// exist, since the reference is built from live game data. WriteFileIfChanged leaves an
    /// identical file untouched. Errors are logged as warnings and swallowed because this runs
    /// inside the rule refresh path.
    /// </summary>
    internal static void RefreshGeneratedFilesIfNeeded()
    {
        if (!IsGameDataReady() || !ConfigSync.IsSourceOfTruth) return;

        try
        {
            Directory.CreateDirectory(ConfigDirectoryPath);

            string referenceYaml = FeedReferenceWriter.BuildReferenceYaml(false);
            if (WriteFileIfChanged(ReferenceFileFullPath, referenceYaml))
            {
                Log.LogInfo($"Updated generated FeedLikeGrandma reference YAML at {ReferenceFileFullPath}.");
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Failed to refresh generated FeedLikeGrandma YAML files: {ex}");
        }
    }

    /// <summary>
    /// Unlike RefreshGeneratedFilesIfNeeded, this writes unconditionally with
    /// BuildReferenceYaml(true) and does not check the source of truth. IO exceptions are not
    /// caught here and reach the caller. path is set even when it returns false.
    /// </summary>
    internal static bool TryWriteReferenceConfigurationFile(out string path, out string error)
    {
        path = ReferenceFileFullPath;
        error = string.Empty;

        if (!IsGameDataReady())
        {
            error = "FeedLikeGrandma game data is not ready yet.";
            return false;
        }

        Directory.CreateDirectory(ConfigDirectoryPath);
        File.WriteAllText(path, FeedReferenceWriter.BuildReferenceYaml(true));
        Log.LogInfo($"Wrote FeedLikeGrandma reference YAML to {path}.");
        return true;
    }

    /// <summary>
    /// Compares ordinally against the current file content; it returns true only when it actually
    /// wrote, which lets callers log just real updates.
    /// </summary>
    private static bool WriteFileIfChanged(string path, string content)
    {
        if (File.Exists(path) && string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
        {
            return false;
        }

        File.WriteAllText(path, content);
        return true;
    }

    /// <summary>
    /// Both game singletons must exist; before a scene is loaded either one is null and generated
    /// output would be incomplete.
    /// </summary>
    private static bool IsGameDataReady()
    {
        return ZNetScene.instance != null && ObjectDB.instance != null;
    }

    /// <summary>
    /// Each watcher filters on a single file name, and Created and Renamed are handled too, so
    /// editors that save through a temp file and rename still trigger a reload. SynchronizingObject
    /// routes events through BepInEx's threading helper so the handlers can start Unity coroutines.
    /// The config folder is created again in case it was removed after Awake checked it.
    /// </summary>
    private void SetupWatchers()
    {
        _configWatcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
        _configWatcher.Changed += OnConfigFileChanged;
        _configWatcher.Created += OnConfigFileChanged;
        _configWatcher.Renamed += OnConfigFileChanged;
        _configWatcher.IncludeSubdirectories = false;
        _configWatcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
        _configWatcher.EnableRaisingEvents = true;

        Directory.CreateDirectory(ConfigDirectoryPath);
        _yamlWatcher = new FileSystemWatcher(ConfigDirectoryPath, Path.GetFileName(YamlFileFullPath));
        _yamlWatcher.Changed += OnYamlFileChanged;
        _yamlWatcher.Created += OnYamlFileChanged;
        _yamlWatcher.Renamed += OnYamlFileChanged;
        _yamlWatcher.IncludeSubdirectories = false;
        _yamlWatcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
        _yamlWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Only the first event of a burst starts a coroutine; later events just bump the generation,
    /// which pushes the reload back.
    /// </summary>
    private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        if (_isShuttingDown)
            return;

        _configReloadGeneration++;
        if (_configReloadCoroutine == null)
        {
            _configReloadCoroutine = StartCoroutine(ReloadConfigAfterQuietPeriod());
        }
    }

    /// <summary>
    /// Example: events at 0.00s and 0.10s leave generation 2. The coroutine snapshot taken at 0.00s
    /// was 1, so after waiting 0.25s it sees a mismatch and loops, snapshots 2, waits until about
    /// 0.50s, sees no change and reloads once. Realtime waiting keeps this working while the game
    /// is paused. Clearing the field at the end lets the next event start a fresh coroutine.
    /// </summary>
    private IEnumerator ReloadConfigAfterQuietPeriod()
    {
        while (!_isShuttingDown)
        {
            int generation = _configReloadGeneration;
            yield return new WaitForSecondsRealtime(FileReloadDebounceSeconds);
            if (generation == _configReloadGeneration)
            {
                ReloadConfigFromDisk();
                break;
            }
        }

        _configReloadCoroutine = null;
    }

    /// <summary>
    /// Returns silently when the .cfg is missing, as happens mid-way through some save sequences.
    /// Every refresh flag is queued after the reload so that all runtime content matches the
    /// reloaded values.
    /// </summary>
    private void ReloadConfigFromDisk()
    {
        lock (_reloadLock)
        {
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                Config.Reload();
                QueueRuntimeRefresh(RuntimeRefreshFlags.All);
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to reload config: {ex}");
            }
        }
    }

    /// <summary>
    /// Same debounce scheme as the config watcher, with its own generation counter so that cfg and
    /// YAML bursts do not delay each other.
    /// </summary>
    private void OnYamlFileChanged(object sender, FileSystemEventArgs e)
    {
        if (_isShuttingDown)
            return;

        _yamlReloadGeneration++;
        if (_yamlReloadCoroutine == null)
        {
            _yamlReloadCoroutine = StartCoroutine(ReloadYamlAfterQuietPeriod());
        }
    }

    private IEnumerator ReloadYamlAfterQuietPeriod()
    {
        while (!_isShuttingDown)
        {
            int generation = _yamlReloadGeneration;
            yield return new WaitForSecondsRealtime(FileReloadDebounceSeconds);
            if (generation == _yamlReloadGeneration)
            {
                ReloadYamlFromDisk();
                break;
            }
        }

        _yamlReloadCoroutine = null;
    }

    /// <summary>
    /// A client ignores its local feed.yml because the server's synced text is authoritative. On
    /// the source of truth the text is pushed into SyncedYaml, and the subscribed ValueChanged
    /// handler loads it, so host rules and client rules come through the same path.
    /// </summary>
    private void ReloadYamlFromDisk()
    {
        lock (_reloadLock)
        {
            if (!File.Exists(YamlFileFullPath)) return;
            if (!ConfigSync.IsSourceOfTruth)
            {
                Log.LogDebug("Ignoring local YAML change while server data is authoritative.");
                return;
            }

            try
            {
                PushLocalYamlToSync();
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to reload YAML: {ex}");
            }
        }
    }

    /// <summary>
    /// Reads the whole file and assigns it to the synced value, which both shares it with clients
    /// and drives the local rule load through OnSyncedYamlChanged.
    /// </summary>
    private void PushLocalYamlToSync()
    {
        string text = File.ReadAllText(YamlFileFullPath);
        SyncedYaml.Value = text;
    }

    /// <summary>
    /// A null synced value is treated as empty text. The source label only tells log output whether
    /// the text came from this machine or from the server.
    /// </summary>
    private void OnSyncedYamlChanged()
    {
        LoadAndRefreshFeedRules(SyncedYaml.Value ?? string.Empty, ConfigSync.IsSourceOfTruth ? "local sync" : "server sync");
    }

    /// <summary>
    /// When this side becomes authoritative, its local file is re-published. When it becomes a
    /// client, blank synced text is skipped so the current rules stay active until the server sends
    /// real data.
    /// </summary>
    private void OnSourceOfTruthChanged(bool isSourceOfTruth)
    {
        if (isSourceOfTruth)
        {
            PushLocalYamlToSync();
        }
        else if (!string.IsNullOrWhiteSpace(SyncedYaml.Value))
        {
            LoadAndRefreshFeedRules(SyncedYaml.Value, "server sync");
        }
    }

    /// <summary>
    /// FeedSystem.LoadYamlText reports success; dependent runtime data is rebuilt only then, so
    /// YAML that fails to load leaves the previous rules in effect.
    /// </summary>
    private static void LoadAndRefreshFeedRules(string yamlText, string source)
    {
        if (FeedSystem.LoadYamlText(yamlText, source))
            RefreshFeedRuleRuntime();
    }

    /// <summary>
    /// The procreation cache is reset before FeedSystem rebuilds, so no stale per-creature results
    /// survive a rule change. Dragon restrictions are recomputed next, and the reference file is
    /// refreshed last from the new state.
    /// </summary>
    private static void RefreshFeedRuleRuntime()
    {
        FeedProcreationSystem.ResetRuntimeCache();
        FeedSystem.RebuildRuntimeData();
        FeedDragonFlightRestrictionSystem.OnRulesChanged();
        RefreshGeneratedFilesIfNeeded();
    }

    /// <summary>
    /// Floors the multiplier at 1 so a boost can only speed taming up; for example a value of 0.5
    /// still yields 1.
    /// </summary>
    internal static float GetTamingBoostMultiplier()
    {
        return Math.Max(1, MeadTamerTameMultiplier.Value);
    }

    internal static float GetGrowthBoostMultiplier()
    {
        return Math.Max(1, MeadTamerGrowthMultiplier.Value);
    }

    internal static float GetFeedBoostMultiplier()
    {
        return Math.Max(1, MeadTamerFeedMultiplier.Value);
    }

    /// <summary>
    /// Ignored for None, before Awake has set Instance, and during shutdown. Flags are OR-ed
    /// together and the generation bump makes a running flush wait one more frame. At most one
    /// flush coroutine exists at a time.
    /// </summary>
    internal static void QueueRuntimeRefresh(RuntimeRefreshFlags flags)
    {
        if (flags == RuntimeRefreshFlags.None || Instance == null || Instance._isShuttingDown)
            return;

        Instance._pendingRuntimeRefresh |= flags;
        Instance._runtimeRefreshGeneration++;
        if (Instance._runtimeRefreshCoroutine == null)
        {
            Instance._runtimeRefreshCoroutine = Instance.StartCoroutine(Instance.FlushRuntimeRefresh());
        }
    }

    /// <summary>
    /// Each registration runs in TryRefreshRuntime, so a failure in the Taming Orb step is logged
    /// and does not stop the Feed Barrel step. A null objectDb is passed through to the systems
    /// unchanged.
    /// </summary>
    internal static void RegisterPersistentPrefabsNow(ObjectDB? objectDb = null)
    {
        TryRefreshRuntime("Taming Orb registration", () => TamingOrbSystem.RegisterPersistentPrefab(objectDb));
        TryRefreshRuntime("Feed Barrel registration", () => FeedBarrelSystem.RegisterPersistentPrefab(objectDb));
    }

    internal static void RegisterConfiguredContentNow(ObjectDB? objectDb = null)
    {
        TryRefreshRuntime("Taming Orb recipe registration", () => TamingOrbSystem.RegisterPrefabsAndRecipes(objectDb));
        TryRefreshRuntime("Feed Barrel build registration", () => FeedBarrelSystem.RegisterPrefabsAndPieces(objectDb));
    }

    /// <summary>
    /// Waits one frame at a time until a frame passes with no new request, then applies the
    /// gathered flags together. Example: changing the recipe and the rows in the same frame queues
    /// TamingOrb and FeedBarrel, and both run in one pass, in the fixed order orb, barrel, rules.
    /// Pending flags are cleared before the work runs, so anything queued during the work makes the
    /// loop run again.
    /// </summary>
    private IEnumerator FlushRuntimeRefresh()
    {
        while (!_isShuttingDown)
        {
            int generation = _runtimeRefreshGeneration;
            yield return null;
            if (generation != _runtimeRefreshGeneration)
                continue;

            RuntimeRefreshFlags flags = _pendingRuntimeRefresh;
            _pendingRuntimeRefresh = RuntimeRefreshFlags.None;
            if ((flags & RuntimeRefreshFlags.TamingOrb) != 0)
                TryRefreshRuntime("Taming Orb registration", () => TamingOrbSystem.RegisterPrefabsAndRecipes(null));
            if ((flags & RuntimeRefreshFlags.FeedBarrel) != 0)
                TryRefreshRuntime("Feed Barrel registration", () => FeedBarrelSystem.RegisterPrefabsAndPieces(null));
            if ((flags & RuntimeRefreshFlags.FeedRules) != 0)
                TryRefreshRuntime("feed rule rebuild", RefreshFeedRuleRuntime);
            if (_pendingRuntimeRefresh == RuntimeRefreshFlags.None)
                break;
        }

        _runtimeRefreshCoroutine = null;
    }

    /// <summary>
    /// Errors are logged and swallowed so one failing refresh does not block the refreshes after
    /// it.
    /// </summary>
    private static void TryRefreshRuntime(string operation, Action refresh)
    {
        try
        {
            refresh();
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to refresh {operation}: {ex}");
        }
    }

    private static void OnTamingOrbConfigChanged(object? sender, EventArgs e)
    {
        QueueRuntimeRefresh(RuntimeRefreshFlags.TamingOrb);
    }

    private static void OnFeedBarrelConfigChanged(object? sender, EventArgs e)
    {
        QueueRuntimeRefresh(RuntimeRefreshFlags.FeedBarrel);
    }

    /// <summary>
    /// Unlike the other handlers, this one recomputes dragon restrictions at once instead of
    /// queuing a flagged refresh.
    /// </summary>
    private static void OnDragonFlightConfigChanged(object? sender, EventArgs e)
    {
        FeedDragonFlightRestrictionSystem.OnRulesChanged();
    }

    private static void OnFeedRuleConfigChanged(object? sender, EventArgs e)
    {
        QueueRuntimeRefresh(RuntimeRefreshFlags.FeedRules);
    }

    /// <summary>
    /// Only these eight entries trigger runtime rebuilds. UnsubscribeRuntimeConfigChanges must
    /// mirror this list exactly, or handlers stay attached after shutdown.
    /// </summary>
    private static void SubscribeRuntimeConfigChanges()
    {
        TamingOrbRecipe.SettingChanged += OnTamingOrbConfigChanged;
        TamingOrbCraftingStation.SettingChanged += OnTamingOrbConfigChanged;
        FeedBarrelRecipe.SettingChanged += OnFeedBarrelConfigChanged;
        FeedBarrelMaterialStyle.SettingChanged += OnFeedBarrelConfigChanged;
        FeedBarrelContainerColumns.SettingChanged += OnFeedBarrelConfigChanged;
        FeedBarrelContainerRows.SettingChanged += OnFeedBarrelConfigChanged;
        EggHatchTimeMultiplier.SettingChanged += OnFeedRuleConfigChanged;
        DefaultDragonRestrictedBiomes.SettingChanged += OnDragonFlightConfigChanged;
    }

    private static void UnsubscribeRuntimeConfigChanges()
    {
        TamingOrbRecipe.SettingChanged -= OnTamingOrbConfigChanged;
        TamingOrbCraftingStation.SettingChanged -= OnTamingOrbConfigChanged;
        FeedBarrelRecipe.SettingChanged -= OnFeedBarrelConfigChanged;
        FeedBarrelMaterialStyle.SettingChanged -= OnFeedBarrelConfigChanged;
        FeedBarrelContainerColumns.SettingChanged -= OnFeedBarrelConfigChanged;
        FeedBarrelContainerRows.SettingChanged -= OnFeedBarrelConfigChanged;
        EggHatchTimeMultiplier.SettingChanged -= OnFeedRuleConfigChanged;
        DefaultDragonRestrictedBiomes.SettingChanged -= OnDragonFlightConfigChanged;
    }

    /// <summary>
    /// Wraps a plain text description so that both overloads share the ordering, sync-suffix and
    /// ServerSync registration logic.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true, int? order = null)
    {
        return config(group, name, value, new ConfigDescription(description), synchronizedSetting, order);
    }

    /// <summary>
    /// Any existing tags are copied and a ConfigurationManagerAttributes carrying the order is
    /// added last; for example, order 990 with no tags gives a single tag with Order 990. The
    /// description gets a suffix telling users whether the entry syncs with the server. Registering
    /// with ServerSync and setting SynchronizedConfig decides whether the server value overrides
    /// the local one.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true, int? order = null)
    {
        object[] tags = (object[]?)description.Tags ?? Array.Empty<object>();
        if (order != null)
        {
            object[] withOrder = new object[tags.Length + 1];
            Array.Copy(tags, withOrder, tags.Length);
            withOrder[withOrder.Length - 1] = new ConfigurationManagerAttributes { Order = order.Value };
            tags = withOrder;
        }

        var fullDescription = new ConfigDescription(
            description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
            description.AcceptableValues,
            tags);

        ConfigEntry<T> configEntry = Config.Bind(group, name, value, fullDescription);
        ConfigSync.AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;
        return configEntry;
    }

    /// <summary>
    /// A configuration manager is expected to read these fields by name through reflection, which
    /// is why they are marked UsedImplicitly; only Order is set in this code.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public int? Order;
        [UsedImplicitly] public bool? Browsable;
        [UsedImplicitly] public string? Category;
        [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer;
    }

    /// <summary>
    /// Off is 0 and On is 1, so a Toggle converts directly to false and true when cast.
    /// </summary>
    public enum Toggle
    {
        On = 1,
        Off = 0
    }

    public enum LevelUpLimit
    {
        Vanilla,
        Level
    }

    public enum FeedBarrelMaterial
    {
        Ectoplasm,
        Default
    }
}
