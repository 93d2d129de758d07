// Stand-in for the game's creature classes (Character, Humanoid, Player, IDoodadController, BaseAI, MonsterAI, Tameable,
// Procreation, Growup, EggGrow, Sadle, ZSyncAnimation, SEMan, StatusEffect, Attack), which can't be had here.
// Private fields keep the game's names, since the mod reads them by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned
    }

    /// <summary>
    /// Characters join this list in Awake and are never taken out of it here, so destroyed ones
    /// stay listed; the game removes each one in OnDestroy.
    /// </summary>
    private static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> Instances => s_characters;
    public static List<Character> GetAllCharacters() => s_characters;

    public string m_name = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_flying;
    public float m_health = 10f;
    private ZNetView m_nview;
    private float m_waterLevel = -10000f;
    private float m_tarLevel = -10000f;
    private float m_currentHealth = -1f;
    private float m_maxHealth = -1f;
    private int m_level = 1;
    private bool m_tamed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsEncumbered() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public string GetHoverName() => m_name;
    // A creature's hover text is its Tameable's, as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetComponent<Tameable>() is Tameable tameable ? tameable.GetHoverText() : string.Empty;
    public int GetLevel() => m_level;
    /// <summary>
    /// The level is kept only in this field here; the game also writes it to the creature's ZDO and
    /// sets up max health from it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level) => m_level = Math.Max(1, level);
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; m_nview?.GetZDO()?.Set(ZDOVars.s_tamed, tamed); }
    public float GetMaxHealth() => m_maxHealth < 0f ? m_health : m_maxHealth;
    public void SetMaxHealth(float health) => m_maxHealth = health;
    public float GetHealth() => m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Max(0f, health);
    /// <summary>
    /// showText is ignored here; in the game it shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    public bool IsDead() => GetHealth() <= 0f;
    public bool InWater() => m_waterLevel > transform.position.y;
    /// <summary>
    /// These points are fixed heights above the position here; the game takes them from the
    /// creature's collider and eye.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    private float m_attackDrawTime;
    private PieceTable m_buildPieces;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public PieceTable GetBuildTool() => m_buildPieces;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    // Using an item from the inventory: on the hovered creature when it takes it, else the game says it can't.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = (this as Player)?.GetHoverObject();
        Tameable tameable = hover != null ? hover.GetComponentInParent<Tameable>() : null;
        if (tameable != null && tameable.UseItem(this, item)) return;
        (this as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f;
    public float m_maxCarryWeight = 300f;
    private long m_playerID;
    private IDoodadController m_doodadController;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private bool m_crouching;
    private Heightmap.Biome m_currentBiome;
    private readonly SEMan m_seman = new SEMan();
    private ZSyncAnimation m_zanim;
    public string LastMessage { get; private set; }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (player != null && Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    // The inventory reports its changes to its player, as Humanoid's Awake hooks them up in the game.
    protected override void Awake() { base.Awake(); m_inventory.m_onChanged = OnInventoryChanged; }
    /// <summary>
    /// Players join s_players on their first Update and never leave it here; the game adds them in
    /// Awake and removes them in OnDestroy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (!s_players.Contains(this)) s_players.Add(this); }
    /// <summary>
    /// Empty here, so no attack input is read; in the game it starts attacks from the player's
    /// input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt) { }
    /// <summary>
    /// Only crouch and a saddle's movement are used here; attack, jump, block, dodge and the other
    /// inputs are ignored, while the game acts on them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_crouching = crouch;
        if (m_doodadController is Sadle saddle) saddle.ApplyControlls(movedir, transform.forward, run, autoRun, blockHold);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_doodadController is Sadle saddle) saddle.OnUseStop(this);
        m_doodadController = null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInventoryChanged() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome) => m_currentBiome = biome.Biome;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController is Sadle;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_name = name; }
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public bool IsCrouching() => m_crouching;
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim ?? (m_zanim = GetComponent<ZSyncAnimation>());
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        LastMessage = msg;
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public interface IDoodadController { }

public class SEMan
{
    private readonly HashSet<StatusEffect.StatusAttribute> m_attributes = new HashSet<StatusEffect.StatusAttribute>();
    public void AddStatusAttribute(StatusEffect.StatusAttribute attribute) => m_attributes.Add(attribute);
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => m_attributes.Contains(value);
}

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4, TamingBoost = 8 }
}

public class Attack
{
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public string m_drawAnimationState = string.Empty;
}

public class BaseAI : MonoBehaviour
{
    private Tameable m_tamable;
    private ZSyncAnimation m_animator;
    private bool m_alerted;
    /// <summary>
    /// The spawn time is taken when the component is created, so it starts again on every load; the
    /// game keeps it in the creature's ZDO.
    /// </summary>
    private readonly DateTime m_spawnTime = Now();
    private static DateTime Now() => ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow;
    protected void Awake() => m_tamable = GetComponent<Tameable>();
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public TimeSpan GetTimeSinceSpawned() => Now() - m_spawnTime;
    /// <summary>
    /// Every target counts as reachable here; the game asks its pathfinder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HavePath(Vector3 target) => true;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private const float WalkSpeed = 2f;

    private void Update() => UpdateConsumeItem(Time.deltaTime);

    // Now and then a creature that isn't fed looks for food it eats; it walks to the food and eats one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            Tameable tameable = GetComponent<Tameable>();
            if (tameable != null && !tameable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (!m_consumeTarget) return false;
        Vector3 way = m_consumeTarget.transform.position - transform.position;
        way.y = 0f;
        if (way.magnitude > m_consumeRange)
        {
            // The creature is moved by its transform at a fixed speed here, where the game walks
            // it with its AI movement and pathfinding.
            transform.position += way.normalized * Mathf.Min(WalkSpeed * dt, way.magnitude);
            return true;
        }
        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        m_onConsumedItem?.Invoke(eaten);
        if (--eaten.m_itemData.m_stack > 0) eaten.Save();
        else ZNetScene.instance.Destroy(eaten.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance > maxRange || !CanConsume(drop.m_itemData)) continue;
            closest = drop;
            maxRange = distance;
        }
        return closest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsume(ItemDrop.ItemData item) =>
        m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public bool m_commandable;
    public float m_tamingBoostMultiplier = 2f;
    public EffectList m_sootheEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public ZNetView m_nview;
    private Character m_character;
    // Fed and taming state and the name live in the creature's ZDO, as the game keeps them.
    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;
    private bool m_haveSaddle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        if (TryGetComponent(out MonsterAI monsterAI)) monsterAI.m_onConsumedItem += OnConsumedItem;
    }
    public bool IsTamed() => m_character != null && m_character.IsTamed();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry() => Zdo == null || (ZNet.instance.GetTime() - new DateTime(Zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > m_fedDuration;
    // The game's own feeding: a creature that ate is fed from now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item) => Zdo?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    // The game's own use of an item on a creature (putting on a saddle) is not part of this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Only the name and a tame mark appear here; the game's text also shows hunger, taming
    /// progress and commands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => (m_character != null ? m_character.GetHoverName() : Zdo?.GetString(ZDOVars.s_tamedName, string.Empty)) + (IsTamed() ? " (tame)" : string.Empty);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSaddle() => m_haveSaddle && m_saddle != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetRemainingTime() => Zdo == null ? m_tamingTime : Zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetName(long sender, string name, string authorId) => Zdo?.Set(ZDOVars.s_tamedName, name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSaddle(bool enabled) => m_haveSaddle = enabled;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        Zdo?.Set(ZDOVars.s_tameTimeLeft, 0f);
        if (m_character != null) m_character.SetTamed(true);
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public GameObject m_offspring;
    private ZNetView m_nview;
    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private Tameable m_tameable;
    private bool m_pregnant;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsPregnant() => m_pregnant;

    // Now and then a tame creature becomes pregnant, while fewer of its kind and its young than the
    // most are within range of it (measured in all three directions).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        // Pregnancy here only sets a flag that nothing clears, and no young is ever born; the game
        // also needs a partner nearby and love points, and gives birth after a set time.
        if (!m_nview.IsOwner() || !m_tameable.IsTamed() || IsPregnant() || m_offspring == null) return;
        m_myPrefab ??= ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        m_offspringPrefab ??= ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
        int near = new[] { m_myPrefab, m_offspringPrefab }.Distinct().Sum(prefab => ZNetScene.instance.CountInstances(prefab, transform.position, m_totalCheckRange));
        if (near < m_maxCreatures) m_pregnant = true;
    }
}

public class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    private static readonly System.Random s_random = new System.Random();
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    // Public because the mod also reads it directly in a patch.
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(GrowUpdate), 10f, 10f);
    }
    // On the owner, once the grow time has passed since spawning, the grown form takes this one's place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetComponent<BaseAI>()?.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        Character grown = Instantiate(GetPrefab(), transform.position, transform.rotation).GetComponent<Character>();
        // Only tameness passes to the grown form here; the game also gives it the young one's
        // level.
        if (m_inheritTame && grown != null) grown.SetTamed(GetComponent<Character>()?.IsTamed() == true);
        ZNetScene.instance.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetPrefab()
    {
        if (m_altGrownPrefabs == null || m_altGrownPrefabs.Count == 0) return m_grownPrefab;
        float total = 0f;
        foreach (GrownEntry entry in m_altGrownPrefabs) total += entry.m_weight;
        float pick = (float)(s_random.NextDouble() * total);
        foreach (GrownEntry entry in m_altGrownPrefabs)
        {
            if (pick < entry.m_weight) return entry.m_prefab;
            pick -= entry.m_weight;
        }
        return m_altGrownPrefabs[m_altGrownPrefabs.Count - 1].m_prefab;
    }
}

public class EggGrow : MonoBehaviour
{
    /// <summary>
    /// Nothing here reads the grow settings, so an egg never hatches; in the game it becomes its
    /// grown prefab after the grow time, when it is kept warm and, if required, under a roof.
    /// </summary>
    public float m_growTime = 60f;
    public bool m_requireUnderRoof = true;
    public float m_requireCoverPercentige = 0.7f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private ItemDrop m_item;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    // The egg's hover text: its item's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_item != null ? m_item.m_itemData.m_shared.m_name : string.Empty;
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tambable;
    private int m_speed;
    private float m_stamina = -1f;
    private float m_riderSkill;
    private bool m_localUser;

    // The saddle sits on its creature and shares the creature's network object.
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
    }

    // Riding goes on each frame while a local player holds the saddle.
    private void Update() { if (m_localUser) UpdateRiding(Time.deltaTime); }

    // A player takes the reins; the local player rides on this peer.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!(character is Player player) || player.IsRiding()) return false;
        m_localUser = player == Player.m_localPlayer;
        player.StartDoodadControl(this);
        return true;
    }

    public void OnUseStop(Player player) { if (player == Player.m_localPlayer) m_localUser = false; }

    public Character GetCharacter() => m_character ?? (m_character = GetComponentInParent<Character>());
    public float GetStamina() => m_stamina < 0f ? m_maxStamina : m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetRiderSkill() => m_riderSkill;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsLocalUser() => m_localUser;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetStamina(float stamina) => m_stamina = Mathf.Clamp(stamina, 0f, m_maxStamina);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseStamina(float v) => SetStamina(GetStamina() - v);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStamina(float dt)
    {
        Tameable tameable = m_tambable ?? GetComponentInParent<Tameable>();
        bool hungry = tameable != null && tameable.IsHungry();
        SetStamina(GetStamina() + (hungry ? m_staminaRegenHungry : m_staminaRegen) * dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateRiding(float dt)
    {
        UpdateStamina(dt);
        return m_localUser;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        // Speed 0 stands, 1 walks, 2 runs.
        m_speed = moveDir.magnitude > 0f ? (run ? 2 : 1) : 0;
        if (run && moveDir.magnitude > 0f) UseStamina(m_runStaminaDrain * 0.02f);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public string LastTrigger { get; private set; }
    /// <summary>
    /// Triggers and values are only recorded here and m_animator is never used, while the game sets
    /// them on the animator and syncs them to other peers.
    /// </summary>
    public void SetTrigger(string name) => LastTrigger = name;
    public void SetBool(string name, bool value) => m_values[name] = value;
    public void SetFloat(string name, float value) => m_values[name] = value;
}
