/*
 * Checks that item-data helper classes, found through their Harmony patch registrations, still
 * have the exact signatures, access modifiers, IL fingerprints and patch wiring this code relies
 * on, and then uses them to merge one item's custom data into another's. AddInventoryProviders
 * adds each helper type's inventory prefix patch to the caller's patch list. Bind turns each patch
 * in that list into a Provider, throwing InvalidOperationException on any mismatch. Validate
 * checks that none of the inspected methods has been patched. TryCompose takes the bound providers
 * and merges data only when every check passes, returning false instead of throwing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace FeedLikeGrandma
{
    internal static class FeedItemDataStackCompatibility
    {
        /// <summary>
        /// DeclaredOnly excludes inherited members, so each lookup must resolve on the exact helper
        /// type being inspected, whatever its visibility or whether it is static.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const string Standard = "ItemDataManager.ItemInfo";
        private const string Vapok = "Vapok.Common.Managers.ItemInfo";
        private const string InventoryCheck = "CheckItemDataStackableAddItem";
        private const string InventoryApply = "ApplyCustomItemDataStackableAddItem";
        private const string EpicMagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        /// <summary>
        /// The five-parameter AddItem overload; its Harmony patch list is where the helper types'
        /// inventory prefix and postfix are found.
        /// </summary>
        private static readonly MethodInfo InventoryTarget = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        /// <summary>
        /// One bound helper type: the delegate that computes merged data, the key prefix that marks
        /// keys it owns, and every method whose body was fingerprinted.
        /// </summary>
        internal sealed class Provider
        {
            internal MethodInfo Transpiler;
            internal Func<ItemDrop, ItemDrop.ItemData, Dictionary<string, string>> Evaluate;
            internal string Prefix = "";
            /// <summary>
            /// Validate walks this list to make sure none of these methods has gained a Harmony
            /// patch after being inspected.
            /// </summary>
            internal MethodInfo[] Methods = Array.Empty<MethodInfo>();
        }
        /// <summary>
        /// Appends at most one patch per helper type, the inventory check prefix, and skips a type
        /// when the list already holds any patch declared by it.
        /// </summary>
        internal static void AddInventoryProviders(List<Patch> dataPatches)
        {
            Require(InventoryTarget != null, "Inventory.AddItem target missing");
            Patches info = Harmony.GetPatchInfo(InventoryTarget);
            // No patches registered on AddItem means there is nothing to add, so this is not
            // treated as an error.
            if (info == null) return;
            Type[] types = info.Prefixes.Concat(info.Postfixes)
                .Where(patch => IsProviderType(patch.PatchMethod.DeclaringType)
                    && (patch.PatchMethod.Name == InventoryCheck || patch.PatchMethod.Name == InventoryApply))
                .Select(patch => patch.PatchMethod.DeclaringType).Distinct().ToArray();
            foreach (Type type in types)
            {
                // InventoryPair throws if the prefix/postfix pair is incomplete, so a type with
                // only one of the two stops the whole scan rather than being skipped.
                Patch[] pair = InventoryPair(info, type);
                if (!dataPatches.Any(patch => patch.PatchMethod.DeclaringType == type)) dataPatches.Add(pair[0]);
            }
        }
        /// <summary>
        /// Each patch must be a HandleAutostackableItems transpiler or the inventory check prefix
        /// of a known helper type; any deviation throws, so either every patch binds or none do.
        /// </summary>
        internal static Provider[] Bind(IReadOnlyList<Patch> patches)
        {
            List<Provider> result = new List<Provider>(patches.Count);
            foreach (Patch patch in patches)
            {
                MethodInfo patchMethod = patch.PatchMethod;
                Type type = patchMethod.DeclaringType ?? throw new InvalidOperationException("ItemDataManager patch has no declaring type.");
                Require(IsProviderType(type) && (patchMethod.Name == "HandleAutostackableItems" || patchMethod.Name == InventoryCheck)
                    && !patch.wrapTryCatch, "unrecognized ItemDataManager transpiler");
                // The transpiler method is resolved and fingerprinted even when the incoming patch
                // is the inventory prefix, so both entry paths inspect the same set of methods.
                MethodInfo target = Method(type, "HandleAutostackableItems", typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>), typeof(ILGenerator));
                Require(HasSignature(target, typeof(IEnumerable<CodeInstruction>), typeof(IEnumerable<CodeInstruction>), typeof(ILGenerator)),
                    "ItemDataManager transpiler signature");
                // The two helper variants have different IL, so most fingerprints below are chosen
                // by this flag; apply and the second selector share one value.
                bool vapok = type.FullName == Vapok;
                MethodInfo evaluate = Method(type, "IsStackableItemDrop", typeof(Dictionary<string, string>), typeof(ItemDrop), typeof(ItemDrop.ItemData));
                MethodInfo apply = Method(type, "ApplyCustomItemDataStackableAutoStack", typeof(void), typeof(ItemDrop), typeof(Dictionary<string, string>));
                MethodInfo prefix = Method(type, "dataKey", typeof(string), typeof(string));
                MethodInfo policy = Method(type, "IsStackable", typeof(Dictionary<string, string>), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData));
                // Access is checked as well as the body, so a helper whose callbacks become public
                // or change visibility is rejected.
                Require(target.IsPrivate && evaluate.IsPrivate && apply.IsPrivate && policy.IsPrivate && prefix.IsAssembly, "ItemDataManager callback access changed");
                Match(target, vapok ? "9612B5BD1B548596F1993EAA17C29DAF7D37CE69F0E0A9B74B5E739AC3ADAFC1" : "1DB0442BBAFAC8A546A571C90B7FCAE855A290B3EA52578F51001265F2C08589");
                Match(evaluate, vapok ? "C8497F4FCABBBB695CD6B118A45C836CFF16B6E116D50234685E27F61E8187FC" : "CC18EDC4B77D30C55736935044B47F2488C12AFAD4A61E48BF52BE1E2F952430");
                Match(apply, "343DEC869C181482B3CF5347841BCB586CBC5F3E70FDBCDB34B7977B8B7D94F5");
                Match(prefix, vapok ? "F8A8D98DAD54904871AA348069FABD4E5A8F74008E1AEFBB00F6E80D846FCCEE" : "644C393BD793235C84E30AC50086BAF56E2715BD42A0C468B4AFCAA5E12937B0");
                Match(policy, vapok ? "BEDE7B296E3AF89CF5B7FFB2DC969EA2E3F9D2866D6980B19B2FEE13C10AF197" : "00D81EAE7BEEB16908E6275EA98FCEA6066E8C73B7DC76A3D8125A87810DA5F5");
                string extensions = vapok ? "Vapok.Common.Managers.ItemExtensions" : "ItemDataManager.ItemExtensions";
                // The Data extension lives in a sibling class of the same assembly; throwOnError
                // makes a missing class fail right here.
                MethodInfo data = Method(type.Assembly.GetType(extensions, throwOnError: true), "Data", type, typeof(ItemDrop.ItemData));
                MethodInfo stackableWithOther = type.GetMethod("IsStackableWithOtherInfo", Declared, null, new[] { type }, null);
                MethodInfo loadAll = type.GetMethod("LoadAll", Declared, null, Type.EmptyTypes, null);
                // These two are instance methods, so they are looked up directly instead of
                // through Method, which demands static ones.
                Require(stackableWithOther != null && !stackableWithOther.IsStatic && stackableWithOther.ReturnType == typeof(Dictionary<string, string>)
                    && loadAll != null && !loadAll.IsStatic && loadAll.ReturnType == typeof(void), "ItemDataManager policy binding");
                Match(data, vapok ? "715A84894D86EC37BF657A1E3C38B5ED2198471DA96D14A40985C0EB9AB1D6C8"
                    : "DF6D0C7BF7FCA8CD05A61AB1AD715E5FAD17056FF4F857AAC4E11CA9819D9B24");
                // The exception-aware fingerprint is used here because these bodies have try
                // blocks, whose placement the plain fingerprint does not capture.
                MatchWithExceptionFlow(stackableWithOther, vapok ? "24473C6C4FCB3C2D3B8985986D7AFF7FDDE9A1F9C447F423157D9CD8C7BDF5F7"
                    : "7BDC1639E580C7E261BC3501A48979362FDF86561412D781BA8C87659A0CCBDC");
                MatchWithExceptionFlow(loadAll, vapok ? "14B13CCFF4FFE612519F44B7DBAD4D54184C5127EC7D4C64550CE634B0402928"
                    : "6A5193C79F2A0A35402EB95D7E6673FCA449587AC11B0593F30A6A3F150A312C");
                // Takes each method whose pointer the IL loads, in IL order; exactly two must
                // exist, both declared in a type nested directly in the helper type, and each is
                // fingerprinted by its position.
                MethodInfo[] callbacks = PatchProcessor.GetOriginalInstructions(stackableWithOther).Where(instruction => instruction.opcode == OpCodes.Ldftn).Select(instruction => instruction.operand).OfType<MethodInfo>().ToArray();
                Require(callbacks.Length == 2 && callbacks.All(method => method.DeclaringType?.DeclaringType == type), "ItemDataManager result selectors changed");
                Match(callbacks[0], vapok ? "ABDEF6C737A5A8CC29AD6B91197E86C6ADA498598D34A7F470487522CD89D83B" : "894A013CDA770F76C10ED83C26F05ED960186463163A28D568F408674290AF50");
                Match(callbacks[1], "BC12D2BC28D89E90A12F848AEDD7E546E3754BDAD2E0DE071F842F6F15C739B0");
                List<MethodInfo> activeMethods = new List<MethodInfo>
                {
                    target, evaluate, apply, prefix, policy, data, stackableWithOther, loadAll,
                    Method(type, "get_modGuid", typeof(string))
                };
                activeMethods.AddRange(callbacks);
                // Only the inventory-prefix path also inspects the AddItem pair; it must be the
                // same prefix, from the same Harmony owner, as the patch being bound.
                if (patchMethod.Name == InventoryCheck)
                {
                    Patches dataRegistration = Harmony.GetPatchInfo(InventoryTarget);
                    Require(dataRegistration != null, "ItemDataManager inventory registration missing");
                    Patch[] pair = InventoryPair(dataRegistration, type);
                    Require(pair[0].PatchMethod == patchMethod && pair[0].owner == patch.owner, "ItemDataManager inventory provider changed");
                    MethodInfo check = Method(type, InventoryCheck, typeof(bool), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(Dictionary<string, string>).MakeByRefType(), typeof(bool).MakeByRefType());
                    MethodInfo inventoryApply = Method(type, InventoryApply, typeof(void), typeof(Inventory), typeof(int), typeof(int), typeof(Dictionary<string, string>), typeof(bool));
                    Require(check.IsPrivate && inventoryApply.IsPrivate && pair[0].PatchMethod == check && pair[1].PatchMethod == inventoryApply, "ItemDataManager inventory callback access/binding");
                    // Harmony binds patch arguments by name, so these names and the absence of any
                    // HarmonyArgument attribute that could remap them fix which values reach each
                    // parameter.
                    RequireParameterNames(check, "__instance", "item", "x", "y", "__state", "__result");
                    RequireParameterNames(inventoryApply, "__instance", "x", "y", "__state", "__result");
                    Match(check, vapok ? "1B0FC5EFA8BDD7CD39168162C5F4EF4863AB0C2B3A62A724D8A67E34E69B2B52"
                        : "47B9E5715BF038C7E6E6257DD514A57ACDA00EEBC1EB48E94B025975FA120AB5");
                    MatchWithExceptionFlow(inventoryApply, vapok ? "399C771775935D7B0662E72120303674A1B1352974E7573B8922EA6500DF67B6"
                        : "2E401C647DC04F081F0E36B1A789D3B4D7B4BFA2487F66F8636C751F291177A2");
                    activeMethods.Add(check); activeMethods.Add(inventoryApply);
                }
                Provider provider = new Provider
                {
                    Transpiler = target,
                    Methods = activeMethods.ToArray(),
                    Evaluate = (Func<ItemDrop, ItemDrop.ItemData, Dictionary<string, string>>)Delegate.CreateDelegate(typeof(Func<ItemDrop, ItemDrop.ItemData, Dictionary<string, string>>), evaluate)
                };
                // Runs before dataKey is invoked below, so no helper code executes while one of
                // its inspected methods is patched.
                Validate(new[] { provider });
                string dataPrefix = prefix.Invoke(null, new object[] { "" }) as string;
                // The prefix must end in its only '#': "a#" passes, while "#" (too short), "ab"
                // (no '#') and "a#b#" (an earlier '#') are rejected.
                Require(!string.IsNullOrEmpty(dataPrefix) && dataPrefix.Length > 1
                    && dataPrefix.EndsWith("#", StringComparison.Ordinal)
                    && dataPrefix.IndexOf('#') == dataPrefix.Length - 1, "ItemDataManager data namespace");
                // Since every valid prefix ends in its sole '#', one can start with another only
                // when the two are equal, so this rejects the same prefix bound twice, such as one
                // helper type listed twice.
                Require(result.All(existing => !dataPrefix.StartsWith(existing.Prefix, StringComparison.Ordinal)
                    && !existing.Prefix.StartsWith(dataPrefix, StringComparison.Ordinal)), "overlapping ItemDataManager data namespaces");
                provider.Prefix = dataPrefix; result.Add(provider);
            }
            return result.ToArray();
        }
        /// <summary>
        /// GetOriginalInstructions reads the unpatched IL, so a patch on any fingerprinted method
        /// would change runtime behaviour unseen; any owner at all throws.
        /// </summary>
        internal static void Validate(Provider[] providers)
        {
            foreach (Provider provider in providers)
            {
                foreach (MethodInfo method in provider.Methods)
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    Require(info == null || !info.Owners.Any(), "uninspected patch on " + method.DeclaringType?.FullName + "." + method.Name);
                }
            }
        }
        /// <summary>
        /// Writes a merged copy of the custom data into receiver only; stack counts are read to
        /// detect interference and are never changed here.
        /// </summary>
        internal static bool TryCompose(ItemDrop receiver, ItemDrop candidate, Provider[] providers)
        {
            // Null items, one item passed twice or two items sharing one ItemData give nothing to
            // merge.
            if (ReferenceEquals(receiver, null) || ReferenceEquals(candidate, null) || ReferenceEquals(receiver, candidate)) return false;
            ItemDrop.ItemData leftData = receiver.m_itemData; ItemDrop.ItemData rightData = candidate.m_itemData;
            if ((leftData == null || leftData.m_customData == null) || (rightData == null || rightData.m_customData == null) || leftData == rightData) return false;
            int expectedLeftStack = leftData.m_stack, expectedRightStack = rightData.m_stack;
            try
            {
                // Ordinal copies work as snapshots; the originals are compared against them later
                // and are never edited in place.
                var left = new Dictionary<string, string>(leftData.m_customData, StringComparer.Ordinal);
                var right = new Dictionary<string, string>(rightData.m_customData, StringComparer.Ordinal);
                // A key no provider owns must appear on both sides with equal values; for example
                // "quality" equal on both sides passes, while any other key containing '#' fails
                // outright.
                foreach (var pair in left)
                    if (!Owned(pair.Key, providers))
                        if (UnsupportedNamespace(pair.Key) || !right.TryGetValue(pair.Key, out string rightValue) || rightValue != pair.Value) return false;
                // Values of shared keys were already compared above, so this pass only rejects
                // unowned keys that exist on the right alone.
                foreach (var pair in right)
                    if (!Owned(pair.Key, providers))
                        if (UnsupportedNamespace(pair.Key) || !left.ContainsKey(pair.Key)) return false;
                var results = new Dictionary<string, string>[providers.Length];
                for (int i = 0; i < providers.Length; i++)
                {
                    Provider provider = providers[i];
                    // Each provider sees the live receiver and the candidate's data; its result
                    // must stay inside its own prefix, contain no null values, and keep every
                    // owned key from either side, otherwise nothing is merged.
                    Dictionary<string, string> delta = provider.Evaluate(receiver, rightData);
                    if (delta == null) return false;
                    foreach (var pair in delta)
                        if (!pair.Key.StartsWith(provider.Prefix, StringComparison.Ordinal) || pair.Value == null) return false;
                    foreach (string key in left.Keys)
                        if (key.StartsWith(provider.Prefix, StringComparison.Ordinal) && !delta.ContainsKey(key)) return false;
                    foreach (string key in right.Keys)
                        if (key.StartsWith(provider.Prefix, StringComparison.Ordinal) && !delta.ContainsKey(key)) return false;
                    results[i] = new Dictionary<string, string>(delta, StringComparer.Ordinal);
                }
                // Provider code ran between the snapshot and this point; if either item was
                // swapped, restacked or had its data changed meanwhile, the merge is abandoned.
                if (receiver.m_itemData != leftData || candidate.m_itemData != rightData
                    || leftData.m_stack != expectedLeftStack || rightData.m_stack != expectedRightStack
                    || !SameData(leftData.m_customData, left) || !SameData(rightData.m_customData, right))
                    return false;
                // Providers own disjoint prefixes, so applying their deltas in order cannot
                // overwrite one another's keys; unowned keys keep the receiver's values, already
                // shown equal.
                foreach (var delta in results) foreach (var pair in delta) left[pair.Key] = pair.Value;
                // A new dictionary replaces the old one rather than editing it, so nothing outside
                // sees a half-merged state.
                leftData.m_customData = left;
                return true;
            }
            catch (Exception) { return false; }
        }
        private static bool Owned(string key, Provider[] providers)
        {
            foreach (Provider provider in providers) if (key.StartsWith(provider.Prefix, StringComparison.Ordinal)) return true;
            return false;
        }
        /// <summary>
        /// Keys without '#' are accepted; of keys with '#', only the exact EpicMagicKey string is.
        /// </summary>
        private static bool UnsupportedNamespace(string key)
        {
            return key.IndexOf('#') >= 0 && key != EpicMagicKey;
        }
        private static bool IsProviderType(Type type)
            => type?.FullName == Standard || type?.FullName == Vapok;
        /// <summary>
        /// Requires exactly one prefix (the check) and one postfix (the apply) from this type, each
        /// registered under the Harmony id expected for its variant and not wrapped in try/catch.
        /// </summary>
        private static Patch[] InventoryPair(Patches info, Type type)
        {
            Patch[] prefixes = info.Prefixes.Where(patch => patch.PatchMethod.DeclaringType == type
                && (patch.PatchMethod.Name == InventoryCheck || patch.PatchMethod.Name == InventoryApply)).ToArray();
            Patch[] postfixes = info.Postfixes.Where(patch => patch.PatchMethod.DeclaringType == type
                && (patch.PatchMethod.Name == InventoryCheck || patch.PatchMethod.Name == InventoryApply)).ToArray();
            string owner = type.FullName == Vapok ? "vapok.common.ItemDataManager" : "org.bepinex.helpers.ItemDataManager";
            Require(prefixes.Length == 1 && postfixes.Length == 1 && prefixes[0].PatchMethod.Name == InventoryCheck && postfixes[0].PatchMethod.Name == InventoryApply
                && prefixes[0].owner == owner && postfixes[0].owner == owner
                && !prefixes[0].wrapTryCatch && !postfixes[0].wrapTryCatch, "incomplete or changed ItemDataManager inventory patch pair");
            return new[] { prefixes[0], postfixes[0] };
        }
        private static void RequireParameterNames(MethodInfo method, params string[] names)
        {
            Require(method.GetParameters().Select(parameter => parameter.Name).SequenceEqual(names)
                && !method.GetCustomAttributes(typeof(HarmonyArgument), false).Any()
                && !method.DeclaringType.GetCustomAttributes(typeof(HarmonyArgument), false).Any()
                && method.GetParameters().All(parameter => !parameter.GetCustomAttributes(typeof(HarmonyArgument), false).Any()),
                "ItemDataManager inventory Harmony binding");
        }
        /// <summary>
        /// Hashes the plain fingerprint plus one line per exception-block marker, indexed by count
        /// of preceding non-Nop instructions; a catch on the third real instruction adds
        /// "2:BeginCatchBlock:System.Exception", so added Nops leave the hash unchanged.
        /// </summary>
        private static void MatchWithExceptionFlow(MethodInfo method, string expected)
        {
            List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(method);
            // The copies have their blocks cleared so the first line covers only instructions,
            // with block placement recorded separately below.
            StringBuilder flow = new StringBuilder(FeedEpicLootStackCompatibility.Fingerprint(original.Select(instruction => new CodeInstruction(instruction) { blocks = new List<ExceptionBlock>() }).ToList())).Append('\n');
            int logical = 0;
            foreach (CodeInstruction instruction in original)
            {
                foreach (ExceptionBlock block in instruction.blocks) flow.Append(logical).Append(':').Append(block.blockType).Append(':').Append(block.catchType?.FullName ?? "").Append('\n');
                if (instruction.opcode != OpCodes.Nop) logical++;
            }
            using (SHA256 sha = SHA256.Create())
                Require(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(flow.ToString()))).Replace("-", "") == expected,
                    "unrecognized relevant method/exception flow " + method.DeclaringType?.FullName + "." + method.Name);
        }
        /// <summary>
        /// True only when both hold the same key set with equal values; a null actual never
        /// matches.
        /// </summary>
        private static bool SameData(Dictionary<string, string> actual, Dictionary<string, string> expected)
        {
            if (actual == null || actual.Count != expected.Count) return false;
            foreach (var pair in expected) if (!actual.TryGetValue(pair.Key, out string value) || value != pair.Value) return false;
            return true;
        }
        /// <summary>
        /// GetMethodBody excludes abstract or extern methods, whose IL could not be fingerprinted.
        /// </summary>
        private static bool HasSignature(MethodInfo method, Type result, params Type[] parameters)
            => method.IsStatic && !method.ContainsGenericParameters && method.ReturnType == result
                && method.GetMethodBody() != null
                && method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameters);
        /// <summary>
        /// GetMethod matches parameter types through a binder; HasSignature then demands exact
        /// types, a static method and the exact return type.
        /// </summary>
        private static MethodInfo Method(Type type, string name, Type result, params Type[] parameters)
        {
            MethodInfo method = type.GetMethod(name, Declared, null, parameters, null);
            Require(method != null && HasSignature(method, result, parameters), type.FullName + "." + name + " signature");
            return method;
        }
        /// <summary>
        /// Compares the string returned by Fingerprint for the unpatched IL directly against the
        /// expected value.
        /// </summary>
        private static void Match(MethodInfo method, string expected)
            => Require(FeedEpicLootStackCompatibility.Fingerprint(PatchProcessor.GetOriginalInstructions(method)) == expected,
                "unrecognized relevant method body " + method.DeclaringType?.FullName + "." + method.Name);
        /// <summary>
        /// Every contract failure throws the same exception type with a shared prefix, so callers
        /// can treat any mismatch as one unsupported case.
        /// </summary>
        private static void Require(bool condition, string reason) { if (!condition) throw new InvalidOperationException("Unsupported ItemDataManager stack contract: " + reason); }
    }
}
