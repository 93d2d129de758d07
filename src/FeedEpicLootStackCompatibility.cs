/*
 * Rewrites the EpicLoot prefix that runs before ItemDrop.AutoStackItems so that Feed Barrel's
 * candidate filter, and optionally an item-data merge guard, sit inside it. It does so only after
 * Harmony patch metadata and SHA-256 instruction fingerprints show that every method involved
 * matches a known shape. Ensure is the entry point: it reads AutoStackItems' patch list and binds
 * FineDining's bridge methods through RefreshFineBinding. It then installs or refreshes a
 * transpiler and an optional guard prefix on the EpicLoot prefix, and ValidateInstalled strips
 * every known insertion from the live body and requires the original fingerprint to remain. State
 * is static and shared: BeforeReplacement re-runs Ensure on each call, _routeRevision tells it a
 * re-patch happened meanwhile, and every failed check throws InvalidOperationException through
 * Require.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    // Rewrites only the private prefix inspected by Feed Barrel.
    internal static class FeedEpicLootStackCompatibility
    {
        /// <summary>
        /// Harmony id for this class's own patches; ValidateCallbackPatches recognizes its
        /// transpiler and guard prefix by this owner.
        /// </summary>
        private const string HarmonyId = "zenritor.FeedLikeGrandma.EpicLootStacks";
        /// <summary>
        /// Harmony owner ids of the foreign patches recognized on AutoStackItems or on the EpicLoot
        /// prefix; a patch whose owner and method match none of the expected pairs is refused.
        /// </summary>
        private const string EpicOwner = "randyknapp.mods.epicloot";
        private const string FineOwner = "zenritor.FineDining";
        private const string FineBridgeOwner = "zenritor.FineDining.EpicLootStacks";
        private const string FineEntryOwner = "zenritor.FineDining.EpicLootStacks.Entry";
        /// <summary>
        /// Owner of the Feed Barrel drop transpiler, which Ensure leaves out of the item-data
        /// provider list.
        /// </summary>
        private const string DropOwner = "zenritor.FeedLikeGrandma.FeedBarrelDrops";
        /// <summary>
        /// Members declared directly on the type, static or instance, of any visibility; every
        /// reflective lookup here uses these flags.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Expected Fingerprint results for the EpicLoot prefix and its StacksWith and RawOf
        /// helpers; a body with any other fingerprint is refused.
        /// </summary>
        private const string PrefixContract = "09BDA7EC447CECFF365BBAAAEECEE508B9E698A57123D74D4D16302FEEA9E8ED";
        private const string StacksContract = "B6C5B4EADEB0350D1986322450BFC704A185049CDE27F5D9F5593A9F255CA982";
        private const string RawContract = "D1499ABD5712E108C56D0A6659725797894024B7ADFC3FDF1B9C46E11355979C";
        /// <summary>
        /// Handles to this class's own patch methods, compared by identity against Harmony patch
        /// records.
        /// </summary>
        private static readonly MethodInfo TranspilerMethod =
            typeof(FeedEpicLootStackCompatibility).GetMethod(nameof(Transpiler), Declared);
        private static readonly MethodInfo DataEntryMethod =
            typeof(FeedEpicLootStackCompatibility).GetMethod(nameof(BeforeReplacement), Declared);
        private static readonly MethodInfo DataComposeMethod =
            typeof(FeedEpicLootStackCompatibility).GetMethod(nameof(ComposeItemData), Declared);
        /// <summary>
        /// Parameterless ItemDrop.AutoStackItems; BeforeReplacement and YieldItemDataOwnership read
        /// its live patch list through this.
        /// </summary>
        private static readonly MethodInfo OriginalTarget =
            AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems", Type.EmptyTypes);
        /// <summary>
        /// Non-null only while the patches are installed, which IsInstalled reports.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The EpicLoot prefix being rewritten and the Feed Barrel filter spliced into it; both
        /// stay fixed for one install, and a change is refused until a restart.
        /// </summary>
        private static MethodInfo _prefix;
        private static MethodInfo _filter;
        /// <summary>
        /// EpicLoot helpers whose bodies were fingerprinted; they must stay unpatched for that
        /// check to keep holding.
        /// </summary>
        private static MethodInfo[] _epicHelpers = Array.Empty<MethodInfo>();
        /// <summary>
        /// Methods bound from FineDining by RefreshFineBinding; they are cleared together whenever
        /// the FineDining transpiler changes.
        /// </summary>
        private static MethodInfo _fineOriginal, _fineTranspiler, _fineEntry,
            _fineClock, _compose, _fineDataCompose, _fineDataActive;
        /// <summary>
        /// _composed caches a passed ValidateInstalled run together with the expiry and data-bridge
        /// states it was checked under; Transpiler clears it so each rebuild is re-checked.
        /// </summary>
        private static bool _composed, _validatedExpiry, _validatedFineData;
        private static Func<bool> _fineDataIsActive;
        /// <summary>
        /// Item-data providers bound from the foreign AutoStackItems transpilers kept in
        /// _dataPatches, in the same order, so Ensure can tell when the list changes.
        /// </summary>
        private static FeedItemDataStackCompatibility.Provider[] _providers =
            Array.Empty<FeedItemDataStackCompatibility.Provider>();
        private static Patch[] _dataPatches = Array.Empty<Patch>();
        /// <summary>
        /// Whether BeforeReplacement is patched onto the EpicLoot prefix; Ensure keeps it equal to
        /// whether any provider exists.
        /// </summary>
        private static bool _dataGuardInstalled;
        /// <summary>
        /// True when FineDining exposes its own ComposeItemData, so the item-data merge is left to
        /// it.
        /// </summary>
        private static bool _delegateItemData;
        /// <summary>
        /// Incremented on each install, re-patch and Shutdown; BeforeReplacement compares it before
        /// and after its Ensure call to learn whether the body it is running in was replaced.
        /// </summary>
        private static int _routeRevision;
        /// <summary>
        /// Message of the first exception caught in BeforeReplacement; while set, stacking is
        /// skipped and Ensure refuses, until Shutdown clears it.
        /// </summary>
        private static string _dataFailure;
        /// <summary>
        /// This class merges item data only when some provider exists and FineDining is not taking
        /// over the merge.
        /// </summary>
        private static bool OwnsItemData =>
            _providers.Length > 0 && !_delegateItemData;
        internal static bool IsInstalled => _harmony != null;

        /// <summary>
        /// Checks the live AutoStackItems patch list and brings this class's patches on the
        /// EpicLoot prefix in line with it. With no prefixes at all it returns false; with no
        /// EpicLoot prefix it returns whether FineDining prefixes exist; both paths shut down an
        /// active install. Otherwise it returns true after installing or refreshing. With
        /// requireExpiry false, a missing FineDining entry guard or expiry bridge is tolerated,
        /// which is how BeforeReplacement and YieldItemDataOwnership call it.
        /// </summary>
        internal static bool Ensure(Patches patches, MethodInfo filter,
            bool requireExpiry = true)
        {
            // SingleOrDefault throws when an owner appears twice, so a duplicated prefix or
            // transpiler fails at these lookups.
            var epic = patches.Prefixes.SingleOrDefault(p => p.owner == EpicOwner);
            var fineEntry = patches.Prefixes.SingleOrDefault(p => p.owner == FineEntryOwner);
            var fineTranspiler = patches.Transpilers.SingleOrDefault(p => p.owner == FineOwner)
                ?.PatchMethod;
            // With no prefixes, FineDining's clock guard can't be present, so a FineDining
            // assembly that defines the clock type means that guard is missing.
            if (patches.Prefixes.Count == 0)
            {
                Require(fineTranspiler?.DeclaringType?
                    .Assembly.GetType("FineDining.ItemDropClockReadinessPatch") == null,
                    "missing FineDining clock guard");
                if (_prefix != null) Shutdown();
                return false;
            }
            // Binding FineDining first sets _fineClock, which the clock count below depends on.
            RefreshFineBinding(fineTranspiler);
            var fineClocks = patches.Prefixes.Where(patch =>
                _fineClock != null && patch.PatchMethod == _fineClock).ToArray();
            Require(fineClocks.Length == (_fineClock != null ? 1 : 0),
                "missing or duplicated FineDining clock guard");
            if (fineClocks.Length != 0) ValidateFineClock(fineClocks[0], patches);
            // Every prefix must be one of the recognized kinds; EpicLoot plus the entry guard plus
            // one clock guard, for example, must add up to exactly three prefixes.
            Require(patches.Prefixes.Count == (epic != null ? 1 : 0) +
                (fineEntry != null ? 1 : 0) + fineClocks.Length,
                "unrecognized AutoStackItems prefix");
            if (fineEntry != null) ValidateFineEntry(fineEntry);
            if (epic == null)
            {
                if (_prefix != null) Shutdown();
                return fineEntry != null || fineClocks.Length > 0;
            }
            // A failure recorded by BeforeReplacement blocks any further install or refresh until
            // Shutdown.
            Require(_dataFailure == null,
                _dataFailure ?? "ItemDataManager replacement guard failed");
            Require(!epic.wrapTryCatch, "EpicLoot prefix exception policy changed");
            // The FineDining entry guard is registered to run before EpicLoot; EpicLoot listing
            // the entry guard in its own before list would contradict that order.
            Require(fineEntry == null || !epic.before.Contains(FineEntryOwner),
                "EpicLoot conflicts with the FineDining entry order");
            var original = epic.PatchMethod;
            // Signature and argument-binding checks run only when not yet installed; later calls
            // confirm the same prefix through the _prefix comparison below.
            if (_prefix == null)
            {
                Require(original.DeclaringType?.FullName ==
                        "EpicLoot.MagicItemData+ItemDrop_AutoStackItems_Patch" &&
                    original.Name == "Prefix" && original.IsPrivate &&
                    HasSignature(original, typeof(bool), typeof(ItemDrop), typeof(bool)),
                    "EpicLoot replacement signature/access");
                var parameters = original.GetParameters();
                // BeforeReplacement and the inserted IL rely on parameter 0 being the ItemDrop
                // instance and parameter 1 being EpicLoot's run-original flag, which
                // BeforeReplacement reads as __1.
                Require(parameters[0].Name == "__instance" &&
                    parameters[1].Name == "__runOriginal",
                    "EpicLoot Harmony parameter binding");
                // HarmonyArgument attributes would rebind those parameters to other values, so
                // none may appear on the method, its type or any parameter.
                Require(!original.GetCustomAttributes(
                    typeof(HarmonyArgument), false).Any() &&
                    !original.DeclaringType.GetCustomAttributes(
                        typeof(HarmonyArgument), false).Any() &&
                    parameters.All(parameter => !parameter.GetCustomAttributes(
                        typeof(HarmonyArgument), false).Any()),
                    "EpicLoot argument remapping");
            }
            // Only prefixes and transpilers on AutoStackItems are inspected; any postfix,
            // finalizer or IL manipulator is refused.
            Require(patches.Postfixes.Count == 0 && patches.Finalizers.Count == 0 &&
                patches.ILManipulators.Count == 0, "uninspected AutoStackItems wrapper");
            var survivingTranspilers = new List<Patch>();
            // Feed Barrel's drop transpiler and FineDining's spoilage transpiler without an
            // exception wrapper are known; every other AutoStackItems transpiler is treated as an
            // item-data provider.
            foreach (var patch in patches.Transpilers)
            {
                if (patch.owner == DropOwner &&
                    patch.PatchMethod.DeclaringType == typeof(FeedBarrelDropProtection) &&
                    patch.PatchMethod.Name == "Transpiler") continue;
                if (patch.owner == FineOwner && patch.PatchMethod == fineTranspiler &&
                    !patch.wrapTryCatch) continue;
                survivingTranspilers.Add(patch);
            }
            FeedItemDataStackCompatibility.AddInventoryProviders(survivingTranspilers);
            // Foreign item-data transpilers next to a FineDining transpiler are accepted only when
            // FineDining offers its own ComposeItemData bridge.
            Require(survivingTranspilers.Count == 0 || fineTranspiler == null ||
                _fineDataCompose != null,
                "EpicLoot with ItemDataManager also needs a FineDining-side " +
                "compatibility update; its safety checks are retained");
            // The list counts as changed when its length differs or any patch at the same position
            // differs in SamePatch's fields; an unchanged list keeps the providers already bound.
            bool providersChanged =
                survivingTranspilers.Count != _dataPatches.Length ||
                survivingTranspilers.Where((patch, index) => index >= _dataPatches.Length ||
                    !SamePatch(patch, _dataPatches[index])).Any();
            var providers = providersChanged
                ? FeedItemDataStackCompatibility.Bind(survivingTranspilers)
                : _providers;
            var delegateItemData = _fineDataCompose != null;
            // An installing call needs FineDining's entry guard whenever FineDining's transpiler
            // is present.
            if (fineTranspiler != null && requireExpiry)
            {
                Require(fineEntry != null,
                    "FineDining expiry guard is not ready; update both mods and restart");
            }
            // Already installed: the prefix and filter must match the bound ones, and only the
            // provider list or merge ownership may change.
            if (_prefix != null)
            {
                Require(_prefix == original && _filter == filter,
                    "active EpicLoot route changed; restart to rebind");
                // Bumping _routeRevision and clearing _composed before re-patching makes an
                // in-flight BeforeReplacement refuse and makes ValidateInstalled re-check the
                // rebuilt body.
                if (providersChanged || _delegateItemData != delegateItemData)
                {
                    _providers = providers;
                    _dataPatches = survivingTranspilers.ToArray();
                    _composed = false;
                    _delegateItemData = delegateItemData;
                    _routeRevision++;
                    // When provider presence flips, the guard prefix is added or removed;
                    // otherwise patching with no new methods reapplies the existing patches. Each
                    // path rebuilds the method, so Transpiler runs again under the new
                    // OwnsItemData.
                    var enableData = providers.Length > 0;
                    if (enableData != _dataGuardInstalled)
                    {
                        _dataGuardInstalled = enableData;
                        if (enableData)
                        {
                            _harmony.Patch(original, prefix: new HarmonyMethod(DataEntryMethod)
                            {
                                priority = Priority.First
                            });
                        }
                        else _harmony.Unpatch(original, DataEntryMethod);
                    }
                    else _harmony.Patch(original);
                }
                ValidateInstalled(requireExpiry);
                return true;
            }
            // First install: fingerprint EpicLoot's prefix and helpers, and require that nothing
            // patches the helpers.
            var epicHelpers = ValidateEpicContract(original);
            foreach (var helper in epicHelpers) RequireUnpatched(helper);
            // The filter must be the Feed Barrel method whose call the transpiler splices in with
            // a fixed argument layout.
            Require(filter == typeof(FeedBarrelDropProtection).GetMethod(
                "FilterStackCandidate", Declared),
                "FLG candidate filter binding");
            // Reject any foreign prefix/postfix/finalizer around EpicLoot.
            ValidateCallbackPatches(Harmony.GetPatchInfo(original), false, false);
            // State is set before patching because Transpiler and ValidateInstalled read _filter,
            // _providers and OwnsItemData during the Patch call.
            _prefix = original;
            _filter = filter;
            _epicHelpers = epicHelpers;
            _providers = providers;
            _dataPatches = survivingTranspilers.ToArray();
            _delegateItemData = delegateItemData;
            _dataGuardInstalled = providers.Length > 0;
            try
            {
                // The transpiler has the lowest priority but is ordered before FineDining's bridge
                // transpiler, and the guard prefix runs ahead of other prefixes on the EpicLoot
                // prefix.
                _harmony = new Harmony(HarmonyId);
                _routeRevision++;
                _harmony.Patch(original, prefix: _dataGuardInstalled
                    ? new HarmonyMethod(DataEntryMethod) { priority = Priority.First }
                    : null, transpiler: new HarmonyMethod(TranspilerMethod)
                {
                    priority = Priority.Last,
                    before = new[] { FineBridgeOwner }
                });
                // Any failure while patching or validating unpatches everything and clears state
                // before the exception reaches the caller.
                ValidateInstalled(requireExpiry);
            }
            catch { Shutdown(); throw; }
            return true;
        }

        /// <summary>
        /// Prefix on the EpicLoot prefix. __runOriginal says whether the EpicLoot prefix itself
        /// will run, __1 is its second argument (AutoStackItems' run-original flag) and __result is
        /// its return value. It re-validates the whole route through Ensure before letting the
        /// rewritten body run.
        /// </summary>
        private static bool BeforeReplacement(bool __runOriginal, bool __1,
            ref bool __result)
        {
            // If either method is already being skipped, or a failure is recorded, the EpicLoot
            // prefix returns false as well, so AutoStackItems does not run.
            if (!__runOriginal || !__1 || _dataFailure != null)
            {
                __result = false;
                return false;
            }
            try
            {
                // Ensure may re-patch, and a changed revision means this call is running the
                // replaced body, so it is refused. A bound FineDining also needs its entry guard
                // present and the last validation to have covered its expiry bridge, plus its data
                // bridge when it owns the merge.
                var revision = _routeRevision;
                var current = Harmony.GetPatchInfo(OriginalTarget);
                Ensure(current, _filter, requireExpiry: false);
                if (revision != _routeRevision || (_fineOriginal != null && (
                    !current.Prefixes.Any(patch => patch.owner == FineEntryOwner &&
                        patch.PatchMethod == _fineEntry) ||
                    !_validatedExpiry || (_delegateItemData && _providers.Length > 0 &&
                        !_validatedFineData))))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // The base exception's message is kept and later calls stop at the first check; a
                // failure while logging is swallowed so the skip still happens.
                _dataFailure = exception.GetBaseException().Message;
                try
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("EpicLoot ItemDataManager ground " +
                        "stacking paused before item changes. " + _dataFailure);
                }
                catch (Exception) { }
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Called from the inserted IL with the receiving drop (argument 0) and the candidate
        /// local; false makes the inserted brfalse skip the stack-write path.
        /// </summary>
        private static bool ComposeItemData(ItemDrop receiver, ItemDrop candidate)
        {
            return _dataFailure == null && OwnsItemData &&
                FeedItemDataStackCompatibility.TryCompose(receiver, candidate, _providers);
        }

        /// <summary>
        /// Compares the fields that decide how Harmony applies a patch; any difference counts as a
        /// provider change.
        /// </summary>
        private static bool SamePatch(Patch left, Patch right)
        {
            return left.index == right.index && left.owner == right.owner &&
                left.PatchMethod == right.PatchMethod &&
                left.priority == right.priority &&
                left.wrapTryCatch == right.wrapTryCatch &&
                left.before.SequenceEqual(right.before) &&
                left.after.SequenceEqual(right.after);
        }

        /// <summary>
        /// Used when FineDining takes over item-data merging: its data bridge and entry guard must
        /// already be in place, then Ensure sees _fineDataCompose, switches delegation and
        /// re-patches so this class's data guard is left out.
        /// </summary>
        internal static void YieldItemDataOwnership()
        {
            if (_prefix == null) return;
            var info = Harmony.GetPatchInfo(OriginalTarget);
            var fine = info.Transpilers.SingleOrDefault(patch =>
                patch.owner == FineOwner)?.PatchMethod;
            RefreshFineBinding(fine);
            Require(_fineDataCompose != null && info.Prefixes.Any(patch =>
                patch.owner == FineEntryOwner && patch.PatchMethod == _fineEntry),
                "FineDining must install its entry guard before taking ItemDataManager ownership");
            Ensure(info, _filter, requireExpiry: false);
        }

        /// <summary>
        /// Binds FineDining's bridge methods from its spoilage transpiler; the already bound method
        /// returns at once. Otherwise every binding and _composed are cleared first, and
        /// _fineOriginal is assigned last, so a throw midway leaves it null and the next call binds
        /// from scratch.
        /// </summary>
        private static void RefreshFineBinding(MethodInfo fine)
        {
            if (_fineOriginal == fine) return;
            _composed = false;
            _fineOriginal = _fineTranspiler = _fineEntry = _fineClock =
                _compose = _fineDataCompose = _fineDataActive = null;
            _fineDataIsActive = null;
            if (fine == null) return;
            Require(fine.DeclaringType?.FullName ==
                    "FineDining.ItemDropAutoStackSpoilagePatch" &&
                fine.Name == "Transpiler" && HasSignature(fine,
                    typeof(IEnumerable<CodeInstruction>),
                    typeof(IEnumerable<CodeInstruction>)),
                "FineDining original stack patch");
            var bridge = fine.DeclaringType.Assembly
                .GetType("FineDining.EpicLootStackCompatibility");
            Require(bridge != null,
                "FineDining must provide its own EpicLoot expiry bridge; update both mods");
            _fineTranspiler = Method(bridge, "Transpiler",
                typeof(IEnumerable<CodeInstruction>),
                typeof(IEnumerable<CodeInstruction>));
            _fineEntry = Method(bridge, "BeforeAutoStack", typeof(bool),
                typeof(bool));
            Require(_fineEntry.GetParameters()[0].Name == "__runOriginal",
                "FineDining entry binding");
            // The item-data bridge is optional; when present its compose method must be private
            // and its activity getter internal, and the getter becomes a delegate for
            // ValidateInstalled.
            if (bridge.GetMethod("ComposeItemData", Declared) != null)
            {
                _fineDataCompose = Method(bridge, "ComposeItemData",
                    typeof(bool), typeof(ItemDrop), typeof(ItemDrop));
                _fineDataActive = Method(bridge, "get_ItemDataMergeActive",
                    typeof(bool));
                Require(_fineDataCompose.IsPrivate && _fineDataActive.IsAssembly,
                    "FineDining data bridge access");
                _fineDataIsActive = (Func<bool>)Delegate.CreateDelegate(
                    typeof(Func<bool>), _fineDataActive);
            }
            // The clock guard type is optional as well; when present its prefix must bind its
            // single parameter as __instance with no remapping.
            var fineClockOwner = fine.DeclaringType.Assembly
                .GetType("FineDining.ItemDropClockReadinessPatch");
            if (fineClockOwner != null)
            {
                _fineClock = Method(fineClockOwner, "Prefix", typeof(bool),
                    typeof(ItemDrop));
                Require(_fineClock.IsAssembly &&
                    _fineClock.GetParameters()[0].Name == "__instance" &&
                    !_fineClock.GetCustomAttributes(typeof(HarmonyArgument), false).Any() &&
                    !fineClockOwner.GetCustomAttributes(typeof(HarmonyArgument), false).Any() &&
                    !_fineClock.GetParameters()[0].GetCustomAttributes(
                        typeof(HarmonyArgument), false).Any(),
                    "FineDining clock guard binding");
            }
            // The expiry callback is required: static, internal, void, taking receiver and
            // candidate drops. throwOnError makes a missing DecayRuntime type throw instead of
            // returning null.
            _compose = fine.DeclaringType.Assembly.GetType(
                "FineDining.DecayRuntime", throwOnError: true).GetMethod(
                    "ComposeGroundStackExpiry", Declared,
                    null, new[] { typeof(ItemDrop), typeof(ItemDrop) }, null);
            Require(_compose != null && _compose.IsStatic && _compose.IsAssembly &&
                _compose.ReturnType == typeof(void) && !_compose.ContainsGenericParameters,
                "FineDining expiry callback");
            _fineOriginal = fine;
        }

        /// <summary>
        /// The entry guard must match exactly: the bound method, no exception wrapper, first
        /// priority, ordered before EpicLoot only, and itself unpatched.
        /// </summary>
        private static void ValidateFineEntry(Patch entry)
        {
            Require(_fineEntry != null && entry.PatchMethod == _fineEntry &&
                !entry.wrapTryCatch && entry.before.SequenceEqual(new[] { EpicOwner }) &&
                entry.after.Length == 0 && entry.priority == Priority.First,
                "FineDining entry guard/order changed");
            RequireUnpatched(_fineEntry);
        }

        /// <summary>
        /// Checks the clock guard's registration, then requires Harmony's own sort of the current
        /// prefixes to put it first, ahead of the entry guard and EpicLoot.
        /// </summary>
        private static void ValidateFineClock(Patch clock, Patches patches)
        {
            Require(clock.owner == FineOwner && !clock.wrapTryCatch &&
                clock.priority == Priority.First &&
                clock.before.SequenceEqual(new[] { FineEntryOwner, EpicOwner }) &&
                clock.after.Length == 0, "FineDining clock guard/order changed");
            RequireUnpatched(_fineClock);
            var sorted = PatchProcessor.GetSortedPatchMethods(
                AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"),
                patches.Prefixes.ToArray());
            Require(sorted.FirstOrDefault() == _fineClock,
                "FineDining clock guard must precede replacement work");
        }

        /// <summary>
        /// Requires the prefix to be nested in EpicLoot.MagicItemData, then fingerprints it and its
        /// StacksWith and RawOf helpers against the stored values. Returns both helpers so callers
        /// can require them unpatched.
        /// </summary>
        internal static MethodInfo[] ValidateEpicContract(MethodInfo prefix)
        {
            Require(HasSignature(prefix, typeof(bool), typeof(ItemDrop), typeof(bool)),
                "EpicLoot prefix signature");
            var owner = prefix.DeclaringType?.DeclaringType ?? throw new InvalidOperationException(
                "EpicLoot prefix owner missing.");
            Require(owner.FullName == "EpicLoot.MagicItemData", "EpicLoot data owner");
            var stacksWith = Method(owner, "StacksWith", typeof(bool),
                typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData));
            var raw = Method(owner, "RawOf", typeof(string), typeof(ItemDrop.ItemData));
            Require(stacksWith.IsAssembly && raw.IsPublic, "EpicLoot helper access");
            Match(prefix, PrefixContract);
            Match(stacksWith, StacksContract);
            Match(raw, RawContract);
            return new[] { stacksWith, raw };
        }

        /// <summary>
        /// Runs on every rebuild of the EpicLoot prefix. It splices the Feed Barrel filter right
        /// after the GetComponent&lt;ItemDrop&gt; lookup and, when this class owns item data, a
        /// ComposeItemData guard before the stack write; ValidateInstalled later finds both at the
        /// same offsets.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Any rebuild invalidates the cached validation.
            _composed = false;
            var code = instructions.ToList();
            // Never reshape an unfamiliar or already-changed body.  Any mismatch
            // leaves EpicLoot/FineDining behavior intact.
            try
            {
                // Fingerprint also throws on exception blocks or unresolved labels, which likewise
                // leaves the body unchanged.
                if (Fingerprint(code) != PrefixContract || _filter == null) return code;
            }
            catch (Exception) { return code; }
            // First GetComponent<ItemDrop> call; the instruction after it gives the local that
            // holds the candidate drop.
            int candidateLookup = code.FindIndex(IsCandidateLookup);
            if (OwnsItemData)
            {
                // The guard goes seven instructions before the first m_stack store, and the
                // instruction just before that point must be a branch whose target becomes the
                // guard's skip target. A store at 40, for example, puts the guard at 33 and
                // requires a branch at 32.
                int stackWrite = code.FindIndex(instruction =>
                    instruction.opcode == OpCodes.Stfld &&
                    instruction.operand is FieldInfo field &&
                    field.DeclaringType == typeof(ItemDrop.ItemData) &&
                    field.Name == "m_stack");
                int originalStoreFrom = stackWrite - 7;
                Label? dataGuardTarget = null;
                Require(originalStoreFrom > candidateLookup && code[originalStoreFrom - 1].Branches(
                    out dataGuardTarget) && dataGuardTarget.HasValue,
                    "ItemDataManager merge insertion point");
                // The old labels move onto the inserted ldarg.0, so jumps to the old start now
                // pass through the guard first.
                var guardedStart = new CodeInstruction(OpCodes.Ldarg_0);
                guardedStart.labels.AddRange(code[originalStoreFrom].labels);
                code[originalStoreFrom].labels.Clear();
                // Loads the receiver and the candidate, calls ComposeItemData, and on false jumps
                // where the preceding branch jumps.
                code.InsertRange(originalStoreFrom, new[]
                {
                    guardedStart,
                    new CodeInstruction(OpCodes.Ldloc, LocalIndex(code[candidateLookup + 1])),
                    new CodeInstruction(OpCodes.Call, DataComposeMethod),
                    new CodeInstruction(OpCodes.Brfalse, dataGuardTarget.Value)
                });
            }
            // Passes the looked-up component and argument 0 to the filter, whose result takes the
            // component's place. It is inserted last because it shifts every later index, which
            // the guard insertion above had already used.
            code.InsertRange(candidateLookup + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, _filter)
            });
            return code;
        }

        /// <summary>
        /// Checks patches on the EpicLoot prefix itself. requireOwn demands this class's
        /// transpiler, plus the guard prefix when installed; requireExpiry demands FineDining's
        /// bridge transpiler when FineDining is bound. Returns whether that bridge transpiler is
        /// present.
        /// </summary>
        private static bool ValidateCallbackPatches(Patches info, bool requireOwn,
            bool requireExpiry)
        {
            // No patch info is acceptable only when this class's patches aren't required and no
            // expiry bridge is needed.
            if (info == null)
            {
                Require(!requireOwn && (!requireExpiry || _fineOriginal == null),
                    "missing EpicLoot replacement hooks");
                return false;
            }
            // The only allowed prefix is BeforeReplacement with its exact registration, and only
            // when installed with providers.
            var expectedPrefix = requireOwn && _dataGuardInstalled ? 1 : 0;
            Require(info.Prefixes.Count == expectedPrefix && info.Prefixes.All(patch =>
                    patch.owner == HarmonyId && patch.PatchMethod == DataEntryMethod &&
                    !patch.wrapTryCatch && patch.priority == Priority.First &&
                    patch.before.Length == 0 && patch.after.Length == 0) &&
                info.Postfixes.Count == 0 && info.Finalizers.Count == 0 &&
                info.ILManipulators.Count == 0, "uninspected EpicLoot replacement wrapper");
            // Each transpiler must be this class's (ordered before the bridge) or FineDining's
            // bridge (ordered after it); anything else throws.
            int ownBridge = 0, expiryBridge = 0;
            foreach (var transpiler in info.Transpilers)
            {
                Require(!transpiler.wrapTryCatch,
                    "replacement transpiler exception policy changed");
                if (transpiler.owner == HarmonyId &&
                    transpiler.PatchMethod == TranspilerMethod &&
                    transpiler.before.Contains(FineBridgeOwner))
                {
                    ownBridge++;
                    continue;
                }
                if (_fineTranspiler != null && transpiler.owner == FineBridgeOwner &&
                    transpiler.PatchMethod == _fineTranspiler &&
                    transpiler.after.Contains(HarmonyId))
                {
                    expiryBridge++;
                    continue;
                }
                throw new InvalidOperationException(
                    "Unsupported EpicLoot Feed Barrel contract: uninspected " +
                    "replacement transpiler");
            }
            Require(ownBridge == (requireOwn ? 1 : 0) &&
                expiryBridge <= 1, "missing or duplicated replacement guard");
            if (requireExpiry && _fineOriginal != null)
            {
                Require(expiryBridge == 1, "FineDining expiry bridge is not ready");
            }
            // FineDining's bound methods shape the checked body, so none may carry patches of its
            // own.
            if (_fineOriginal != null)
            {
                RequireUnpatched(_fineTranspiler);
                RequireUnpatched(_compose);
                if (_fineDataCompose != null)
                {
                    RequireUnpatched(_fineDataCompose);
                    RequireUnpatched(_fineDataActive);
                }
            }
            return expiryBridge == 1;
        }

        /// <summary>
        /// Proves the live body is the EpicLoot original plus only the known insertions. It removes
        /// the filter call, this class's data guard, FineDining's expiry call and FineDining's data
        /// guard at fixed offsets, then requires the rest to fingerprint as PrefixContract. A pass
        /// is cached per expiry and data-bridge state.
        /// </summary>
        private static void ValidateInstalled(bool requireExpiry)
        {
            bool expiryReady = ValidateCallbackPatches(Harmony.GetPatchInfo(_prefix),
                true, requireExpiry);
            foreach (var helper in _epicHelpers) RequireUnpatched(helper);
            FeedItemDataStackCompatibility.Validate(_providers);
            if (_dataGuardInstalled) RequireUnpatched(DataEntryMethod);
            if (OwnsItemData) RequireUnpatched(DataComposeMethod);
            // FineDining merging item data while this class still owns the merge would merge
            // twice.
            bool fineDataReady = _fineDataIsActive?.Invoke() == true;
            Require(!fineDataReady || _delegateItemData,
                "duplicate ItemDataManager merge owners");
            // With providers delegated, an installing call needs both FineDining bridges active.
            Require(_providers.Length == 0 || !_delegateItemData ||
                !requireExpiry || (fineDataReady && expiryReady),
                "FineDining ItemDataManager bridge is not ready");
            if (_composed && _validatedExpiry == expiryReady &&
                _validatedFineData == fineDataReady) return;
            // Current instructions include every transpiler's changes, so the removals below work
            // on the composed body.
            var code = PatchProcessor.GetCurrentInstructions(_prefix);
            int candidateLookup = code.FindIndex(IsCandidateLookup);
            // The filter call must appear exactly once, directly after the lookup and preceded by
            // ldarg.0.
            Require(candidateLookup >= 0 && code.Count(instruction =>
                instruction.Calls(_filter)) == 1 &&
                code[candidateLookup + 1].opcode == OpCodes.Ldarg_0 &&
                code[candidateLookup + 2].Calls(_filter),
                "EpicLoot candidate guard absent or moved");
            // No label or exception block may point into the removed pair, or removing it would
            // change control flow.
            RequireNoEntry(code[candidateLookup + 1]);
            RequireNoEntry(code[candidateLookup + 2]);
            code.RemoveRange(candidateLookup + 1, 2);
            if (OwnsItemData)
            {
                int dataCompose = code.FindIndex(instruction => instruction.Calls(DataComposeMethod));
                int dataWrite = code.FindIndex(instruction =>
                    instruction.opcode == OpCodes.Stfld && instruction.operand is FieldInfo field &&
                    field.DeclaringType == typeof(ItemDrop.ItemData) && field.Name == "m_stack");
                // Four inserted instructions before the original seven-instruction gap put ldarg.0
                // eleven and the call nine before the m_stack store. This guard may not coexist
                // with FineDining's expiry call, and its brfalse must share the target of the
                // branch just before it.
                Require(!expiryReady && dataCompose >= 3 && dataCompose == dataWrite - 9 && code.Count(
                    instruction => instruction.Calls(DataComposeMethod)) == 1 &&
                    code[dataCompose - 2].opcode == OpCodes.Ldarg_0 &&
                    code[dataCompose - 1].IsLdloc() &&
                    LocalIndex(code[dataCompose - 1]) == LocalIndex(code[candidateLookup + 1]) &&
                    code[dataCompose + 1].opcode == OpCodes.Brfalse &&
                    code[dataCompose - 3].Branches(out Label? dataTarget) &&
                    dataTarget.HasValue && Equals(code[dataCompose + 1].operand, dataTarget.Value),
                    "ItemDataManager guard missing, duplicated or moved");
                RequireNoEntry(code[dataCompose - 1]);
                RequireNoEntry(code[dataCompose]);
                RequireNoEntry(code[dataCompose + 1]);
                Require(code[dataCompose - 2].blocks.Count == 0,
                    "ItemDataManager guard exception entry");
                // Labels on the removed ldarg.0 move to the instruction after the guard, so jumps
                // keep landing where they did before the insertion.
                code[dataCompose + 2].labels.AddRange(code[dataCompose - 2].labels);
                code.RemoveRange(dataCompose - 2, 4);
            }
            if (expiryReady)
            {
                // FineDining's void expiry call takes the receiver and candidate and sits eight
                // before the m_stack store; removing its three instructions leaves the stack
                // balanced.
                int compose = code.FindIndex(instruction => instruction.Calls(_compose));
                int write = code.FindIndex(instruction => instruction.opcode == OpCodes.Stfld &&
                    instruction.operand is FieldInfo field &&
                    field.DeclaringType == typeof(ItemDrop.ItemData) && field.Name == "m_stack");
                Require(compose >= 2 && code.Count(instruction => instruction.Calls(_compose)) == 1 &&
                    compose == write - 8 && code[compose - 2].opcode == OpCodes.Ldarg_0 &&
                    code[compose - 1].IsLdloc() && LocalIndex(code[compose - 1]) == LocalIndex(code[candidateLookup + 1]),
                    "FineDining expiry missing, duplicated or misplaced");
                RequireNoEntry(code[compose - 1]);
                RequireNoEntry(code[compose]);
                Require(code[compose - 2].blocks.Count == 0, "FineDining expiry exception entry");
                // Preserve any popped branch-target label by moving it to the
                // value-preserving load after the callback.
                code[compose + 1].labels.AddRange(code[compose - 2].labels);
                code.RemoveRange(compose - 2, 3);
            }
            if (fineDataReady)
            {
                // FineDining's data guard is checked and removed at the same offsets as this
                // class's own guard.
                int dataCompose = code.FindIndex(instruction =>
                    instruction.Calls(_fineDataCompose));
                int dataWrite = code.FindIndex(instruction =>
                    instruction.opcode == OpCodes.Stfld &&
                    instruction.operand is FieldInfo field &&
                    field.DeclaringType == typeof(ItemDrop.ItemData) &&
                    field.Name == "m_stack");
                Require(dataCompose >= 3 && dataCompose == dataWrite - 9 &&
                    code.Count(instruction => instruction.Calls(_fineDataCompose)) == 1 &&
                    code[dataCompose - 2].opcode == OpCodes.Ldarg_0 &&
                    code[dataCompose - 1].IsLdloc() &&
                    LocalIndex(code[dataCompose - 1]) == LocalIndex(code[candidateLookup + 1]) &&
                    code[dataCompose + 1].opcode == OpCodes.Brfalse &&
                    code[dataCompose - 3].Branches(out Label? target) &&
                    target.HasValue && Equals(code[dataCompose + 1].operand, target.Value),
                    "FineDining ItemDataManager guard missing, duplicated or moved");
                RequireNoEntry(code[dataCompose - 1]);
                RequireNoEntry(code[dataCompose]);
                RequireNoEntry(code[dataCompose + 1]);
                Require(code[dataCompose - 2].blocks.Count == 0,
                    "FineDining ItemDataManager exception entry");
                code[dataCompose + 2].labels.AddRange(code[dataCompose - 2].labels);
                code.RemoveRange(dataCompose - 2, 4);
            }
            // Once every known insertion is removed, what remains must be exactly the
            // fingerprinted EpicLoot body.
            Require(Fingerprint(code) == PrefixContract, "EpicLoot composed replacement flow changed");
            _composed = true;
            _validatedExpiry = expiryReady;
            _validatedFineData = fineDataReady;
        }

        /// <summary>
        /// Removes every patch under HarmonyId and resets state; the revision bump makes a
        /// BeforeReplacement call in progress refuse. When nothing is installed it only resets the
        /// fields.
        /// </summary>
        internal static void Shutdown()
        {
            if (_harmony != null)
            {
                _routeRevision++;
                _harmony.UnpatchSelf();
            }
            _harmony = null;
            _prefix = _filter = _fineOriginal = _fineTranspiler = _fineEntry = _fineClock = _compose = _fineDataCompose =
                _fineDataActive = null;
            _fineDataIsActive = null;
            _epicHelpers = Array.Empty<MethodInfo>();
            _composed = false;
            _providers = Array.Empty<FeedItemDataStackCompatibility.Provider>();
            _dataPatches = Array.Empty<Patch>();
            _dataGuardInstalled = false;
            _delegateItemData = false;
            _dataFailure = null;
            _validatedFineData = false;
        }

        /// <summary>
        /// Matches a call to Component.GetComponent&lt;ItemDrop&gt;() by declaring type, name and
        /// generic argument.
        /// </summary>
        private static bool IsCandidateLookup(CodeInstruction instruction)
        {
            return instruction.operand is MethodInfo method && (instruction.opcode == OpCodes.Call ||
                instruction.opcode == OpCodes.Callvirt) && method.DeclaringType == typeof(Component) &&
                method.Name == "GetComponent" && method.IsGenericMethod &&
                method.GetGenericArguments().SequenceEqual(new[] { typeof(ItemDrop) });
        }

        /// <summary>
        /// Takes the local index from the short ldloc/stloc forms, or from an operand that is a
        /// LocalVariableInfo or a number, so different encodings of the same local compare equal.
        /// </summary>
        private static int LocalIndex(CodeInstruction instruction)
        {
            if (instruction.opcode == OpCodes.Stloc_0 || instruction.opcode == OpCodes.Ldloc_0) return 0;
            if (instruction.opcode == OpCodes.Stloc_1 || instruction.opcode == OpCodes.Ldloc_1) return 1;
            if (instruction.opcode == OpCodes.Stloc_2 || instruction.opcode == OpCodes.Ldloc_2) return 2;
            if (instruction.opcode == OpCodes.Stloc_3 || instruction.opcode == OpCodes.Ldloc_3) return 3;
            return instruction.operand is LocalVariableInfo local
                ? local.LocalIndex
                : Convert.ToInt32(instruction.operand,
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires static, the exact return and parameter types, no open generics and an IL body.
        /// </summary>
        private static bool HasSignature(MethodInfo method, Type result, params Type[] args)
        {
            return method.IsStatic && method.ReturnType == result &&
                !method.ContainsGenericParameters && method.GetMethodBody() != null &&
                method.GetParameters().Select(parameter => parameter.ParameterType)
                    .SequenceEqual(args);
        }

        /// <summary>
        /// Finds a declared method by exact parameter types and requires it to pass HasSignature.
        /// </summary>
        private static MethodInfo Method(Type type, string name, Type result, params Type[] args)
        {
            var method = type.GetMethod(name, Declared, null, args, null);
            Require(method != null && HasSignature(method, result, args),
                type.FullName + "." + name + " signature");
            return method;
        }

        /// <summary>
        /// Requires that Harmony lists no owner patching the method.
        /// </summary>
        private static void RequireUnpatched(MethodInfo method)
        {
            var info = Harmony.GetPatchInfo(method);
            Require(info == null || !info.Owners.Any(), "uninspected patch on " +
                method.DeclaringType?.FullName + "." + method.Name);
        }

        private static void RequireNoEntry(CodeInstruction instruction)
        {
            Require(instruction.labels.Count == 0 && instruction.blocks.Count == 0,
                "branch/exception entry inside replacement guard");
        }

        /// <summary>
        /// Compares the fingerprint of the method's unpatched IL with the expected value.
        /// </summary>
        private static void Match(MethodInfo method, string expected)
        {
            Require(Fingerprint(PatchProcessor.GetOriginalInstructions(method)) == expected,
                "unrecognized relevant method body " + method.DeclaringType?.FullName +
                "." + method.Name);
        }

        private static void Require(bool condition, string reason)
        {
            if (!condition)
            {
                throw new InvalidOperationException(
                    "Unsupported EpicLoot Feed Barrel contract: " + reason);
            }
        }

        /// <summary>
        /// Builds a normalized text of the instructions and returns its SHA-256 as uppercase hex
        /// without separators. Branch targets become ordinals of non-Nop instructions, locals
        /// become indexes and members become type-qualified signatures, so encodings that differ
        /// only in these details hash the same.
        /// </summary>
        internal static string Fingerprint(List<CodeInstruction> code)
        {
            Require(code.All(instruction => instruction.blocks.Count == 0),
                "exception flow in relevant method");
            // Segmentation hints are outside the inspected contract, so ignore
            // Nops in both position indexes and the emitted fingerprint text.
            var ordinal = new int[code.Count + 1];
            // ordinal[i] counts the non-Nop instructions before i; for ldarg.0, nop, brfalse, ret
            // the ordinals are 0, 1, 1, 2, so a label on the nop and one on brfalse both print as
            // @1.
            int real = 0;
            for (int index = 0; index < code.Count; index++)
            {
                ordinal[index] = real;
                if (code[index].opcode != OpCodes.Nop) real++;
            }
            ordinal[code.Count] = real;
            int OrdinalOf(Label label)
            {
                int index = code.FindIndex(instruction => instruction.labels.Contains(label));
                Require(index >= 0, "unresolved branch target");
                return ordinal[index];
            }
            string OperandText(object value)
            {
                // A label prints as @ plus its target's ordinal, and a switch table as a
                // comma-separated list of these.
                if (value is Label label) return "@" + OrdinalOf(label);
                if (value is Label[] labels) return string.Join(",",
                    labels.Select(branchLabel => "@" + OrdinalOf(branchLabel)));
                if (value is LocalVariableInfo local) return local.LocalIndex.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                // A method prints as its declaring type, name, generic arguments, parameter types
                // and return type.
                if (value is MethodBase method)
                {
                    return TypeText(method.DeclaringType) + "::" + method.Name +
                        (method is MethodInfo generic && generic.IsGenericMethod
                            ? "<" + string.Join(",", generic.GetGenericArguments().Select(TypeText)) + ">"
                            : "") +
                        "(" + string.Join(",", method.GetParameters()
                        .Select(parameter => TypeText(parameter.ParameterType))) + ")" +
                        (method is MethodInfo returned ? ":" + TypeText(returned.ReturnType) : "");
                }
                if (value is FieldInfo field) return TypeText(field.DeclaringType) + "::" + field.Name +
                    ":" + TypeText(field.FieldType);
                return value is Type type ? TypeText(type) : Convert.ToString(value,
                    System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            var text = new StringBuilder();
            foreach (var instruction in code)
            {
                if (instruction.opcode == OpCodes.Nop) continue;
                string op = instruction.opcode.Name, operand = OperandText(instruction.operand);
                if (instruction.IsLdloc() || instruction.IsStloc())
                {
                    // Short/long local opcodes are equivalent; SDK may rewrite.
                    op = instruction.IsLdloc() ? "ldloc" : "stloc";
                    operand = LocalIndex(instruction).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (op.EndsWith(".s", StringComparison.Ordinal))
                {
                    // Short/range numeric opcodes are the same operation.
                    op = op.Substring(0, op.Length - 2);
                }
                // One line per instruction, such as "ldloc 2" for both ldloc.2 and ldloc.s 2, or
                // "ldc.i4 10" for ldc.i4.s 10.
                text.Append(op).Append(' ').Append(operand).Append('\n');
            }
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())))
                    .Replace("-", "");
            }
        }

        /// <summary>
        /// Generic parameters print as ! plus their position, and closed generics as the
        /// definition's full name with their arguments, e.g. List&lt;int&gt; as
        /// System.Collections.Generic.List`1&lt;System.Int32&gt;; a null FullName falls back to
        /// Name.
        /// </summary>
        internal static string TypeText(Type type)
        {
            if (type.IsGenericParameter) return "!" + type.GenericParameterPosition;
            if (!type.IsGenericType) return type.FullName ?? type.Name;
            return type.GetGenericTypeDefinition().FullName + "<" +
                string.Join(",", type.GetGenericArguments().Select(TypeText)) + ">";
        }
    }
}
