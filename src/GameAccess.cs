/*
 * Binds private game fields and methods once, in static initializers, and exposes them as
 * extension methods. Each field accessor returns a ref to the field itself, so assigning through
 * it changes the live object. Each method accessor calls a delegate built once, not a reflection
 * lookup on each call. If any initializer throws, for example because a member cannot be bound,
 * the whole type fails to initialize and none of its accessors work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    // Centralized typed access to private Valheim fields and methods used by the mod.
    internal static class GameAccess
    {
        /// <summary>
        /// FieldRefAccess binds the private field by name once; calling the ref delegate with an
        /// instance gives that instance's field.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> BaseAITameable =
            AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
        /// <summary>
        /// Assigning to the returned ref writes the BaseAI's own tameable field.
        /// </summary>
        internal static ref Tameable TameableComponent(this BaseAI instance) => ref BaseAITameable(instance);

        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNetworkView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// Character, Container, EggGrow, Growup, Procreation and Sadle each get a NetworkView
        /// overload, and the compiler picks one by the receiver's static type.
        /// </summary>
        internal static ref ZNetView NetworkView(this Character instance) => ref CharacterNetworkView(instance);

        private static readonly AccessTools.FieldRef<Character, float> CharacterWaterLevel =
            AccessTools.FieldRefAccess<Character, float>("m_waterLevel");
        /// <summary>
        /// Returned by ref, so callers can both read and overwrite the character's water level.
        /// </summary>
        internal static ref float WaterLevel(this Character instance) => ref CharacterWaterLevel(instance);

        private static readonly AccessTools.FieldRef<Character, float> CharacterTarLevel =
            AccessTools.FieldRefAccess<Character, float>("m_tarLevel");
        internal static ref float TarLevel(this Character instance) => ref CharacterTarLevel(instance);

        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNetworkView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// The feed-barrel code uses this to check and claim container ownership and to read the
        /// container's ZDO.
        /// </summary>
        internal static ref ZNetView NetworkView(this Container instance) => ref ContainerNetworkView(instance);

        private static readonly AccessTools.FieldRef<Container, Piece> ContainerContainerPiece =
            AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        /// <summary>
        /// Gives the Piece component the container stores for itself.
        /// </summary>
        internal static ref Piece ContainerPiece(this Container instance) => ref ContainerContainerPiece(instance);

        private static readonly AccessTools.FieldRef<EggGrow, ZNetView> EggGrowNetworkView =
            AccessTools.FieldRefAccess<EggGrow, ZNetView>("m_nview");
        internal static ref ZNetView NetworkView(this EggGrow instance) => ref EggGrowNetworkView(instance);

        private static readonly AccessTools.FieldRef<EggGrow, ItemDrop> EggGrowEggItem =
            AccessTools.FieldRefAccess<EggGrow, ItemDrop>("m_item");
        /// <summary>
        /// Gives the ItemDrop that the EggGrow holds in its item field.
        /// </summary>
        internal static ref ItemDrop EggItem(this EggGrow instance) => ref EggGrowEggItem(instance);

        private static readonly AccessTools.FieldRef<Growup, ZNetView> GrowupNetworkView =
            AccessTools.FieldRefAccess<Growup, ZNetView>("m_nview");
        internal static ref ZNetView NetworkView(this Growup instance) => ref GrowupNetworkView(instance);

        private static readonly AccessTools.FieldRef<Procreation, ZNetView> ProcreationNetworkView =
            AccessTools.FieldRefAccess<Procreation, ZNetView>("m_nview");
        internal static ref ZNetView NetworkView(this Procreation instance) => ref ProcreationNetworkView(instance);

        private static readonly AccessTools.FieldRef<Procreation, GameObject> ProcreationOwnPrefab =
            AccessTools.FieldRefAccess<Procreation, GameObject>("m_myPrefab");
        /// <summary>
        /// Own prefab and offspring prefab are separate fields on Procreation and are bound
        /// separately.
        /// </summary>
        internal static ref GameObject OwnPrefab(this Procreation instance) => ref ProcreationOwnPrefab(instance);

        private static readonly AccessTools.FieldRef<Procreation, GameObject> ProcreationOffspringPrefab =
            AccessTools.FieldRefAccess<Procreation, GameObject>("m_offspringPrefab");
        internal static ref GameObject OffspringPrefab(this Procreation instance) => ref ProcreationOffspringPrefab(instance);

        private static readonly AccessTools.FieldRef<Procreation, Tameable> ProcreationTameableComponent =
            AccessTools.FieldRefAccess<Procreation, Tameable>("m_tameable");
        internal static ref Tameable TameableComponent(this Procreation instance) => ref ProcreationTameableComponent(instance);

        private static readonly AccessTools.FieldRef<Sadle, ZNetView> SadleNetworkView =
            AccessTools.FieldRefAccess<Sadle, ZNetView>("m_nview");
        internal static ref ZNetView NetworkView(this Sadle instance) => ref SadleNetworkView(instance);

        private static readonly AccessTools.FieldRef<Sadle, int> SadleRidingSpeed =
            AccessTools.FieldRefAccess<Sadle, int>("m_speed");
        /// <summary>
        /// The speed field is bound as an int, so callers read and write it as an integer.
        /// </summary>
        internal static ref int RidingSpeed(this Sadle instance) => ref SadleRidingSpeed(instance);

        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> BaseAISyncedAnimator =
            AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
        /// <summary>
        /// Both this field and UnityAnimator below are named m_animator but live on different
        /// types, so they are bound separately; chaining them goes from a BaseAI to its Unity
        /// Animator.
        /// </summary>
        internal static ref ZSyncAnimation SyncedAnimator(this BaseAI instance) => ref BaseAISyncedAnimator(instance);

        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> ZSyncAnimationUnityAnimator =
            AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");
        internal static ref Animator UnityAnimator(this ZSyncAnimation instance) => ref ZSyncAnimationUnityAnimator(instance);

        private static readonly AccessTools.FieldRef<Humanoid, float> HumanoidAttackDrawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        internal static ref float AttackDrawTime(this Humanoid instance) => ref HumanoidAttackDrawTime(instance);

        private static readonly AccessTools.FieldRef<Inventory, int> InventoryInventoryWidth =
            AccessTools.FieldRefAccess<Inventory, int>("m_width");
        /// <summary>
        /// Writing width or height through these refs changes the inventory's grid size directly
        /// and calls none of its own methods; Changed below can be invoked afterwards.
        /// </summary>
        internal static ref int InventoryWidth(this Inventory instance) => ref InventoryInventoryWidth(instance);

        private static readonly AccessTools.FieldRef<Inventory, int> InventoryInventoryHeight =
            AccessTools.FieldRefAccess<Inventory, int>("m_height");
        internal static ref int InventoryHeight(this Inventory instance) => ref InventoryInventoryHeight(instance);

        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ObjectDBItemHashes =
            AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");
        /// <summary>
        /// Returns ObjectDB's live lookup table, so any entry added or removed through it changes
        /// what ObjectDB finds by hash.
        /// </summary>
        internal static ref Dictionary<int, GameObject> ItemHashes(this ObjectDB instance) => ref ObjectDBItemHashes(instance);

        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>> ObjectDBItemDataPrefabs =
            AccessTools.FieldRefAccess<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>>("m_itemByData");
        /// <summary>
        /// The map from shared item data to prefab; it is also live, not a copy.
        /// </summary>
        internal static ref Dictionary<ItemDrop.ItemData.SharedData, GameObject> ItemDataPrefabs(this ObjectDB instance) => ref ObjectDBItemDataPrefabs(instance);

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> ZNetSceneNamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// Live prefab table of ZNetScene, keyed by int hash.
        /// </summary>
        internal static ref Dictionary<int, GameObject> NamedPrefabs(this ZNetScene instance) => ref ZNetSceneNamedPrefabs(instance);

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> ZNetSceneInstances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// ZNetScene's live map from each ZDO to the ZNetView instantiated for it.
        /// </summary>
        internal static ref Dictionary<ZDO, ZNetView> Instances(this ZNetScene instance) => ref ZNetSceneInstances(instance);

        private static readonly AccessTools.FieldRef<ZNetView, IDictionary> ZNetViewRpcHandlers =
            AccessTools.FieldRefAccess<ZNetView, IDictionary>("m_functions");
        /// <summary>
        /// Bound as the non-generic IDictionary, so keys and values come back as object and the
        /// caller must cast them.
        /// </summary>
        internal static ref IDictionary RpcHandlers(this ZNetView instance) => ref ZNetViewRpcHandlers(instance);

        private static readonly AccessTools.FieldRef<ZRoutedRpc, IDictionary> ZRoutedRpcRpcHandlers =
            AccessTools.FieldRefAccess<ZRoutedRpc, IDictionary>("m_functions");
        /// <summary>
        /// ZRoutedRpc's handler table, bound the same way as the ZNetView one above.
        /// </summary>
        internal static ref IDictionary RpcHandlers(this ZRoutedRpc instance) => ref ZRoutedRpcRpcHandlers(instance);

        private static readonly AccessTools.FieldRef<ZRoutedRpc, long> ZRoutedRpcPeerId =
            AccessTools.FieldRefAccess<ZRoutedRpc, long>("m_id");
        /// <summary>
        /// The peer id that the routed RPC instance stores for itself.
        /// </summary>
        internal static ref long PeerId(this ZRoutedRpc instance) => ref ZRoutedRpcPeerId(instance);

        private static readonly AccessTools.FieldRef<GameCamera, Camera> GameCameraGameCameraComponent =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
        internal static ref Camera GameCameraComponent(this GameCamera instance) => ref GameCameraGameCameraComponent(instance);

        private static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> LocalizationTranslations =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
        internal static ref Dictionary<string, string> Translations(this Localization instance) => ref LocalizationTranslations(instance);

        private static readonly AccessTools.FieldRef<HotkeyBar, List<ItemDrop.ItemData>> HotkeyBarHotbarItems =
            AccessTools.FieldRefAccess<HotkeyBar, List<ItemDrop.ItemData>>("m_items");
        internal static ref List<ItemDrop.ItemData> HotbarItems(this HotkeyBar instance) => ref HotkeyBarHotbarItems(instance);

        private static readonly AccessTools.FieldRef<HotkeyBar, IList> HotkeyBarHotbarElements =
            AccessTools.FieldRefAccess<HotkeyBar, IList>("m_elements");
        /// <summary>
        /// Bound as the non-generic IList, so elements come back as object.
        /// </summary>
        internal static ref IList HotbarElements(this HotkeyBar instance) => ref HotkeyBarHotbarElements(instance);


        /// <summary>
        /// DeclaredMethod looks only at methods declared on BaseAI itself and matches the given
        /// parameter types; MethodDelegate turns the instance method into a delegate whose first
        /// parameter is the instance.
        /// </summary>
        private static readonly Func<BaseAI, Vector3, bool> BaseAIHavePath =
            AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.DeclaredMethod(typeof(BaseAI), "HavePath", new Type[] { typeof(Vector3) }));
        /// <summary>
        /// The feed-barrel code calls this to reject drop spots the animal cannot walk to.
        /// </summary>
        internal static bool HavePath(this BaseAI instance, Vector3 target) => BaseAIHavePath(instance, target);

        private static readonly Action<Container> ContainerSave =
            AccessTools.MethodDelegate<Action<Container>>(AccessTools.DeclaredMethod(typeof(Container), "Save", Array.Empty<Type>()));
        /// <summary>
        /// Called by the feed-barrel code right after an item is removed and before it is dropped.
        /// </summary>
        internal static void Save(this Container instance) => ContainerSave(instance);

        private static readonly Func<Growup, GameObject> GrowupGetPrefab =
            AccessTools.MethodDelegate<Func<Growup, GameObject>>(AccessTools.DeclaredMethod(typeof(Growup), "GetPrefab", Array.Empty<Type>()));
        internal static GameObject GetPrefab(this Growup instance) => GrowupGetPrefab(instance);

        private static readonly Action<Humanoid, PieceTable> HumanoidSetPlaceMode =
            AccessTools.MethodDelegate<Action<Humanoid, PieceTable>>(AccessTools.DeclaredMethod(typeof(Humanoid), "SetPlaceMode", new Type[] { typeof(PieceTable) }));
        internal static void SetPlaceMode(this Humanoid instance, PieceTable buildPieces) => HumanoidSetPlaceMode(instance, buildPieces);

        private static readonly Action<Inventory, bool, bool> InventoryChanged =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.DeclaredMethod(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) }));
        /// <summary>
        /// Both flags default to false, so a plain call passes false for each.
        /// </summary>
        internal static void Changed(this Inventory instance, bool success = false, bool cheatedStateChanged = false) => InventoryChanged(instance, success, cheatedStateChanged);

        private static readonly Func<Procreation, bool> ProcreationIsPregnant =
            AccessTools.MethodDelegate<Func<Procreation, bool>>(AccessTools.DeclaredMethod(typeof(Procreation), "IsPregnant", Array.Empty<Type>()));
        /// <summary>
        /// Only reads the pregnancy state; it does not change it.
        /// </summary>
        internal static bool IsPregnant(this Procreation instance) => ProcreationIsPregnant(instance);

        private static readonly Func<Sadle, bool> SadleIsLocalUser =
            AccessTools.MethodDelegate<Func<Sadle, bool>>(AccessTools.DeclaredMethod(typeof(Sadle), "IsLocalUser", Array.Empty<Type>()));
        internal static bool IsLocalUser(this Sadle instance) => SadleIsLocalUser(instance);

        private static readonly Action<Sadle, float> SadleSetStamina =
            AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.DeclaredMethod(typeof(Sadle), "SetStamina", new Type[] { typeof(float) }));
        /// <summary>
        /// SetStamina passes a value to set, while UseStamina passes an amount to use; both are
        /// bound from Sadle with a single float parameter.
        /// </summary>
        internal static void SetStamina(this Sadle instance, float stamina) => SadleSetStamina(instance, stamina);

        private static readonly Action<Sadle, float> SadleUseStamina =
            AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.DeclaredMethod(typeof(Sadle), "UseStamina", new Type[] { typeof(float) }));
        internal static void UseStamina(this Sadle instance, float stamina) => SadleUseStamina(instance, stamina);

        private static readonly Func<Tameable, bool> TameableHaveSaddle =
            AccessTools.MethodDelegate<Func<Tameable, bool>>(AccessTools.DeclaredMethod(typeof(Tameable), "HaveSaddle", Array.Empty<Type>()));
        internal static bool HaveSaddle(this Tameable instance) => TameableHaveSaddle(instance);

        private static readonly Func<Tameable, float> TameableGetRemainingTime =
            AccessTools.MethodDelegate<Func<Tameable, float>>(AccessTools.DeclaredMethod(typeof(Tameable), "GetRemainingTime", Array.Empty<Type>()));
        internal static float GetRemainingTime(this Tameable instance) => TameableGetRemainingTime(instance);

        private static readonly Action<Tameable, long, string, string> TameableRPC_SetName =
            AccessTools.MethodDelegate<Action<Tameable, long, string, string>>(AccessTools.DeclaredMethod(typeof(Tameable), "RPC_SetName", new Type[] { typeof(long), typeof(string), typeof(string) }));
        /// <summary>
        /// Arguments are passed in order as sender, name and authorId, the same order as the bound
        /// parameter types.
        /// </summary>
        internal static void RPC_SetName(this Tameable instance, long sender, string name, string authorId) => TameableRPC_SetName(instance, sender, name, authorId);

        private static readonly Action<Tameable, bool> TameableSetSaddle =
            AccessTools.MethodDelegate<Action<Tameable, bool>>(AccessTools.DeclaredMethod(typeof(Tameable), "SetSaddle", new Type[] { typeof(bool) }));
        /// <summary>
        /// The bool argument is passed straight through to SetSaddle.
        /// </summary>
        internal static void SetSaddle(this Tameable instance, bool enabled) => TameableSetSaddle(instance, enabled);

        private static readonly Action<Tameable> TameableTame =
            AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.DeclaredMethod(typeof(Tameable), "Tame", Array.Empty<Type>()));
        internal static void Tame(this Tameable instance) => TameableTame(instance);

        private static readonly Func<ZRoutedRpc, long> ZRoutedRpcGetServerPeerID =
            AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), "GetServerPeerID", Array.Empty<Type>()));
        /// <summary>
        /// Returns the id the routed RPC instance gives for the server peer.
        /// </summary>
        internal static long GetServerPeerID(this ZRoutedRpc instance) => ZRoutedRpcGetServerPeerID(instance);

        private static readonly Action<Localization, string, string> LocalizationAddWord =
            AccessTools.MethodDelegate<Action<Localization, string, string>>(AccessTools.DeclaredMethod(typeof(Localization), "AddWord", new Type[] { typeof(string), typeof(string) }));
        /// <summary>
        /// Passes key and text in that order to the localization instance's AddWord.
        /// </summary>
        internal static void AddWord(this Localization instance, string key, string text) => LocalizationAddWord(instance, key, text);
    }
}
