/*
 * Keeps a ground-item auto-store plugin, found by PluginGuid, from storing Feed Barrel drops, and
 * reports whether local dispensing may go ahead. Initialize finds the plugin through the BepInEx
 * chainloader and reads its IL with ValidateContract to confirm that every scheduled store passes
 * through one candidate method. It then puts a Harmony prefix on that method to skip protected
 * drops. CanDispense initializes lazily and re-checks on each call that the same assembly is
 * loaded and that the patch set is unchanged. Any exception goes to Disable, which removes the
 * patch and refuses dispensing until Shutdown resets the state to Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace FeedLikeGrandma;

internal static class FeedAzuAutoStoreCompatibility
{
    internal const string PluginGuid = "Azumatt.AzuAutoStore";
    private const string HarmonyId = "zenritor.FeedLikeGrandma.AzuAutoStore";
    /// <summary>
    /// Shared lifecycle state: Initialize, CanDispense, Disable and Shutdown all read and write it.
    /// </summary>
    private static State _state;
    /// <summary>
    /// The candidate method is at index 0 and is the only one patched; the rest are watched for
    /// outside patches.
    /// </summary>
    private static MethodInfo[] _methods = Array.Empty<MethodInfo>();
    private static Harmony? _harmony;
    /// <summary>
    /// Kept so CanDispense can tell if a different plugin assembly is now loaded.
    /// </summary>
    private static Assembly? _assembly;
    /// <summary>
    /// Set only by Disable and cleared by Shutdown, so it is null while Absent or Active.
    /// </summary>
    private static string? _failure;
    private static readonly MethodInfo PrefixMethod = AccessTools.Method(typeof(FeedAzuAutoStoreCompatibility), nameof(SkipProtectedDrop));

    internal static void Initialize()
    {
        // Unknown and Absent fall through, so a plugin that registers later can still be bound.
        if (_state is State.Active or State.Disabled) return;
        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var plugin)) { _state = State.Absent; return; }
        try
        {
            if (plugin.Instance == null) throw new InvalidOperationException("AzuAutoStore plugin instance is unavailable");
            _assembly = plugin.Instance.GetType().Assembly;
            _methods = ValidateContract(_assembly);
            // Any existing Harmony owner on a contract method aborts, because the IL checks read
            // original instructions and would not reflect patched behaviour.
            foreach (var method in _methods) RequireUnpatched(method);
            _harmony = new Harmony(HarmonyId);
            // Harmony runs higher priorities first; 800 is above the default 400.
            _harmony.Patch(_methods[0], prefix: new HarmonyMethod(PrefixMethod) { priority = 800 });
            // Confirms straight away that this prefix is the only patch on the candidate.
            ValidatePatches();
            _state = State.Active;
            FeedLikeGrandmaPlugin.Log.LogInfo("AzuAutoStore Feed Barrel protection enabled: " + plugin.Metadata.Version + "; mvid=" + _assembly.ManifestModule.ModuleVersionId);
        }
        catch (Exception error) { Disable(error); }
    }

    internal static bool CanDispense(out string? reason)
    {
        // Retries when never initialized, or when the plugin was Absent but has since appeared in
        // PluginInfos.
        if (_state == State.Unknown || (_state == State.Absent && Chainloader.PluginInfos.ContainsKey(PluginGuid))) Initialize();
        if (_state == State.Active)
        {
            try
            {
                // Compares assembly references, so a reloaded or replaced plugin instance disables
                // protection instead of running on stale method bindings.
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var plugin) || plugin.Instance == null || plugin.Instance.GetType().Assembly != _assembly)
                    throw new InvalidOperationException("Running AzuAutoStore instance changed; restart to rebind");
                // Re-checked on every call, so a patch another mod adds later disables protection
                // before stock is removed.
                ValidatePatches();
            }
            catch (Exception error) { Disable(error); }
        }
        reason = _failure;
        // Absent counts as allowed because no collector can take the drop; Disabled refuses, with
        // the reason in _failure.
        return _state is State.Absent or State.Active;
    }

    /// <summary>
    /// Resets to Unknown so the next CanDispense call rebinds from scratch.
    /// </summary>
    internal static void Shutdown()
    {
        RemoveOwnPatch();
        _assembly = null;
        _methods = Array.Empty<MethodInfo>();
        _failure = null;
        _state = State.Unknown;
    }

    /// <summary>
    /// The __0 parameter binds the candidate's first argument by position. Returning false skips
    /// the original, so protected drops are left on the ground. If the protection check throws,
    /// this call also skips the store, and Disable removes the patch for later calls.
    /// </summary>
    private static bool SkipProtectedDrop(ItemDrop __0)
    {
        try { return !FeedBarrelDropProtection.IsProtected(__0); }
        catch (Exception error) { Disable(error); return false; }
    }

    private static void Disable(Exception error)
    {
        // Only the first error is recorded and logged; later failures are ignored.
        if (_state == State.Disabled) return;
        _state = State.Disabled;
        _failure = error.GetType().Name + ": " + error.Message;
        RemoveOwnPatch();
        // Logging errors are swallowed so Disable never throws from inside the prefix or a catch
        // block.
        try { FeedLikeGrandmaPlugin.Log.LogWarning("AzuAutoStore Feed Barrel protection unavailable; local Feed Barrel dispensing is paused before stock removal. Other feeding/storage remains enabled. " + _failure); }
        catch (Exception) { }
    }

    private static void RemoveOwnPatch()
    {
        // UnpatchSelf removes only patches owned by HarmonyId. _harmony is cleared only after a
        // successful unpatch, so a failed removal can be retried later.
        try { _harmony?.UnpatchSelf(); _harmony = null; }
        catch (Exception error) { try { FeedLikeGrandmaPlugin.Log.LogWarning("AzuAutoStore bridge cleanup failed: " + error.GetType().Name); } catch (Exception) { } }
    }

    private static void ValidatePatches()
    {
        Require(_methods.Length > 0, "unbound bridge");
        var prefixes = Harmony.GetPatchInfo(_methods[0])?.Prefixes;
        // The candidate must carry exactly one prefix, owned by HarmonyId and pointing at
        // PrefixMethod, and no postfix, transpiler or finalizer.
        Require(prefixes != null && prefixes.Count == 1 && prefixes[0].owner == HarmonyId && prefixes[0].PatchMethod == PrefixMethod
            && Harmony.GetPatchInfo(_methods[0])!.Postfixes.Count == 0 && Harmony.GetPatchInfo(_methods[0])!.Transpilers.Count == 0 && Harmony.GetPatchInfo(_methods[0])!.Finalizers.Count == 0,
            "ground-store patch set changed");
        for (var index = 1; index < _methods.Length; index++) RequireUnpatched(_methods[index]);
    }

    private static void RequireUnpatched(MethodInfo method)
    {
        var patches = Harmony.GetPatchInfo(method);
        // A method that was never patched returns null; a patch record with no owners also passes.
        Require(patches == null || !patches.Owners.Any(), "uninspected patch on " + method.Name);
    }

    /// <summary>
    /// Resolves the plugin's types and members by exact name and signature, then inspects their IL.
    /// Any mismatch throws through Require, and the returned order fixes the candidate at index 0.
    /// </summary>
    internal static MethodInfo[] ValidateContract(Assembly assembly)
    {
        var functions = RequiredType(assembly, "AzuAutoStore.Util.Functions");
        var manager = RequiredType(assembly, "AzuAutoStore.Managers.AzuAutoStoreItemDropManager");
        var patchType = RequiredType(assembly, "AzuAutoStore.Managers.GameStartPatch");
        var boxes = RequiredType(assembly, "AzuAutoStore.Util.Boxes");
        Require(typeof(MonoBehaviour).IsAssignableFrom(manager), "item-drop manager lifecycle");
        var candidate = Method(functions, "CheckItemDropInstanceAndStore", true, typeof(void), typeof(ItemDrop));
        var process = Method(manager, "ProcessItemDrops", false, typeof(void));
        var ask = Method(manager, "ProcessAskedFor", false, typeof(void));
        var awake = Method(manager, "Awake", false, typeof(void));
        var postfix = Method(patchType, "Postfix", true, typeof(void));
        var shouldPause = Method(manager, "ShouldPause", true, typeof(bool));
        var build = Method(functions, "BuildNearbyContainers", true, typeof(void));
        var clear = Method(functions, "ClearNearbyContainers", true, typeof(void));
        var tryStore = Method(functions, "TryStore", true, typeof(bool), typeof(Container), typeof(ItemDrop.ItemData).MakeByRefType(), typeof(bool), typeof(bool));
        var timer = Method(functions, "SatLongEnoughToAskFor", true, typeof(bool), typeof(ItemDrop));
        var request = Method(functions, "AnyContainerWants", true, typeof(bool), typeof(ItemDrop));
        var askedFor = Field(functions, "AskedFor", typeof(List<ItemDrop>));
        var dropBuffer = Field(manager, "DropBuffer", typeof(List<ItemDrop>));
        var candidateCode = Code(candidate);
        // The candidate must call TryStore, the sit-timer check and the container-request check
        // exactly once each. It must also use the ownership RPC, save and destroy the drop, and
        // read AskedFor, so it covers the whole store path the prefix guards.
        Require(Calls(candidateCode, tryStore) == 1 && Calls(candidateCode, timer) == 1 && Calls(candidateCode, request) == 1 && HasCall(candidateCode, typeof(ZNetView), nameof(ZNetView.IsOwner)) && HasCall(candidateCode, typeof(ZNetView), nameof(ZNetView.InvokeRPC))
            && HasString(candidateCode, "RPC_RequestOwn") && HasCall(candidateCode, typeof(ItemDrop), nameof(ItemDrop.Save)) && HasCall(candidateCode, typeof(ZNetScene), nameof(ZNetScene.Destroy)) && Reads(candidateCode, askedFor), "ground-store ownership/storage route");
        // Rejects delegate creation, which could move storage work outside the prefixed call.
        Require(!candidateCode.Any(instruction => instruction.opcode == OpCodes.Ldftn || instruction.opcode == OpCodes.Ldvirtftn), "deferred ground-store work");
        // Both scheduled routes, over DropBuffer and AskedFor, must reach storage only through the
        // candidate.
        foreach (var (route, queue) in new[] { (process, dropBuffer), (ask, askedFor) })
        {
            var code = Code(route);
            Require(Calls(code, candidate) == 1 && Calls(code, shouldPause) == 1 && Calls(code, build) == 1 && Calls(code, clear) == 1 && Reads(code, queue), "scheduled collection route " + route.Name);
            foreach (var called in CalledMethods(code))
            {
                // Any other plugin helper, any ZNetView call other than IsValid or IsOwner, and
                // any Inventory or ZNetScene call fails the contract.
                if (called.DeclaringType?.Assembly == assembly) Require(called == candidate || called == shouldPause || called == build || called == clear, "new collection helper " + called.Name);
                Require(called.DeclaringType != typeof(ZNetView) || called.Name == nameof(ZNetView.IsValid) || called.Name == nameof(ZNetView.IsOwner), "collection ownership side effect " + called.Name);
                Require(called.DeclaringType != typeof(Inventory) && called.DeclaringType != typeof(ZNetScene), "collection bypass storage " + called.Name);
            }
        }
        var awakeCode = Code(awake);
        // Awake must name both routes as strings and call InvokeRepeating exactly twice.
        Require(HasString(awakeCode, process.Name) && HasString(awakeCode, ask.Name) && CalledMethods(awakeCode).Count(call => call.Name == nameof(MonoBehaviour.InvokeRepeating) && call.DeclaringType == typeof(MonoBehaviour)) == 2, "scheduled collection callbacks");
        // The game-start postfix must add the manager component through the generic AddComponent.
        Require(CalledMethods(Code(postfix)).OfType<MethodInfo>().Any(call => call.IsGenericMethod && call.Name == nameof(GameObject.AddComponent) && call.GetGenericArguments().SequenceEqual(new[] { manager })), "manager registration");
        // ShouldPause must check Character.IsDead and read Player.m_localPlayer.
        Require(HasCall(Code(shouldPause), typeof(Character), nameof(Character.IsDead)) && Code(shouldPause).Any(instruction => instruction.operand is FieldInfo field && field.DeclaringType == typeof(Player) && field.Name == nameof(Player.m_localPlayer)), "client collection guard");
        foreach (var called in CalledMethods(Code(build)))
        {
            if (called.DeclaringType?.Assembly == assembly)
                Require((called.DeclaringType == boxes && called.Name == "PruneDestroyed") || (called.DeclaringType == functions && called.Name == "GetContainerRange"), "container discovery helper " + called.Name);
            Require(called.DeclaringType != typeof(Inventory) || called.Name == nameof(Inventory.NrOfItems), "container discovery write");
        }
        return new[] { candidate, process, ask, awake, postfix, shouldPause, build, clear };
    }

    /// <summary>
    /// Reads unpatched IL, so outside patches never affect what is inspected.
    /// </summary>
    private static List<CodeInstruction> Code(MethodInfo method) => PatchProcessor.GetOriginalInstructions(method).ToList();
    /// <summary>
    /// Only call and callvirt operands count; constructors invoked through newobj are not counted.
    /// </summary>
    private static IEnumerable<MethodBase> CalledMethods(IEnumerable<CodeInstruction> code) =>
        code.Where(instruction => instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt).Select(instruction => instruction.operand).OfType<MethodBase>();
    private static int Calls(IEnumerable<CodeInstruction> code, MethodInfo method) => CalledMethods(code).Count(call => call == method);
    private static bool HasCall(IEnumerable<CodeInstruction> code, Type owner, string name) => CalledMethods(code).Any(call => call.DeclaringType == owner && call.Name == name);
    private static bool HasString(IEnumerable<CodeInstruction> code, string value) => code.Any(instruction => instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, value));
    /// <summary>
    /// Matches only ldsfld, so an address load (ldsflda) of the field does not count as a read.
    /// </summary>
    private static bool Reads(IEnumerable<CodeInstruction> code, FieldInfo field) => code.Any(instruction => instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, field));
    private static Type RequiredType(Assembly assembly, string name) => assembly.GetType(name, false) ?? throw new MissingMemberException(name);
    private static MethodInfo Method(Type type, string name, bool isStatic, Type result, params Type[] parameters)
    {
        // DeclaredOnly excludes inherited members, and the parameter types must match exactly,
        // including the by-ref ItemData.
        var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, parameters, null);
        // A method body is required so its IL can be read; abstract or extern methods fail.
        Require(method != null && method.IsStatic == isStatic && method.ReturnType == result && !method.ContainsGenericParameters && method.GetMethodBody() != null, "method " + type.Name + "." + name);
        return method!;
    }
    private static FieldInfo Field(Type type, string name, Type expected)
    {
        var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
        Require(field != null && field.FieldType == expected, "field " + type.Name + "." + name);
        return field!;
    }
    private static void Require(bool value, string contract)
    {
        if (!value) throw new InvalidOperationException("Unsupported AzuAutoStore contract: " + contract);
    }

    /// <summary>
    /// Unknown: before first use or after Shutdown. Absent: plugin not loaded. Active: patched and
    /// verified. Disabled: stays until Shutdown.
    /// </summary>
    private enum State
    {
        Unknown,
        Absent,
        Active,
        Disabled
    }
}
