/*
 * Observes the taming-orb flow by hooking a fixed list of mod and game methods plus the outgoing
 * routed-RPC call with Harmony, and turns each relevant call into facts for the diagnostics
 * controller. Initialize resolves the server-peer getter and runs Discover with hooks off, which
 * only checks signatures and builds a coverage list; StartObserving reruns Discover with hooks
 * installed, and StopObserving removes every patch under this Harmony id. Each hooked call flows
 * through a prefix, postfix or finalizer into Observe, which filters with Relevant, asks Prepare
 * whether recording may proceed, and then builds facts through Summarize or the controller's
 * ReadPackage. Describe and ReadRuntimeState read the gathered lists and static dictionaries for
 * the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using FeedLikeGrandma;
using UnityEngine;

namespace FeedLikeGrandma.OrbDiagnostics {
/// <summary>
/// Holds lists that Discover rebuilds on every run, so their contents always reflect the most
/// recent discovery pass.
/// </summary>
internal sealed class PassiveTrace : IDisposable {
    /// <summary>
    /// Every patch is made under the controller's Harmony id, which StopObserving relies on to
    /// remove them all in one call.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(OrbDiagnosticsController.HarmonyId);
    private readonly List<MethodInfo> _targets = new List<MethodInfo>();
    private readonly List<string> _coverage = new List<string>();
    /// <summary>
    /// Static dictionary fields that Discover confirmed, later read by ReadRuntimeState.
    /// </summary>
    private readonly List<FieldInfo> _stateFields = new List<FieldInfo>();
    private Func<ZRoutedRpc, long> _serverPeer;
    private Assembly _flgAssembly;
    private MethodInfo _outgoing;
    /// <summary>
    /// Switches Discover between only checking signatures and actually patching, and marks whether
    /// tracing is on.
    /// </summary>
    private bool _installHooks;

    /// <summary>
    /// Must run before Discover, because Discover checks _serverPeer to decide whether to record
    /// the identity gap.
    /// </summary>
    internal void Initialize() {
        MethodInfo peer = typeof(ZRoutedRpc).GetMethod(
            "GetServerPeerID",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);
        if (peer != null && peer.ReturnType == typeof(long)) {
            try {
                // Binds the non-public instance getter as an open-instance delegate, so the
                // ZRoutedRpc instance is passed as the first argument on each call.
                _serverPeer = (Func<ZRoutedRpc, long>)Delegate.CreateDelegate(
                    typeof(Func<ZRoutedRpc, long>),
                    peer);
            } catch {
                // A binding failure leaves the getter absent; sender classification then reports
                // "uninspected" instead of throwing.
                _serverPeer = null;
            }
        }

        Discover();
    }
    /// <summary>
    /// Calling this twice does nothing the second time; after StopObserving the flag is false
    /// again, so a later call patches afresh.
    /// </summary>
    internal void StartObserving() {
        if (_installHooks) {
            return;
        }

        _installHooks = true;
        Discover();
    }
    /// <summary>
    /// Each Add call checks one method against an exact return type and parameter list, so any
    /// signature change shows up as a coverage entry rather than a bad patch.
    /// </summary>
    private void Discover() {
        _coverage.Clear();
        if (_serverPeer == null) {
            _coverage.Add("Server peer identity uninspected: getter unavailable; response source cannot be classified.");
        }

        _targets.Clear();
        _stateFields.Clear();
        // The mod's assembly is captured here because Add uses it to decide whether a target
        // should be static.
        _flgAssembly = typeof(TamingOrbSystem).Assembly;
        Type owner = typeof(TamingOrbSystem);

        Add(owner, "TryHandleTameableUseItem", typeof(bool), typeof(Tameable), typeof(Humanoid), typeof(ItemDrop.ItemData));
        foreach (string name in new[] { "TryHandlePlayerUseItem", "TryHandlePendingOrb", "TryRelease" }) {
            Add(owner, name, typeof(bool), typeof(Player), typeof(ItemDrop.ItemData));
        }
        Add(owner, "TryCapture", typeof(bool), typeof(Player), typeof(Character), typeof(ItemDrop.ItemData));
        Add(owner, "BeginNetworkCapture", typeof(bool),
            typeof(Player), typeof(ItemDrop.ItemData), typeof(ZDOID), typeof(string), typeof(float));
        // Nested resolves private nested types; if one is missing, Add sees a null parameter type
        // and records the method as unavailable.
        Add(owner, "BeginNetworkRelease", typeof(bool), typeof(Player), typeof(ItemDrop.ItemData),
            Nested(owner, "CapturedTamePayload"), typeof(string), typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(float));
        Add(owner, "ResolveOrbItem", typeof(bool),
            typeof(string), typeof(string), typeof(bool), typeof(string));
        foreach (string name in new[] {
            "ReceiveCapturePreparedOnClient", "ReceiveCaptureResultOnClient", "ReceiveReleaseApprovalOnClient",
            "ReceiveReleaseResultOnClient", "ReceiveOrbRecoveryOnClient",
            "ReceiveCapturePrepareOnOwner", "ReceiveCaptureCommitOnOwner"
        }) {
            Add(owner, name, typeof(void), typeof(long), typeof(ZPackage));
        }

        Add(owner, "FinishCaptureClientFailure", typeof(void), Nested(owner, "ClientCaptureTransaction"), typeof(string));
        Add(owner, "FinishReleaseClient", typeof(void), Nested(owner, "ClientReleaseTransaction"), typeof(bool), typeof(string));
        // A field is kept only if it is static, non-public and implements IDictionary, which is
        // how ReadRuntimeState later enumerates it without knowing its generic types.
        foreach (string fieldName in new[] { "ClientCaptureTransactions", "ClientReleaseTransactions", "OrbRecoveryRequests" }) {
            FieldInfo field = owner.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field != null && typeof(IDictionary).IsAssignableFrom(field.FieldType)) {
                _stateFields.Add(field);
            } else {
                _coverage.Add("Uninspected runtime dictionary: " + fieldName);
            }
        }
        Add(typeof(FeedLocalization), "Message", typeof(void), typeof(Player), typeof(string), typeof(object[]));
        Add(typeof(Player), "UseHotbarItem", typeof(void), typeof(int));
        Add(typeof(Humanoid), "UseItem", typeof(void), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool));
        Add(typeof(Tameable), "UseItem", typeof(bool), typeof(Humanoid), typeof(ItemDrop.ItemData));

        // The public overload with an object[] of arguments is the only one hooked, and it is kept
        // apart from _targets, so Describe lists no patch metadata for it.
        _outgoing = typeof(ZRoutedRpc).GetMethod(
            "InvokeRoutedRPC",
            new[] { typeof(long), typeof(string), typeof(object[]) });
        if (_outgoing == null) {
            _coverage.Add("Outgoing RPC observation unavailable: signature mismatch.");
        } else {
            try {
                if (_installHooks) {
                    _harmony.Patch(_outgoing, Hook("OutgoingPrefix", 800),
                        Hook("OutgoingPostfix"), null, Hook("OutgoingFinalizer"));
                }
                // The text describes the filter applied later in the outgoing hooks; discovery
                // itself does not filter anything.
                _coverage.Add((_installHooks ? "Observed: " : "Available (trace off): ") +
                    "ZRoutedRpc.InvokeRoutedRPC(long,string,object[]) filtered to FLG_Orb*");
            } catch (Exception ex) {
                _coverage.Add("Outgoing RPC hook failed: " + ex.GetType().Name);
            }
        }
    }
    private static Type Nested(Type owner, string name)
        => owner.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Methods are looked up with DeclaredOnly, so an inherited method with the same name and
    /// signature does not match.
    /// </summary>
    private void Add(Type owner, string name, Type result, params Type[] parameters) {
        if (owner == null || parameters.Any(type => type == null)) {
            _coverage.Add("Unobserved: " + name + " (type unavailable)");
            return;
        }

        MethodInfo method = owner.GetMethod(
            name, BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly,
            null, parameters, null);
        // Targets in the mod's assembly must be static and game targets must be instance methods;
        // for example, a static Player.UseHotbarItem would be rejected as a contract mismatch.
        bool expectedStatic = owner.Assembly == _flgAssembly;
        if (method == null || method.ReturnType != result || method.IsStatic != expectedStatic || method.ContainsGenericParameters) {
            _coverage.Add("Unobserved: " + owner.FullName + "." + name + " (contract mismatch)");
            return;
        }

        try {
            if (_installHooks) {
                // The return type picks the postfix, since only a bool method can inject __result
                // into BoolPostfix.
                _harmony.Patch(
                    method,
                    Hook("Prefix", 800),
                    Hook(result == typeof(bool) ? "BoolPostfix" : "VoidPostfix"),
                    null,
                    Hook("Finalizer"));
            }
            // A method joins _targets even when hooks are off, so Describe can still report other
            // patches on it.
            _targets.Add(method);
            _coverage.Add((_installHooks ? "Observed: " : "Available (trace off): ") + owner.FullName + "." + name);
        } catch (Exception ex) {
            _coverage.Add("Unobserved: " + name + " (hook error " + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Looks up a static non-public method of this class by name, so each name passed in must match
    /// a hook method below exactly.
    /// </summary>
    private static HarmonyMethod Hook(string name, int priority = 0)
        => new HarmonyMethod(typeof(PassiveTrace).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)) {
            priority = priority
        };

    /// <summary>
    /// UnpatchSelf removes only patches under this Harmony id; _targets and _coverage stay, and
    /// Describe relabels the stale "Observed" entries.
    /// </summary>
    internal void StopObserving() {
        _installHooks = false;
        _harmony.UnpatchSelf();
    }
    public void Dispose() => StopObserving();

    internal void Describe(DiagnosticReport report) {
        report.Environment["diagnosticHooksActive"] = _installHooks.ToString();
        // With tracing off, "Observed: X" becomes "Previously observed (trace now off): X"; other
        // entries pass through unchanged.
        report.Coverage.AddRange(_coverage.Select(value =>
            !_installHooks && value.StartsWith("Observed: ", StringComparison.Ordinal)
                ? "Previously observed (trace now off): " + value.Substring("Observed: ".Length)
                : value));
        report.Coverage.Add("Hooks remain armed while OrbDiagnostics is On in a local world. An Orb event starts a 60-second report; idle observation does not make snapshots or copy packets. Owner handling is visible only when this client owns the creature. Other clients/server internals are unobserved.");
        if (_flgAssembly != null) {
            report.Environment["flgAssembly"] = _flgAssembly.FullName;
            report.Environment["flgMvid.identificationOnly"] = _flgAssembly.ManifestModule.ModuleVersionId.ToString();
        }
        // Patch info includes patches from every owner on the target, not only this one, which
        // shows how other mods interact with the same methods.
        foreach (MethodInfo method in _targets) {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null) {
                continue;
            }
            foreach (Patch patch in info.Prefixes) {
                DescribePatch(report, method, "prefix", patch);
            }
            foreach (Patch patch in info.Postfixes) {
                DescribePatch(report, method, "postfix", patch);
            }
            foreach (Patch patch in info.Transpilers) {
                DescribePatch(report, method, "transpiler", patch);
            }
            foreach (Patch patch in info.Finalizers) {
                DescribePatch(report, method, "finalizer", patch);
            }
        }
    }

    private static void DescribePatch(DiagnosticReport report, MethodInfo method, string kind, Patch patch) {
        report.Coverage.Add("Patch metadata (not resolved execution order): " +
            method.DeclaringType?.FullName + "." + method.Name + " " + kind +" owner=" + patch.owner +
            " priority=" + patch.priority+ " before=" + string.Join(",", patch.before) +
            " after=" + string.Join(",", patch.after) +" method=" + patch.PatchMethod.DeclaringType?.FullName
            + "." + patch.PatchMethod.Name);
    }

    /// <summary>
    /// With the getter bound, the fact is "True" only when a routed-RPC instance exists and its
    /// server peer id is non-zero.
    /// </summary>
    internal void ReadRuntimeState(Dictionary<string, string> facts) {
        facts["serverPeerAvailable"] = _serverPeer == null
            ? "uninspected: getter unavailable"
            : (ZRoutedRpc.instance != null && _serverPeer(ZRoutedRpc.instance) != 0L).ToString();
        foreach (FieldInfo field in _stateFields) {
            IDictionary values = field.GetValue(null) as IDictionary;
            if (values == null) {
                facts[field.Name] = "unavailable";
                continue;
            }
            facts[field.Name + ".count"] = values.Count.ToString(CultureInfo.InvariantCulture);
            // At most 64 entries are written per dictionary: with 70 entries, count is 70, 64
            // ".tx." facts appear, and the 65th step sets ".truncated" and stops.
            int read = 0;
            foreach (DictionaryEntry entry in values) {
                if (++read > 64) {
                    facts[field.Name + ".truncated"] = "first 64 only";
                    break;
                }
                // Float values are written with round-trip formatting; any other value type is
                // reduced to "present" so its contents are not copied.
                facts[field.Name + ".tx." + entry.Key] =
                    entry.Value is float number ? number.ToString("R", CultureInfo.InvariantCulture) : "present";
            }
        }
    }

    /// <summary>
    /// Rejects calls tied to anyone other than the local player and items the controller does not
    /// treat as candidates.
    /// </summary>
    private static bool Relevant(MethodBase method, object instance, object[] args) {
        if (OrbDiagnosticsController.Instance == null || !OrbDiagnosticsController.Instance.CanObserve) {
            return false;
        }

        if (method.DeclaringType == typeof(Player)) {
            if (!ReferenceEquals(instance, Player.m_localPlayer)) {
                return false;
            }
            // UseHotbarItem's slot is one-based: slot 3 checks the item at grid (2, 0), and slot 0
            // or a negative slot is rejected.
            int slot = (int)args[0];
            return slot > 0 && OrbDiagnosticsController.IsCandidate(
                Player.m_localPlayer.GetInventory().GetItemAt(slot - 1, 0));
        }

        if (instance is Humanoid && !ReferenceEquals(instance, Player.m_localPlayer)) {
            return false;
        }
        if (method.DeclaringType == typeof(Tameable) && args.Length > 0
            && !ReferenceEquals(args[0], Player.m_localPlayer)) {
            return false;
        }
        // The second argument is the Humanoid user; it must be the local player, because the
        // Player check below does not catch a non-player Humanoid.
        if (method.Name == "TryHandleTameableUseItem" && args.Length > 1
            && !ReferenceEquals(args[1], Player.m_localPlayer)) {
            return false;
        }
        foreach (object value in args) {
            if (value is Player player && !ReferenceEquals(player, Player.m_localPlayer)) {
                return false;
            }
            if (value is ItemDrop.ItemData item && !OrbDiagnosticsController.IsCandidate(item)) {
                return false;
            }
        }
        // Message calls count only when their second argument is a key beginning with
        // "$flg_taming_orb"; every other method that passed the checks is relevant.
        return method.Name != "Message"
            || args.Length > 1 && args[1] is string key && key.StartsWith("$flg_taming_orb", StringComparison.Ordinal);
    }

    /// <summary>
    /// The controller decides, with the current world and real time, whether a report is active or
    /// may be started.
    /// </summary>
    private static bool Prepare(bool mayStart) {
        OrbDiagnosticsController controller = OrbDiagnosticsController.Instance;
        return controller != null && Player.m_localPlayer != null &&
            controller.PrepareObservation(mayStart, OrbDiagnosticsController.CurrentWorld(), Time.realtimeSinceStartup);
    }

    /// <summary>
    /// The whole body is wrapped so a failure while gathering facts never changes how the hooked
    /// game method behaves.
    /// </summary>
    private static void Observe(MethodBase method, object instance, object[] args,
        string phase, bool? result, bool? ranOriginal, Exception error) {
        try {
            if (!Relevant(method, instance, args)) {
                return;
            }
            // Only the "enter" phase may start a report, so a return or exception is recorded only
            // when an observation is already under way.
            if (!Prepare(phase == "enter")) {
                return;
            }

            OrbDiagnosticsController controller = OrbDiagnosticsController.Instance;
            // The facts are built inside a callback, so the controller can skip the work when it
            // does not record.
            controller.Record(method.DeclaringType?.Name + "." + method.Name, phase, facts => {
                if (result != null) {
                    facts["returnedBool"] = result.Value.ToString();
                }
                if (ranOriginal != null) {
                    facts["ranOriginal"] = ranOriginal.Value.ToString();
                }
                if (error != null) {
                    facts["exceptionType"] = error.GetType().FullName;
                    facts["exceptionMessage"] = DiagnosticReport.Safe(error.Message);
                }
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < args.Length; i++) {
                    string name = i < parameters.Length ? parameters[i].Name : "arg" + i;
                    if (args[i] is ZPackage package) {
                        // A package is parsed only on entry; later phases record its current read
                        // position instead of reading it again.
                        if (phase == "enter") {
                            controller.ReadPackage(package, method.Name, facts, name + ".");
                        } else {
                            facts[name + ".readPosition"] = package.GetPos().ToString(CultureInfo.InvariantCulture);
                        }
                    } else {
                        Summarize(name, args[i], facts);
                    }
                }

                // Receive handlers take the sender peer id first; a sender of 0 never counts as
                // the server.
                if (method.Name.StartsWith("Receive", StringComparison.Ordinal) && args.Length > 0 && args[0] is long sender) {
                    PassiveTrace observer = controller.Observer;
                    facts["senderMatchesServerPeer"] = observer._serverPeer != null && ZRoutedRpc.instance != null
                        ? (sender != 0 && sender == observer._serverPeer(ZRoutedRpc.instance)).ToString()
                        : "uninspected";
                }

                if (method.DeclaringType == typeof(Player) && Player.m_localPlayer != null) {
                    // Records the item in the used hotbar slot under the same one-based offset
                    // that Relevant applies.
                    Summarize("hotbarItem", Player.m_localPlayer.GetInventory().GetItemAt((int)args[0] - 1, 0), facts);
                }
            });
        } catch {
        }
    }

    private static void Summarize(string name, object value, Dictionary<string, string> facts) {
        if (value == null) {
            facts[name] = "<null>";
            return;
        }
        if (value is ItemDrop.ItemData item) {
            facts[name + ".runtimeItemRef"] = OrbDiagnosticsController.ItemRef(item);
            // Grid positions are shown one-based, so an item at grid (0, 2) reads "1,3".
            facts[name + ".slot"] = (item.m_gridPos.x + 1) + "," + (item.m_gridPos.y + 1);
            facts[name + ".stack"] = Convert.ToString(item.m_stack, CultureInfo.InvariantCulture);
            facts[name + ".variant"] = Convert.ToString(item.m_variant, CultureInfo.InvariantCulture);
            foreach (string key in new[] { "flg.tame.orbId", "flg.tame.pending", "flg.tame.payload" }) {
                bool present = item.m_customData != null && item.m_customData.TryGetValue(key, out string text);
                facts[name + "." + key + ".present"] = present.ToString();
                if (present) {
                    string stored = item.m_customData[key];
                    // Only an orb id of 128 characters or fewer is copied; pending and payload
                    // values are always reduced to their length, as is a longer orb id.
                    facts[name + "." + key] = key.EndsWith("orbId", StringComparison.Ordinal) && (stored?.Length ?? 0) <= 128
                        ? stored : "chars=" + (stored?.Length ?? 0);
                }
            }
        } else if (value is string text) {
            // Strings over 512 characters are replaced by their length.
            facts[name] = text.Length <= 512 ? text : "<string chars=" + text.Length + "; body omitted>";
        } else if (value is Character character) {
            facts[name + ".localPlayer"] = ReferenceEquals(character, Player.m_localPlayer).ToString();
            facts[name + ".zdoId"] = character.GetZDOID().ToString();
        } else if (value is GameObject gameObject) {
            facts[name + ".prefab"] = gameObject.name;
        } else if (value is bool || value is int || value is long || value is float || value is ZDOID || value is Vector3 || value is Quaternion) {
            facts[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        } else {
            facts[name] = "<" + value.GetType().FullName + ">";
        }
    }
    /// <summary>
    /// Harmony injects the original method, the instance (null for static targets) and all
    /// arguments as an object array.
    /// </summary>
    private static void Prefix(MethodBase __originalMethod, object __instance, object[] __args) {
        Observe(__originalMethod, __instance, __args, "enter", null, null, null);
    }
    /// <summary>
    /// __runOriginal reports whether an earlier prefix skipped the original method.
    /// </summary>
    private static void BoolPostfix(MethodBase __originalMethod, object __instance, object[] __args, bool __result, bool __runOriginal) {
        Observe(__originalMethod, __instance, __args, "return", __result, __runOriginal, null);
    }
    private static void VoidPostfix(MethodBase __originalMethod, object __instance, object[] __args, bool __runOriginal) {
        Observe(__originalMethod, __instance, __args, "return", null, __runOriginal, null);
    }
    /// <summary>
    /// A finalizer returning void leaves the thrown exception as it was; calls that return normally
    /// are not recorded here.
    /// </summary>
    private static void Finalizer(MethodBase __originalMethod, object __instance, object[] __args, Exception __exception) {
        if (__exception != null) {
            Observe(__originalMethod, __instance, __args, "exception (unchanged)", null, null, __exception);
        }
    }

    /// <summary>
    /// The __0, __1 and __2 names bind by position to the target peer, the RPC name and the
    /// argument array.
    /// </summary>
    private static void OutgoingPrefix(long __0, string __1, object[] __2) {
        try {
            // Only RPC names starting with "FLG_Orb" are recorded, and an outgoing call may start
            // a report just like a method entry.
            if (__1 == null || !__1.StartsWith("FLG_Orb", StringComparison.Ordinal) || !Prepare(true)) {
                return;
            }
            OrbDiagnosticsController.Instance.Record(__1, "outgoing invocation", facts => {
                facts["targetPeer"] = __0.ToString(CultureInfo.InvariantCulture);
                for (int i = 0; i < __2.Length; i++) {
                    if (__2[i] is ZPackage package) {
                        OrbDiagnosticsController.Instance.ReadPackage(package, __1, facts, "arg" + i + ".");
                    }
                }
            });
        } catch {
        }
    }
    /// <summary>
    /// The postfix and finalizer cannot start a report; they only add to one already running.
    /// </summary>
    private static void OutgoingPostfix(string __1, bool __runOriginal) {
        try {
            if (__1 != null && __1.StartsWith("FLG_Orb", StringComparison.Ordinal) && Prepare(false)) {
                OrbDiagnosticsController.Instance?.Record(__1, "outgoing invocation returned (delivery unknown)",
                    facts => facts["ranOriginal"] = __runOriginal.ToString());
            }
        } catch {
        }
    }
    /// <summary>
    /// The exception still propagates to the caller; only its type is recorded.
    /// </summary>
    private static void OutgoingFinalizer(string __1, Exception __exception) {
        try {
            if (__exception != null && __1 != null && __1.StartsWith("FLG_Orb", StringComparison.Ordinal) && Prepare(false)) {
                OrbDiagnosticsController.Instance?.Record(
                    __1, "outgoing exception (unchanged)",
                    facts => facts["exceptionType"] = __exception.GetType().FullName);
            }
        } catch {
        }
    }
}
}
