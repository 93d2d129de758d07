// Stand-in for the BetterRiding plug-in (another mod: mount jump and attack stamina, dragon flight), which can't be had
// here. A plug-in of its own, loaded only where a host puts it in the plug-in folder. Methods the mod patches are not
// inlined, so the patches take.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterRiding
{
    [BepInPlugin("Yggdrah.BetterRiding", "BetterRiding", "1.0.0")]
    public class BetterRidingPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> EnableAttackStaminaDrain;
        public static ConfigEntry<bool> EnableJumpStaminaDrain;
        public static ConfigEntry<string> DragonPrefabs;

        private void Awake()
        {
            EnableAttackStaminaDrain = Config.Bind("Stamina", "Enable Attack Stamina Drain", true, "Mount attacks cost saddle stamina.");
            EnableJumpStaminaDrain = Config.Bind("Stamina", "Enable Jump Stamina Drain", true, "Mount jumps cost saddle stamina.");
            DragonPrefabs = Config.Bind("Flight", "Dragon Prefabs", "Dragon", "Mounts that can fly, by prefab name.");
            Behaviour.FlightControls.FlightToggleKey = Config.Bind("Flight", "Flight Toggle Key", KeyCode.F, "Starts or ends flight.");
            Behaviour.FlightControls.FlightToggleKeyController = Config.Bind("Flight", "Flight Toggle Key Controller", KeyCode.None, "Starts or ends flight.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(BetterRidingPlugin).Assembly);
        }
    }
}

namespace BetterRiding.Behaviour
{
    // Jump and attack costs of a mount, paid from its saddle's stamina.
    public class MountStaminaSystem : MonoBehaviour
    {
        public float m_jumpStaminaCost = 10f;
        public float m_attackStaminaCost = 20f;
        private Sadle m_saddle;

        private void Awake() => m_saddle = GetComponent<Sadle>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanJump() => !BetterRidingPlugin.EnableJumpStaminaDrain.Value || m_saddle.GetStamina() >= m_jumpStaminaCost;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAttack() => !BetterRidingPlugin.EnableAttackStaminaDrain.Value || m_saddle.GetStamina() >= m_attackStaminaCost;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJumpStart() { if (BetterRidingPlugin.EnableJumpStaminaDrain.Value) UseStamina(m_jumpStaminaCost); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAttackStart() { if (BetterRidingPlugin.EnableAttackStaminaDrain.Value) UseStamina(m_attackStaminaCost); }
        private void UseStamina(float v) => AccessTools.Method(typeof(Sadle), "UseStamina").Invoke(m_saddle, new object[] { v });
    }

    public static class MountController
    {
        public static bool isDragon(Sadle saddle)
        {
            Character mount = saddle == null ? null : saddle.GetCharacter();
            return mount != null && BetterRidingPlugin.DragonPrefabs.Value.Split(',').Any(name => name.Trim() == mount.gameObject.name);
        }

        // A press of the toggle key is latched, then starts or ends the ridden dragon's flight.
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_Update_Patch
        {
            public static bool wasKeyPressed;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance)
            {
                if (Input.GetKeyDown(FlightControls.FlightToggleKey.Value)) wasKeyPressed = true;
                if (!wasKeyPressed || !(__instance.GetDoodadController() is Sadle saddle) || !isDragon(saddle)) return;
                wasKeyPressed = false;
                saddle.GetCharacter().m_flying = !saddle.GetCharacter().m_flying;
            }
        }
    }

    public static class FlightControls
    {
        public static ConfigEntry<KeyCode> FlightToggleKey;
        public static ConfigEntry<KeyCode> FlightToggleKeyController;

        // A rider's jump and attack go to the mount, when its stamina allows.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        public static class Ygg_PlayerSetControls
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Player __instance, ref bool jump, ref bool attack)
            {
                if (!(__instance.GetDoodadController() is Sadle saddle)) return;
                MountStaminaSystem system = saddle.GetComponent<MountStaminaSystem>() ?? saddle.gameObject.AddComponent<MountStaminaSystem>();
                if (jump && system.CanJump()) system.OnJumpStart();
                else jump = false;
                if (attack && system.CanAttack()) system.OnAttackStart();
                else attack = false;
            }
        }
    }
}
