/*
 * Plugin entry point that binds the settings, loads feeding rules from feed.yml, applies Harmony
 * patches and keeps everything current while the game runs. Most settings are registered with
 * ConfigSync. The YAML text travels as one synced string: whichever side is source of truth
 * publishes its local file, and every change to that string reparses the rules and rebuilds the
 * runtime caches. Edits to the .cfg and feed.yml files on disk are debounced by generation
 * counters checked in coroutines. Setting changes queue flag-based refreshes that are merged into
 * one frame. ShutdownRuntime undoes subscriptions, coroutines, subsystem state, watchers and
 * patches, and runs at most once, either from OnDestroy or when Awake fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using FeedLikeGrandma.OrbDiagnostics;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Soft dependencies only affect load order: when those plugins are installed, BepInEx loads
    /// them before this one, and the mod still loads without them.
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
    [BepInDependency("Azumatt.AzuAutoStore", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class FeedLikeGrandmaPlugin : BaseUnityPlugin
    {
        internal const string ModName = "FeedLikeGrandma";
        internal const string ModVersion = "1.3.2";
        internal const string Author = "zenritor";
        private const string ModGuid = "zenritor.FeedLikeGrandma";
        /// <summary>
        /// The watcher in SetupWatchers filters on this bare file name inside Paths.ConfigPath, so
        /// it must stay in step with the name BepInEx uses for this plugin's Config file.
        /// </summary>
        private static readonly string ConfigFileName = ModGuid + ".cfg";
        private static readonly string ConfigFileFullPath = Path.Combine(Paths.ConfigPath, ConfigFileName);
        internal static readonly string ConfigDirectoryPath = Path.Combine(Paths.ConfigPath, ModName);
        /// <summary>
        /// User-edited rules file. EnsureYamlFileExists creates it with default content only when
        /// it is missing, and it never overwrites an existing file.
        /// </summary>
        internal static readonly string YamlFileFullPath = Path.Combine(ConfigDirectoryPath, "feed.yml");
        /// <summary>
        /// Generated file. RefreshGeneratedFilesIfNeeded rewrites it only on the source-of-truth
        /// side and only when its content differs, while TryWriteReferenceConfigurationFile writes
        /// it unconditionally once game data is loaded.
        /// </summary>
        internal static readonly string ReferenceFileFullPath = Path.Combine(ConfigDirectoryPath, "feed.reference.yml");

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// CurrentVersion and MinimumRequiredVersion are both set to ModVersion, so ConfigSync
        /// accepts only peers that report exactly this version.
        /// </summary>
        internal static readonly ConfigSync ConfigSync = new ConfigSync(ModGuid)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion,
        };
        /// <summary>
        /// Set at the very start of Awake. Static helpers such as QueueRuntimeRefresh and
        /// OnOrbDiagnosticsConfigChanged reach the running instance through it and check it for
        /// null, because they can be called before it is set.
        /// </summary>
        internal static FeedLikeGrandmaPlugin Instance = null!;
        /// <summary>
        /// Carries the whole feed.yml text under the key "YamlText". It is created in Awake after
        /// the config entries are bound, so it is null if Awake fails earlier, and ShutdownRuntime
        /// checks for that.
        /// </summary>
        internal static CustomSyncedValue<string> SyncedYaml = null!;
        /// <summary>
        /// Registered as ConfigSync's locking entry in Awake. Its description states that while it
        /// is On, the synced settings and YAML are controlled by the server.
        /// </summary>
        internal static ConfigEntry<Toggle> ServerConfigLocked = null!;
        internal static ConfigEntry<Toggle> ShowFeedingHelp = null!;
        internal static ConfigEntry<Toggle> ShowTamingOrbCenterMessages = null!;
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
        internal static ConfigEntry<Toggle> OrbDiagnostics = null!;

        /// <summary>
        /// The Harmony id equals the plugin GUID, so UnpatchSelf in ShutdownRuntime removes only
        /// the patches made under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGuid);
        /// <summary>
        /// Held by both disk reload paths, so a config reload and a YAML reload never run at the
        /// same time.
        /// </summary>
        private readonly object _reloadLock = new object();
        private FileSystemWatcher? _configWatcher;
        private FileSystemWatcher? _yamlWatcher;
        private Coroutine? _configReloadCoroutine;
        private Coroutine? _yamlReloadCoroutine;
        /// <summary>
        /// Bumped on every watcher event. The debounce coroutine compares its snapshot against this
        /// value after each wait, so any event during the wait restarts the quiet period.
        /// </summary>
        private int _configReloadGeneration;
        private int _yamlReloadGeneration;
        /// <summary>
        /// Refresh requests are OR-ed in here, and FlushRuntimeRefresh reads and clears the
        /// combined set in a single pass.
        /// </summary>
        private RuntimeRefreshFlags _pendingRuntimeRefresh;
        private Coroutine? _runtimeRefreshCoroutine;
        private int _runtimeRefreshGeneration;
        /// <summary>
        /// Set once shutdown starts. Coroutine loops exit on it, and file, setting and refresh
        /// events are ignored from then on.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// These flags record which steps of Awake completed, so ShutdownRuntime undoes only what
        /// was actually set up when Awake throws partway through.
        /// </summary>
        private bool _runtimeConfigChangesSubscribed;
        private bool _syncedYamlChangedSubscribed;
        private bool _sourceOfTruthChangedSubscribed;
        private bool _harmonyPatched;
        /// <summary>
        /// Makes ShutdownRuntime idempotent. It runs from the catch in Awake and again from
        /// OnDestroy, and the second call returns at once.
        /// </summary>
        private bool _shutdownCompleted;
        private OrbDiagnosticsController? _orbDiagnostics;
        private bool _orbDiagnosticsStarted;
        /// <summary>
        /// Set by the OrbDiagnostics SettingChanged handler and consumed in Update, so the toggle
        /// is applied on the next frame. The field is volatile so that write is seen by Update.
        /// </summary>
        private volatile bool _orbDiagnosticsConfigDirty;
        /// <summary>
        /// True when the standalone OrbServerDiagnostics plugin is loaded. In that case the
        /// built-in server-side diagnostics stay off even when the setting is On.
        /// </summary>
        private bool _legacyOrbServerDiagnostics;

        public void Awake()
        {
            Instance = this;
            // Localization is loaded before any entry is bound or any rules are parsed.
            FeedLocalization.Load();
            // Automatic saving is switched off while some thirty entries are bound, so the .cfg is
            // written once at the Config.Save below instead of once per entry. The finally block
            // restores the previous value even if binding fails.
            bool previousSaveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                BindConfigEntries();
                // The flag is set before subscribing, so a failure partway through
                // SubscribeRuntimeConfigChanges still leads ShutdownRuntime to unsubscribe.
                // Removing a handler that was never added has no effect.
                _runtimeConfigChangesSubscribed = true;
                SubscribeRuntimeConfigChanges();
                // Must come before the File.ReadAllText below, which would otherwise throw on a
                // fresh install.
                EnsureYamlFileExists();
                // The synced value starts empty. The local file is loaded directly below as a
                // fallback, so rules exist before any sync takes place.
                SyncedYaml = new CustomSyncedValue<string>(ConfigSync, "YamlText", string.Empty);
                SyncedYaml.ValueChanged += OnSyncedYamlChanged;
                _syncedYamlChangedSubscribed = true;
                ConfigSync.SourceOfTruthChanged += OnSourceOfTruthChanged;
                _sourceOfTruthChangedSubscribed = true;

                FeedConsoleCommands.Register();
                // Parses the local file regardless of role. A client then replaces these rules
                // once the server's YAML arrives through OnSyncedYamlChanged.
                LoadAndRefreshFeedRules(File.ReadAllText(YamlFileFullPath), "local fallback");

                ConfigSync.AddLockingConfigEntry(ServerConfigLocked);
                // The flag is set before PatchAll, so patches already applied when PatchAll throws
                // are still removed by UnpatchSelf.
                _harmonyPatched = true;
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                FeedCuisineCompatibility.Initialize(_harmony);

                // Only the authoritative side, such as a server or a single-player game, publishes
                // its own file. Clients keep the local fallback until the server value arrives.
                if (ConfigSync.IsSourceOfTruth)
                    PushLocalYamlToSync();

                // The single deferred save of all bound entries. It runs before SetupWatchers, so
                // this write does not trigger a config reload.
                Config.Save();
                SetupWatchers();
            }
            catch
            {
                ShutdownRuntime();
                throw;
            }
            finally
            {
                Config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
        }

        private void Start()
        {
            // After a failed Awake, ShutdownRuntime has already set this flag, so none of the
            // start-up work below runs.
            if (_isShuttingDown)
                return;
            FeedBarrelDropProtection.Initialize();
            FeedAzuAutoStoreCompatibility.Initialize();
            RegisterPersistentPrefabsNow();
            RegisterConfiguredContentNow();
            // Only the presence of the standalone plugins is checked. They remain active alongside
            // the built-in diagnostics, hence the warning.
            _legacyOrbServerDiagnostics = Chainloader.PluginInfos.ContainsKey("zenritor.FeedLikeGrandma.OrbServerDiagnostics");
            if (_legacyOrbServerDiagnostics || Chainloader.PluginInfos.ContainsKey("zenritor.FeedLikeGrandma.OrbDiagnostics"))
                Log.LogWarning("Standalone Orb diagnostic DLLs are installed. Their behavior is independent of Debug.OrbDiagnostics; remove those DLLs and restart to use only the built-in diagnostics.");
            // Set before construction, so Update keeps applying setting changes even when the
            // controller cannot be built.
            _orbDiagnosticsStarted = true;
            try
            {
                _orbDiagnostics = new OrbDiagnosticsController();
                _orbDiagnostics.Initialize();
            }
            catch (Exception e)
            {
                // A construction or initialization failure is only logged. The call below still
                // applies the setting, which includes the server-side diagnostics switch.
                Log.LogWarning("Orb client diagnostics unavailable; ordinary Orb behavior unchanged: " + e.Message);
            }
            ApplyOrbDiagnosticsConfig();
        }

        private void Update()
        {
            if (_isShuttingDown || !_orbDiagnosticsStarted)
                return;
            // Setting changes are applied here on Unity's main thread rather than inside the
            // SettingChanged handler.
            if (_orbDiagnosticsConfigDirty)
                ApplyOrbDiagnosticsConfig();
            // A local copy is read once, so the null check and the Tick call see the same
            // reference even if ShutdownRuntime clears the field.
            var diagnostics = _orbDiagnostics;
            if (diagnostics != null)
                diagnostics.Tick();
        }

        private void ApplyOrbDiagnosticsConfig()
        {
            // The flag is cleared before applying, so a change that arrives during the apply sets
            // it again and is handled next frame.
            _orbDiagnosticsConfigDirty = false;
            bool enabled = OrbDiagnostics.Value.IsOn();
            try
            {
                var diagnostics = _orbDiagnostics;
                if (diagnostics != null)
                    diagnostics.SetEnabled(enabled);
            }
            catch (Exception e)
            {
                Log.LogWarning("Orb client diagnostics toggle failed: " + e.Message);
            }
            // Server-side diagnostics need the setting On and no standalone plugin. For example,
            // On with the standalone plugin present enables the client controller, leaves the
            // server side off and logs the warning below.
            TamingOrbSystem.SetOrbServerDiagnosticsEnabled(enabled && !_legacyOrbServerDiagnostics);
            Log.LogInfo($"Debug.OrbDiagnostics = {OrbDiagnostics.Value} applied locally.");
            if (enabled && _legacyOrbServerDiagnostics)
                Log.LogWarning("Built-in Orb server diagnostics skipped: standalone OrbServerDiagnostics is installed. Remove that DLL and restart to use the Debug setting for server diagnostics.");
        }

        private void OnDestroy()
        {
            ShutdownRuntime();
        }

        /// <summary>
        /// Each step checks its own flag or null state, so the method works after a complete Awake
        /// and after one that failed at any point.
        /// </summary>
        private void ShutdownRuntime()
        {
            if (_shutdownCompleted)
                return;
            _shutdownCompleted = true;
            // Set before anything is torn down, so coroutine loops and watcher, setting and
            // refresh handlers stop acting during cleanup.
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
            // Discards refresh requests that were queued but never flushed, since their coroutine
            // was just stopped.
            _pendingRuntimeRefresh = RuntimeRefreshFlags.None;

            // SyncedYaml is null when Awake failed before creating it.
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

            _orbDiagnosticsStarted = false;
            // A cleanup failure in the diagnostics is logged and swallowed, so the remaining
            // subsystems are still shut down.
            try
            {
                _orbDiagnostics?.Shutdown();
            }
            catch (Exception e)
            {
                Log.LogWarning("Orb diagnostic cleanup failed: " + e.Message);
            }
            _orbDiagnostics = null;

            // Server-side diagnostics are switched off before TamingOrbSystem is shut down.
            TamingOrbSystem.SetOrbServerDiagnosticsEnabled(false);
            TamingOrbSystem.Shutdown();
            FeedCuisineCompatibility.Shutdown();
            FeedBetterRidingCompatibility.Shutdown();
            FeedDragonFlightRestrictionSystem.Shutdown();
            FeedRidingSystem.Shutdown();
            FeedAzuAutoStoreCompatibility.Shutdown();
            FeedBarrelDropProtection.Shutdown();
            FeedAutoFeedSystem.Shutdown();
            FeedBarrelDisplay.ClearTemplates();
            FeedProcreationSystem.Shutdown();
            FeedSystem.Shutdown();
            FeedHoverHud.Shutdown();
            FeedCreatureModifierCompatibility.Shutdown();
            FeedReferenceWriter.Shutdown();
            FeedExternalReferenceSupport.Shutdown();

            // The watchers are disposed after the subsystems. Any event still arriving is ignored
            // because _isShuttingDown is already set.
            _yamlWatcher?.Dispose();
            _yamlWatcher = null;
            _configWatcher?.Dispose();
            _configWatcher = null;

            // Patches are removed last, after every subsystem has released its state.
            if (_harmonyPatched)
            {
                _harmony.UnpatchSelf();
                _harmonyPatched = false;
            }
        }

        private void BindConfigEntries()
        {
            // These section names are matched literally in the switch inside config<T>, so
            // renaming either one here loses its display category there.
            const string debugSection = "Debug";
            const string compatibilitySection = "06 - Compatibility";
            // Passed synchronizedSetting false, so each machine, host or client, sets it on its
            // own.
            OrbDiagnostics = config(debugSection, "OrbDiagnostics", Toggle.Off,
                "Local, read-only Taming Orb diagnostics. Usage: set On, enter a world, reproduce the Orb problem, then set Off. No hotkeys or restart required. Does not repair Orbs.\nClient: keep the affected Orb and, if available, a working Orb in your inventory. Orb use or related Orb traffic automatically starts a trace with before/after inventory reports when available. Off, disconnect, world change or 60 seconds saves it; while On, the next Orb activity starts another trace.\nReports: BepInEx/config/FeedLikeGrandma/diagnostics in the running profile (uses the active BepInEx config directory). Send the matching .txt and .json files, attempt time/Orb slots, and LogOutput.log. Reports stay local and can include creature names and world/transaction IDs.\nStorage limit: 20 reports or 128 MiB in that folder. Existing reports are never automatically deleted. If saving fails or storage is full, the current report stays in memory and new traces pause. Fix storage or move old reports elsewhere, then switch Off and On to retry before exiting.\nServer: turn On separately on the server for detailed completed-release rejection and unknown-recovery logs in BepInEx/LogOutput.log (each type at most once per 30 seconds). A local host enables both roles. This setting is not server-synced. Turn Off after collecting evidence.",
                false, order: 1000);
            ServerConfigLocked = config("01 - General", "Lock Configuration", Toggle.On, "If on, the synced config and YAML are controlled by the server.",
                synchronizedSetting: true, order: 1000);
            ShowFeedingHelp = config("01 - General", "Show Feeding Help", Toggle.On,
                "If on, shows a brief hotbar feeding instruction below creature progress while food icons are visible.",
                synchronizedSetting: false, order: 995);
            ShowTamingOrbCenterMessages = config("01 - General", "Show Taming Orb Center Messages", Toggle.On,
                "Show capture and release confirmations, cooldown and retry notices in the center of your screen. Errors, rejection reasons and recovery messages stay visible.",
                synchronizedSetting: false, order: 994);
            HorizontalProcreationLimit = config("01 - General", "Horizontal Procreation Limit", Toggle.On,
                "If on, breeding total limits count adults and offspring by horizontal XZ distance, preventing vertical breeder limit bypasses.", synchronizedSetting: true, order: 990);
            TamingOrbRecipe = config("01 - General", "Taming Orb Recipe", "AncientSeed:3, Ectoplasm:5, SurtlingCore:7, Chitin:9",
                "Crafting recipe for FLG_TamingOrb. Format: ItemPrefab:Amount,OtherPrefab:Amount. Leave empty to disable Taming Orb.", synchronizedSetting: true, order: 980);
            TamingOrbCraftingStation = config("01 - General", "Taming Orb Crafting Station", "piece_workbench:1",
                "Crafting station for FLG_TamingOrb. Format: StationPrefab:Level. Use None for no station.", synchronizedSetting: true, order: 970);
            FeedBarrelRecipe = config("01 - General", "Feed Barrel Recipe", "BarrelRings:1, Ectoplasm:3, RoundLog:6, ElderBark:9",
                "Build cost for Feed Barrel. Format: ItemPrefab:Amount,OtherPrefab:Amount. Leave empty to disable the Feed Barrel and container auto-feed.", synchronizedSetting: true, order: 960);
            FeedBarrelMaterialStyle = config("01 - General", "Feed Barrel Material", FeedBarrelMaterial.Ectoplasm,
                "Ectoplasm lights the knots, cracks and growth rings at both ends of the Feed Barrel. Default uses plain wood. Both styles display up to 12 stacks on the same flat trough.", synchronizedSetting: true, order: 950);
            // AcceptableValueRange makes BepInEx clamp values outside 6 to 8 that are loaded or
            // set. Changing this entry or the row count queues a Feed Barrel re-registration
            // through OnFeedBarrelConfigChanged.
            FeedBarrelContainerColumns = config("01 - General", "Feed Barrel Container Columns", 6,
                new ConfigDescription("Inventory width for Feed Barrel. Clamped to 6-8 columns.", new AcceptableValueRange<int>(6, 8)), synchronizedSetting: true, order: 940);
            FeedBarrelContainerRows = config("01 - General", "Feed Barrel Container Rows", 2,
                new ConfigDescription("Inventory height for Feed Barrel. Clamped to 2-100 rows.", new AcceptableValueRange<int>(2, 100)), synchronizedSetting: true, order: 939);
            // The only setting here that uses a plain bool rather than the Toggle enum, so it
            // reads as true or false in the .cfg.
            RequireCrouchForFoodIcons = config("02 - Feeding", "Require Crouch For Food Icons", true,
                "If on, food icons are only shown while the local player is crouching.", synchronizedSetting: false, order: 1000);
            FoodIconSize = config("02 - Feeding", "Food Icon Size", 36f,
                new ConfigDescription("Size of each hover food icon in pixels.", new AcceptableValueRange<float>(16f, 96f)), synchronizedSetting: false, order: 990);
            ShowFoodEvenIfAlerted = config("02 - Feeding", "Show Food Even If Alerted", Toggle.On,
                "If on, food icons remain visible while a creature is alerted. Feeding is still blocked while alerted.", synchronizedSetting: true, order: 985);
            MaxItemsPerFeed = config("02 - Feeding", "Max Items Per Feed", 10,
                new ConfigDescription("Maximum number of items consumed by one manual feed action.", new AcceptableValueRange<int>(1, 100)), synchronizedSetting: true, order: 980);
            FeedCooldownSeconds = config("02 - Feeding", "Feed Cooldown Seconds", 3f,
                new ConfigDescription("Cooldown between manual feed actions on the same creature.", new AcceptableValueRange<float>(0f, 300f)), synchronizedSetting: true, order: 970);
            LevelUpLimitMode = config("03 - Leveling", "Level Up Limit Mode", LevelUpLimit.Vanilla,
                "Vanilla keeps Lox and Hen at Character level 1 and lets other creatures reach Character level 3. Level uses the Level Up Max Level setting.", synchronizedSetting: true, order: 1000);
            LevelUpMaxLevel = config("03 - Leveling", "Level Up Max Level", 3,
                new ConfigDescription("Maximum Character level FLG can raise creatures to when Level Up Limit Mode is Level.", new AcceptableValueRange<int>(1, 100)), synchronizedSetting: true, order: 990);
            LevelTamingTimeMultiplier = config("03 - Leveling", "Level Taming Time Multiplier", 1.5f,
                new ConfigDescription("Scales tame.tamingTime by target creature level. Level 1 uses tamingTime; each higher target level adds tamingTime * (value - 1).",
                new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 980);
            LevelFedDurationMultiplier = config("03 - Leveling", "Level Fed Duration Multiplier", 1.5f,
                new ConfigDescription("Scales tame.fedDuration by creature level for FLG's stacked fed gauge. Level 1 uses fedDuration; each higher level adds fedDuration * (value - 1).",
                new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 970);
            // Changes to this entry queue a full feed rule rebuild through
            // OnFeedRuleConfigChanged, unlike the other leveling entries, which have no change
            // handler in this class.
            EggHatchTimeMultiplier = config("03 - Leveling", "Egg Hatch Time Multiplier", 1f,
                new ConfigDescription("Multiplier from x0 to x1 applied to EggGrow hatch times. x0 hatches on the next valid growth update and x1 keeps the original time. A prefab eggGrow value in feed.yml is used unchanged.",
                new AcceptableValueRange<float>(0f, 1f)), synchronizedSetting: true, order: 960);
            // The range starts at 1, and the Get*BoostMultiplier helpers also floor the value at
            // 1, so these multipliers never slow anything down.
            MeadTamerTameMultiplier = config("04 - MeadTamer", "Passive Tame Multiplier", 2f,
                new ConfigDescription("Multiplier applied to passive taming speed while a nearby player has the TamingBoost status attribute. x2.0 means double speed.",
                new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 1000);
            MeadTamerGrowthMultiplier = config("04 - MeadTamer", "Passive Growth Multiplier", 1.5f,
                new ConfigDescription("Multiplier applied to passive growth speed while a nearby player has the TamingBoost status attribute. x1.5 means 50% faster growth.",
                new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 990);
            MeadTamerFeedMultiplier = config("04 - MeadTamer", "Feed Multiplier", 1.5f,
                new ConfigDescription("Multiplier applied to FLG manual and automatic feeding while the feeding player, or any nearby player for automatic feeding, has the TamingBoost status attribute. Affects taming, growth, level-up, healing, and fed time.",
                new AcceptableValueRange<float>(1f, 6f)), synchronizedSetting: true, order: 980);
            StableMountCamera = config("05 - Riding", "Stable Mount Camera", Toggle.On,
                "If on, skips Valheim's camera tilt while riding a saddle.", synchronizedSetting: false, order: 1000);
            MountStaminaDrainMultiplier = config("05 - Riding", "Mount Stamina Drain Multiplier", 1f,
                new ConfigDescription("Multiplier applied to saddle stamina costs.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 990);
            MountStaminaRegenMultiplier = config("05 - Riding", "Mount Stamina Regen Multiplier", 3f,
                new ConfigDescription("Base multiplier applied to saddle stamina regeneration while the local rider is not encumbered.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 980);
            RidingSkillStaminaRegenMultiplierAt100 = config("05 - Riding", "Riding Skill Stamina Regen Multiplier At 100", 5f,
                new ConfigDescription("Riding-skill multiplier applied after the selected normal or encumbered regen multiplier. Scales linearly from x1 at Riding 0 to this value at Riding 100.",
                new AcceptableValueRange<float>(1f, 10f)), synchronizedSetting: true, order: 970);
            EncumberedMountSpeedReduction = config("05 - Riding", "Encumbered Mount Speed Reduction", Toggle.On,
                "If on, a mounted creature is treated as encumbered while its local rider is encumbered. Valheim then blocks run/jump and uses the creature's m_crouchSpeed, which is 2f by vanilla default.", synchronizedSetting: true, order: 960);
            EncumberedWalkStaminaDrain = config("05 - Riding", "Encumbered Walk Stamina Drain", Toggle.On,
                "If on, walking on a mount while encumbered drains saddle stamina. Uses vanilla saddle run stamina drain as the base, scaled by riding skill and Encumbered Mount Stamina Drain Multiplier.", synchronizedSetting: true, order: 950);
            EncumberedMountStaminaDrainMultiplier = config("05 - Riding", "Encumbered Mount Stamina Drain Multiplier", 2f,
                new ConfigDescription("Multiplier applied to saddle stamina costs while the local rider is encumbered.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 940);
            EncumberedMountStaminaRegenMultiplier = config("05 - Riding", "Encumbered Mount Stamina Regen Multiplier", 0f,
                new ConfigDescription("Base multiplier applied to saddle stamina regeneration while the local rider is encumbered. At x0, Riding skill cannot restore regeneration.", new AcceptableValueRange<float>(0f, 10f)), synchronizedSetting: true, order: 930);
            BlockEncumberedDragonFlight = config(compatibilitySection, "Block Encumbered Dragon Flight", Toggle.On,
                "If on, BetterRiding dragons cannot start or continue flying while the local rider is encumbered.", synchronizedSetting: true, order: 1000);
            BetterRidingFeedHealPriority = config(compatibilitySection, "FLG Feed Heal Priority", Toggle.On,
                "If on, FLG reapplies its automatic feed/heal result after other OnConsumedItem postfixes such as BetterRiding's full heal.", synchronizedSetting: true, order: 990);
            MonstrumMountJumpCompatibility = config(compatibilitySection, "Monstrum Mount Jump Compatibility", Toggle.On,
                "If on, jump stays on the saddle for Monstrum and MonstrumDeepNorth rideable creatures instead of triggering their forced dismount path.", synchronizedSetting: false, order: 980);
            // Changes to this entry call FeedDragonFlightRestrictionSystem.OnRulesChanged directly
            // instead of going through the queued refresh.
            DefaultDragonRestrictedBiomes = config(compatibilitySection, "Default Dragon Restricted Biomes", "Ashlands",
                "Comma-separated biome names used for dragons without a prefab restrictedBiome override. Leave empty for no global default; prefab restrictedBiome entries still apply. Expand World Data custom biome display names are supported when available.", synchronizedSetting: true, order: 960);
        }

        /// <summary>
        /// CreateDirectory does nothing when the directory already exists, so only a missing file
        /// leads to a write.
        /// </summary>
        private void EnsureYamlFileExists()
        {
            Directory.CreateDirectory(ConfigDirectoryPath);
            if (File.Exists(YamlFileFullPath))
                return;

            File.WriteAllText(YamlFileFullPath, FeedReferenceWriter.BuildDefaultOverrideYaml());
        }

        /// <summary>
        /// Returns silently until ZNetScene and ObjectDB exist, and on any side that is not the
        /// source of truth, so clients never write the reference file. Write errors are logged as
        /// warnings instead of being thrown, because callers run this inside rule refreshes.
        /// </summary>
        internal static void RefreshGeneratedFilesIfNeeded()
        {
            if (!IsGameDataReady() || !ConfigSync.IsSourceOfTruth)
                return;

            try
            {
                Directory.CreateDirectory(ConfigDirectoryPath);
                // WriteFileIfChanged skips identical content, so a rule reload that produces the
                // same reference text leaves the file untouched and logs nothing.
                if (WriteFileIfChanged(ReferenceFileFullPath, FeedReferenceWriter.BuildReferenceYaml(false)))
                    Log.LogInfo($"Updated generated FeedLikeGrandma reference YAML at {ReferenceFileFullPath}.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"Failed to refresh generated FeedLikeGrandma YAML files: {e}");
            }
        }

        /// <summary>
        /// Unlike RefreshGeneratedFilesIfNeeded, this skips the source-of-truth check, writes even
        /// when the content is unchanged, and lets I/O exceptions reach the caller. The out path is
        /// filled even when it returns false.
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
        /// The existing file is compared by exact ordinal string equality. Returns true only when
        /// it wrote, which includes the case of a missing file.
        /// </summary>
        private static bool WriteFileIfChanged(string path, string content)
        {
            if (File.Exists(path) && string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
                return false;

            File.WriteAllText(path, content);
            return true;
        }

        private static bool IsGameDataReady()
        {
            // Both singletons must exist, because building the reference YAML needs loaded prefabs
            // and items.
            return ZNetScene.instance != null && ObjectDB.instance != null;
        }

        /// <summary>
        /// Each watcher filters on one exact file name. Created and Renamed are handled as well as
        /// Changed, because an editor that saves by writing a temporary file and renaming it over
        /// the original raises no Changed event for the target.
        /// </summary>
        private void SetupWatchers()
        {
            _configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
            _configWatcher.Changed += OnConfigFileChanged;
            _configWatcher.Created += OnConfigFileChanged;
            _configWatcher.Renamed += OnConfigFileChanged;
            _configWatcher.IncludeSubdirectories = false;
            // BepInEx's synchronizing object marshals watcher callbacks onto Unity's main thread,
            // so the handlers can safely call StartCoroutine.
            _configWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            _configWatcher.EnableRaisingEvents = true;

            Directory.CreateDirectory(ConfigDirectoryPath);
            _yamlWatcher = new FileSystemWatcher(ConfigDirectoryPath, Path.GetFileName(YamlFileFullPath));
            _yamlWatcher.Changed += OnYamlFileChanged;
            _yamlWatcher.Created += OnYamlFileChanged;
            _yamlWatcher.Renamed += OnYamlFileChanged;
            _yamlWatcher.IncludeSubdirectories = false;
            _yamlWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            _yamlWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Measured with WaitForSecondsRealtime, so pausing or a changed time scale does not
        /// stretch the quiet period.
        /// </summary>
        private const float FileReloadDebounceSeconds = 0.25f;

        /// <summary>
        /// Starts at most one coroutine at a time. Example: events at 0 s and 0.1 s raise the
        /// generation to 1 and then 2. The coroutine snapshots 1, wakes at 0.25 s, sees 2,
        /// snapshots 2 and waits again, then reloads once at 0.5 s.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (_isShuttingDown)
                return;
            _configReloadGeneration++;
            if (_configReloadCoroutine == null)
                _configReloadCoroutine = StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            while (!_isShuttingDown)
            {
                int generation = _configReloadGeneration;
                yield return new WaitForSecondsRealtime(FileReloadDebounceSeconds);
                // A newer event arrived during the wait, so the loop takes a fresh snapshot and
                // waits another full quiet period.
                if (generation != _configReloadGeneration)
                    continue;
                ReloadConfigFromDisk();
                break;
            }
            // Cleared on every exit, including shutdown, so the next file event can start a new
            // coroutine.
            _configReloadCoroutine = null;
        }

        private void ReloadConfigFromDisk()
        {
            lock (_reloadLock)
            {
                // A deleted or temporarily missing file is skipped. The entries keep their current
                // in-memory values.
                if (!File.Exists(ConfigFileFullPath))
                    return;

                try
                {
                    Config.Reload();
                    // Requests every refresh flag at once, because this method does not track
                    // which entries the reload changed.
                    QueueRuntimeRefresh(RuntimeRefreshFlags.All);
                }
                catch (Exception e)
                {
                    Log.LogError($"Failed to reload config: {e}");
                }
            }
        }

        private void OnYamlFileChanged(object sender, FileSystemEventArgs e)
        {
            if (_isShuttingDown)
                return;
            _yamlReloadGeneration++;
            if (_yamlReloadCoroutine == null)
                _yamlReloadCoroutine = StartCoroutine(ReloadYamlAfterQuietPeriod());
        }

        private IEnumerator ReloadYamlAfterQuietPeriod()
        {
            while (!_isShuttingDown)
            {
                int generation = _yamlReloadGeneration;
                yield return new WaitForSecondsRealtime(FileReloadDebounceSeconds);
                if (generation != _yamlReloadGeneration)
                    continue;
                ReloadYamlFromDisk();
                break;
            }
            _yamlReloadCoroutine = null;
        }

        private void ReloadYamlFromDisk()
        {
            lock (_reloadLock)
            {
                if (!File.Exists(YamlFileFullPath))
                    return;

                // While a server is authoritative, local edits are ignored here. The client keeps
                // the server's rules, and the edited file is published later only if this side
                // becomes source of truth.
                if (!ConfigSync.IsSourceOfTruth)
                {
                    Log.LogDebug("Ignoring local YAML change while server data is authoritative.");
                    return;
                }

                try
                {
                    // Publishing the text is all this step does. The rules are reparsed through
                    // the SyncedYaml ValueChanged handler, OnSyncedYamlChanged.
                    PushLocalYamlToSync();
                }
                catch (Exception e)
                {
                    Log.LogError($"Failed to reload YAML: {e}");
                }
            }
        }

        /// <summary>
        /// Throws if the file is missing or unreadable. Awake and OnSourceOfTruthChanged do not
        /// catch this, while ReloadYamlFromDisk logs it.
        /// </summary>
        private void PushLocalYamlToSync()
        {
            SyncedYaml.Value = File.ReadAllText(YamlFileFullPath);
        }

        private void OnSyncedYamlChanged()
        {
            // A null value is treated as empty text. The source label only tells the log whether
            // the text came from this side or from the server.
            LoadAndRefreshFeedRules(SyncedYaml.Value ?? string.Empty, ConfigSync.IsSourceOfTruth ? "local sync" : "server sync");
        }

        /// <summary>
        /// Becoming authoritative, for example after leaving a server, republishes the local file
        /// so local rules replace the server's. Losing authority loads the current synced value,
        /// but only when it is not blank, so a blank value leaves the existing rules in place here.
        /// </summary>
        private void OnSourceOfTruthChanged(bool isSourceOfTruth)
        {
            if (isSourceOfTruth)
                PushLocalYamlToSync();
            else if (!string.IsNullOrWhiteSpace(SyncedYaml.Value))
                LoadAndRefreshFeedRules(SyncedYaml.Value, "server sync");
        }

        private static void LoadAndRefreshFeedRules(string yamlText, string source)
        {
            // Runtime caches are rebuilt only when LoadYamlText reports success.
            if (FeedSystem.LoadYamlText(yamlText, source))
                RefreshFeedRuleRuntime();
        }

        /// <summary>
        /// The procreation cache is reset before the rebuild, dragon restrictions follow the new
        /// rules, and the reference file is regenerated last so it reflects the rebuilt data.
        /// </summary>
        private static void RefreshFeedRuleRuntime()
        {
            FeedProcreationSystem.ResetRuntimeCache();
            FeedSystem.RebuildRuntimeData();
            FeedDragonFlightRestrictionSystem.OnRulesChanged();
            RefreshGeneratedFilesIfNeeded();
        }
        /// <summary>
        /// Math.Max floors each multiplier at 1, so a stored value of 0.5 becomes 1, and these
        /// helpers never return a slowdown.
        /// </summary>
        internal static float GetTamingBoostMultiplier() => Math.Max(1f, MeadTamerTameMultiplier.Value);
        internal static float GetGrowthBoostMultiplier() => Math.Max(1f, MeadTamerGrowthMultiplier.Value);
        internal static float GetFeedBoostMultiplier() => Math.Max(1f, MeadTamerFeedMultiplier.Value);

        /// <summary>
        /// Does nothing for None, before Awake has set Instance, or during shutdown. Requests made
        /// in the same frame merge: TamingOrb followed by FeedBarrel produces one flush that runs
        /// both registrations.
        /// </summary>
        internal static void QueueRuntimeRefresh(RuntimeRefreshFlags flags)
        {
            if (flags == RuntimeRefreshFlags.None || Instance is null || Instance._isShuttingDown)
                return;
            Instance._pendingRuntimeRefresh |= flags;
            Instance._runtimeRefreshGeneration++;
            if (Instance._runtimeRefreshCoroutine == null)
                Instance._runtimeRefreshCoroutine = Instance.StartCoroutine(Instance.FlushRuntimeRefresh());
        }

        /// <summary>
        /// Each registration is wrapped on its own, so a failure in the Taming Orb step still lets
        /// the Feed Barrel step run. The ObjectDB argument is passed through unchanged, including
        /// null.
        /// </summary>
        internal static void RegisterPersistentPrefabsNow(ObjectDB objectDb = null)
        {
            TryRefreshRuntime("Taming Orb registration", () => TamingOrbSystem.RegisterPersistentPrefab(objectDb));
            TryRefreshRuntime("Feed Barrel registration", () => FeedBarrelSystem.RegisterPersistentPrefab(objectDb));
        }

        internal static void RegisterConfiguredContentNow(ObjectDB objectDb = null)
        {
            TryRefreshRuntime("Taming Orb recipe registration", () => TamingOrbSystem.RegisterPrefabsAndRecipes(objectDb));
            TryRefreshRuntime("Feed Barrel build registration", () => FeedBarrelSystem.RegisterPrefabsAndPieces(objectDb));
        }
        /// <summary>
        /// Waits one frame at a time until a frame passes with no new request, then handles all
        /// merged flags in the fixed order Orb, Barrel, rules.
        /// </summary>
        private IEnumerator FlushRuntimeRefresh()
        {
            while (!_isShuttingDown)
            {
                int generation = _runtimeRefreshGeneration;
                yield return null;
                if (generation != _runtimeRefreshGeneration)
                    continue;
                // The pending flags are captured and cleared before running, so anything queued
                // during these refreshes keeps the loop going for another pass instead of being
                // lost.
                var flags = _pendingRuntimeRefresh;
                _pendingRuntimeRefresh = RuntimeRefreshFlags.None;
                if ((flags & RuntimeRefreshFlags.TamingOrb) != 0)
                    TryRefreshRuntime("Taming Orb registration", () => TamingOrbSystem.RegisterPrefabsAndRecipes());
                if ((flags & RuntimeRefreshFlags.FeedBarrel) != 0)
                    TryRefreshRuntime("Feed Barrel registration", () => FeedBarrelSystem.RegisterPrefabsAndPieces());
                if ((flags & RuntimeRefreshFlags.FeedRules) != 0)
                    TryRefreshRuntime("feed rule rebuild", RefreshFeedRuleRuntime);
                if (_pendingRuntimeRefresh == RuntimeRefreshFlags.None)
                    break;
            }
            _runtimeRefreshCoroutine = null;
        }

        /// <summary>
        /// Logs the full exception and swallows it, so one failing refresh does not stop the
        /// refreshes queued after it.
        /// </summary>
        private static void TryRefreshRuntime(string operation, System.Action refresh)
        {
            try
            {
                refresh();
            }
            catch (Exception e)
            {
                Log.LogError($"Failed to refresh {operation}: {e}");
            }
        }

        private static void OnTamingOrbConfigChanged(object? sender, System.EventArgs e)
        {
            QueueRuntimeRefresh(RuntimeRefreshFlags.TamingOrb);
        }

        private static void OnFeedBarrelConfigChanged(object? sender, System.EventArgs e)
        {
            QueueRuntimeRefresh(RuntimeRefreshFlags.FeedBarrel);
        }

        /// <summary>
        /// Runs immediately inside the SettingChanged event instead of being queued and merged into
        /// the next frame.
        /// </summary>
        private static void OnDragonFlightConfigChanged(object? sender, System.EventArgs e)
        {
            FeedDragonFlightRestrictionSystem.OnRulesChanged();
        }

        private static void OnFeedRuleConfigChanged(object? sender, System.EventArgs e)
        {
            QueueRuntimeRefresh(RuntimeRefreshFlags.FeedRules);
        }

        /// <summary>
        /// Only these entries get live handlers in this class. UnsubscribeRuntimeConfigChanges must
        /// remove exactly the same pairs.
        /// </summary>
        private static void SubscribeRuntimeConfigChanges()
        {
            OrbDiagnostics.SettingChanged += OnOrbDiagnosticsConfigChanged;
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
            OrbDiagnostics.SettingChanged -= OnOrbDiagnosticsConfigChanged;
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
        /// Only sets the dirty flag. Update applies the new value on the next frame, and nothing is
        /// marked once shutdown has begun.
        /// </summary>
        private static void OnOrbDiagnosticsConfigChanged(object? sender, System.EventArgs e)
        {
            if (Instance != null && !Instance._isShuttingDown)
                Instance._orbDiagnosticsConfigDirty = true;
        }

        /// <summary>
        /// Wraps the plain string description and forwards every other argument unchanged to the
        /// ConfigDescription overload.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description,
            bool synchronizedSetting = true, int? order = null)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting, order);
        }

        /// <summary>
        /// An instance is appended to an entry's ConfigDescription tags to carry display hints. Its
        /// fields are marked UsedImplicitly because nothing in this class reads them, and any field
        /// left unset stays null.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            [UsedImplicitly]
            public int? Order;
            [UsedImplicitly]
            public bool? Browsable;
            [UsedImplicitly]
            public string? Category;
            [UsedImplicitly]
            public int? CategoryOrder;
            [UsedImplicitly]
            public Action<ConfigEntryBase>? CustomDrawer;
        }

        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,
            bool synchronizedSetting = true, int? order = null)
        {
            // Null tags are treated as an empty array, so the copy below works either way.
            object[] tags = description.Tags ?? Array.Empty<object>();
            // The Debug and Compatibility groups always get a display category with a negative
            // category order. Any other group gets attributes only when an order is given, so a
            // General entry with order 995 gets attributes whose only value is Order 995.
            ConfigurationManagerAttributes? attributes = group switch
            {
                "Debug" => new ConfigurationManagerAttributes
                {
                    Category = "98 - Debug",
                    CategoryOrder = -98,
                },
                "06 - Compatibility" => new ConfigurationManagerAttributes
                {
                    Category = "99 - Compatibility",
                    CategoryOrder = -99,
                },
                _ => order == null ? null : new ConfigurationManagerAttributes(),
            };

            if (attributes != null)
            {
                attributes.Order = order;
                // The tags are copied into a new array one slot longer, with the attributes last,
                // so any tags the caller passed are kept.
                object[] tagsWithOrder = new object[tags.Length + 1];
                Array.Copy(tags, tagsWithOrder, tags.Length);
                tagsWithOrder[tagsWithOrder.Length - 1] = attributes;
                tags = tagsWithOrder;
            }

            // Each description gets a suffix stating whether it is synced, and the acceptable
            // value range is carried over so BepInEx still clamps the value.
            ConfigDescription taggedDescription = new ConfigDescription(
                description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues, tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, taggedDescription);

            // Every entry is registered with ConfigSync. Setting SynchronizedConfig to false keeps
            // an entry local while it stays registered.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }
        /// <summary>
        /// Stored in the .cfg by name, and the explicit values give Off the enum's default of 0.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0,
        }

        public enum LevelUpLimit
        {
            Vanilla,
            Level,
        }

        public enum FeedBarrelMaterial
        {
            Ectoplasm,
            Default,
        }
    }
}
