/*
 * Runs creature feeding (taming, growth, star levels, healing and fed time) and builds the
 * per-prefab rules that drive it from parsed YAML and the loaded prefabs. A manual feed first
 * moves items from the local inventory into a client-side escrow. It then runs a two-phase
 * exchange through the server: the server locks the target and asks the target's owner to prepare
 * a plan that fixes the accepted amount, the client returns any surplus, and then a commit goes
 * out that the owner applies once and caches. Results travel owner to server to client, where
 * consumed items leave the escrow and the rest go back to the inventory. Automatic consumption,
 * growth ticks, hover text and HUD food icons reuse the same resolved rules and effect math, and
 * per-creature progress is kept in ZDO fields. LoadYamlText fills the raw tables, and
 * RebuildRuntimeData then rewrites prefab components and replaces the resolved rule table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma;

internal static class FeedSystem
{
  /// <summary>
  /// ZDO keys on the target creature that hold the last committed transaction id and its
  /// Base64-encoded owner result. A commit that arrives again after an ownership change can then
  /// resend the stored result instead of feeding a second time.
  /// </summary>
  private static readonly int FeedTransactionHash = StringExtensionMethods.GetStableHashCode("flg_manual_feed_tx");
  private static readonly int FeedTransactionResultHash = StringExtensionMethods.GetStableHashCode("flg_manual_feed_result");
  /// <summary>
  /// Routed RPC names for the two-phase feed. Server handlers run on the server, Owner handlers run
  /// on the peer that owns the target ZDO, and Client handlers run on the requesting player's peer.
  /// </summary>
  private const string FeedPrepareServerRpc = "FLG_FeedPrepareServer";
  private const string FeedPrepareOwnerRpc = "FLG_FeedPrepareOwner";
  private const string FeedPreparedServerRpc = "FLG_FeedPreparedServer";
  private const string FeedPreparedClientRpc = "FLG_FeedPreparedClient";
  private const string FeedCommitServerRpc = "FLG_FeedCommitServer";
  private const string FeedCommitOwnerRpc = "FLG_FeedCommitOwner";
  private const string FeedResultServerRpc = "FLG_FeedResultServer";
  private const string FeedResultClientRpc = "FLG_FeedResultClient";
  /// <summary>
  /// The client resends the message for its current phase about once a second of real time. Only
  /// the Preparing phase gives up: after 30 seconds it returns the whole escrow and drops the
  /// transaction.
  /// </summary>
  private const float FeedRetryIntervalSeconds = 1f;
  private const float FeedPrepareTimeoutSeconds = 30f;
  /// <summary>
  /// Server records idle longer than these windows are handled by CleanupServerFeedTransactions.
  /// Unfinished records get two minutes and completed ones five, because completed records are kept
  /// so results can be replayed to clients that resend.
  /// </summary>
  private const long ServerFeedPrepareRetentionTicks = TimeSpan.TicksPerMinute * 2L;
  private const long ServerFeedCompletedRetentionTicks = TimeSpan.TicksPerMinute * 5L;
  /// <summary>
  /// Upper bound on tracked server transactions. At this count new prepares are refused as busy,
  /// and cleanup evicts completed records oldest first to get back below it.
  /// </summary>
  private const int MaxServerFeedTransactions = 1024;
  /// <summary>
  /// Radius around the creature in which any player with a taming-boost status raises the
  /// multiplier for automatic feeds and for growth ticks.
  /// </summary>
  private const float MeadBoostRange = 60f;
  /// <summary>
  /// Extra metres allowed beyond the requester's interact distance when the owner checks range. For
  /// example, an interact distance of 5 accepts a measured distance up to 6.
  /// </summary>
  private const float FeedRequestDistanceTolerance = 1f;
  /// <summary>
  /// Client-side transactions keyed by transaction id, using ordinal comparison to match the GUID
  /// text exactly. Each entry holds the escrowed items until a prepared failure, a timeout or a
  /// final result removes it.
  /// </summary>
  private static readonly Dictionary<string, PendingManualFeedTransaction> PendingManualFeedTransactions =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Server-side transaction records keyed by transaction id. They outlive completion, so a resent
  /// prepare or commit can be answered from the stored result without touching the target again.
  /// </summary>
  private static readonly Dictionary<string, ServerManualFeedTransaction> ServerManualFeedTransactions =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Maps a target ZDO to the one transaction currently holding it. A different transaction for the
  /// same target is refused as busy until the holder releases the lock.
  /// </summary>
  private static readonly Dictionary<ZDOID, string> ServerManualFeedLocks = [];
  /// <summary>
  /// Results this peer has already applied as owner, kept for the completed-retention window. A
  /// duplicate commit for one of these ids is answered from the cache and does not change the
  /// target.
  /// </summary>
  private static readonly Dictionary<string, OwnerCompletedFeedTransaction> OwnerCompletedFeedTransactions =
    new(StringComparer.Ordinal);
  /// <summary>
  /// The routed RPC instance the handlers were last registered on. Registration repeats only when
  /// this differs from the current instance.
  /// </summary>
  private static ZRoutedRpc? _manualFeedRpcInstance;
  /// <summary>
  /// ZDO keys for per-creature data. They hold star progress toward the next level; the
  /// level-scaled taming total together with the base, factor and level it was computed from; the
  /// tracked growth seconds and the tick they were last advanced; and the tick until which manual
  /// feeding is on cooldown.
  /// </summary>
  internal static readonly int StarProgressHash = StringExtensionMethods.GetStableHashCode("flg_star_progress");
  private static readonly int LevelScaledTameTotalHash = StringExtensionMethods.GetStableHashCode("flg_level_scaled_tame_total");
  private static readonly int LevelScaledTameBaseHash = StringExtensionMethods.GetStableHashCode("flg_level_scaled_tame_base");
  private static readonly int LevelScaledTameFactorHash = StringExtensionMethods.GetStableHashCode("flg_level_scaled_tame_factor");
  private static readonly int LevelScaledTameLevelHash = StringExtensionMethods.GetStableHashCode("flg_level_scaled_tame_level");
  internal static readonly int GrowthElapsedHash = StringExtensionMethods.GetStableHashCode("flg_growth_elapsed");
  internal static readonly int GrowthLastEvalHash = StringExtensionMethods.GetStableHashCode("flg_growth_last_eval");
  private static readonly int FeedCooldownHash = StringExtensionMethods.GetStableHashCode("flg_feed_cooldown");
  /// <summary>
  /// Rules as read from YAML, keyed by prefab name ignoring case. RebuildRuntimeData turns them
  /// into ResolvedRules against the loaded prefabs.
  /// </summary>
  private static readonly Dictionary<string, RawFeedingRule> RawRules =
    new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Global per-food values from YAML, keyed either by item name or by the formatted
  /// name-plus-quality key. ResolveFoodValue falls back to them when a food entry carries no value
  /// of its own.
  /// </summary>
  private static readonly Dictionary<string, float> FoodNumbers =
    new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// The runtime rule table. A creature takes part in feeding, hover text, mount stamina or biome
  /// rules only when its normalized prefab name has an entry here.
  /// </summary>
  private static readonly Dictionary<string, ResolvedFeedingRule> ResolvedRules =
    new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Scratch list reused by AnyNearbyPlayerHasTamingBoost to avoid a new allocation per query. It
  /// is cleared before and after each use.
  /// </summary>
  private static readonly List<Player> NearbyTamingBoostPlayers = [];
  /// <summary>
  /// Prefab names never treated as feed targets. Characters in the Players or PlayerSpawned faction
  /// are rejected separately by faction.
  /// </summary>
  private static readonly HashSet<string> ExcludedPrefabNames =
    new(StringComparer.OrdinalIgnoreCase)
    {
      "Placeable_HardRock",
      "Player"
    };
  /// <summary>
  /// Feed constants used by any rule that has no feed section of its own. They are replaced on each
  /// successful YAML load.
  /// </summary>
  private static RawFeedValues FeedDefaults = new();
  /// <summary>
  /// One-entry cache of the last augmented hover text. It is reused while the target instance, the
  /// whole-second time bucket, the UI flag state, the original text and the language all stay the
  /// same; any change rebuilds it.
  /// </summary>
  private static int _hoverTextTargetId;
  private static int _hoverTextTimeBucket = -1;
  private static int _hoverTextUiState = -1;
  private static string _hoverTextOriginal = string.Empty;
  private static string _hoverTextLanguage = string.Empty;
  private static string _hoverTextResult = string.Empty;
  /// <summary>
  /// One-entry cache of the egg cover result for one egg and one whole second.
  /// Cover.GetCoverForPoint therefore runs at most once per second for the hovered egg.
  /// </summary>
  private static int _eggCoverTargetId;
  private static int _eggCoverTimeBucket = -1;
  private static bool _eggNeedsMoreCover;
  /// <summary>
  /// Registers all eight feed handlers on the current routed RPC instance. It returns early when
  /// there is no instance or the handlers are already on this one, so calling it repeatedly is
  /// harmless; a new instance gets a fresh registration.
  /// </summary>
  internal static void RegisterManualFeedNetworkRpcs()
  {
    ZRoutedRpc? routedRpc = ZRoutedRpc.instance;
    if (routedRpc == null || ReferenceEquals(_manualFeedRpcInstance, routedRpc))
      return;

    RegisterManualFeedRpc(routedRpc, FeedPrepareServerRpc, ReceiveFeedPrepareOnServer);
    RegisterManualFeedRpc(routedRpc, FeedPrepareOwnerRpc, ReceiveFeedPrepareOnOwner);
    RegisterManualFeedRpc(routedRpc, FeedPreparedServerRpc, ReceiveFeedPreparedOnServer);
    RegisterManualFeedRpc(routedRpc, FeedPreparedClientRpc, ReceiveFeedPreparedOnClient);
    RegisterManualFeedRpc(routedRpc, FeedCommitServerRpc, ReceiveFeedCommitOnServer);
    RegisterManualFeedRpc(routedRpc, FeedCommitOwnerRpc, ReceiveFeedCommitOnOwner);
    RegisterManualFeedRpc(routedRpc, FeedResultServerRpc, ReceiveFeedResultOnServer);
    RegisterManualFeedRpc(routedRpc, FeedResultClientRpc, ReceiveFeedResultOnClient);
    _manualFeedRpcInstance = routedRpc;
  }

  /// <summary>
  /// Checks the handler table for the name's stable hash first, so a name already registered on
  /// this instance is not registered twice.
  /// </summary>
  private static void RegisterManualFeedRpc(ZRoutedRpc routedRpc, string name, Action<long, ZPackage> handler)
  {
    if (!GameAccess.RpcHandlers(routedRpc).Contains(name.GetStableHashCode()))
      routedRpc.Register<ZPackage>(name, handler);
  }

  /// <summary>
  /// Clears every transaction table and forgets the registered RPC instance. Preparing client
  /// transactions still hold their full escrow, so those items are handed back to the local player
  /// before the tables are cleared.
  /// </summary>
  private static void ShutdownManualFeedTransactions()
  {
    Player? player = Player.m_localPlayer;
    foreach (PendingManualFeedTransaction transaction in PendingManualFeedTransactions.Values)
    {
      if (transaction.Phase == ManualFeedClientPhase.Preparing && player != null)
        ReturnEscrowItems(player, transaction, CountEscrowItems(transaction));
    }

    PendingManualFeedTransactions.Clear();
    ServerManualFeedTransactions.Clear();
    ServerManualFeedLocks.Clear();
    OwnerCompletedFeedTransactions.Clear();
    _manualFeedRpcInstance = null;
  }

  /// <summary>
  /// Runs on the target's owner during commit. It rebuilds the plan from the live creature, so the
  /// applied amount can be lower than the committed one. It then applies fed time, taming, growth,
  /// star progress and healing in that order, and records each actual delta in the response that
  /// goes back through the server.
  /// </summary>
  private static FeedResponseMessage ProcessFeedRequest(GameObject targetObject, FeedRequestMessage request, Player requester)
  {
    if (!TryBuildManualFeedPlan(targetObject, request, requester, out FeedTargetContext context, out FeedEffectPlan? plan, out FeedResponseMessage response))
      return response;

    response.Success = true;
    response.ConsumedAmount = plan.Amount;
    TriggerConsumeAnimation(context);

    if (context.Tameable != null && plan.FedDeltaRequested > 0f)
      response.FedDelta = AddFedTime(context, plan.FedDeltaRequested);

    response.TameDelta = ApplyTameDelta(context, plan.TameDeltaRequested);
    // Completing growth replaces the creature with its grown form and destroys the old one. For
    // that reason healing, the cooldown write and the display-position update are skipped when
    // grewThisFeed is true.
    response.GrowthDelta = ApplyGrowthDelta(context, plan.GrowthDeltaRequested, out bool grewThisFeed);

    if (plan.StarDeltaRequested > 0)
      response.StarDelta = ApplyStarProgress(context, plan.StarDeltaRequested);
    if (!grewThisFeed)
      response.HealPercent = ApplyHealPercent(context, plan.HealPercentRequested);

    if (!grewThisFeed)
    {
      // The cooldown is stored as an absolute network-time tick on the target ZDO. For example, a
      // 3 second setting at time T stores T plus 30,000,000 ticks, and both the client and the
      // owner compare the current tick against it.
      long cooldownUntilTicks = (ZNet.instance.GetTime().AddSeconds(FeedLikeGrandmaPlugin.FeedCooldownSeconds.Value)).Ticks;
      context.NView.GetZDO().Set(FeedCooldownHash, cooldownUntilTicks);
      response.DisplayPosition = context.Character.GetTopPoint();
    }

    return response;
  }

  /// <summary>
  /// Validates a request against the target's current state and builds the effect plan. On any
  /// refusal it returns false with a localized message in response. The response always carries the
  /// transaction id, item and target, so the receiver can match it to its pending entry.
  /// </summary>
  private static bool TryBuildManualFeedPlan(
    GameObject targetObject,
    FeedRequestMessage request,
    Player requester,
    out FeedTargetContext context,
    out FeedEffectPlan plan,
    out FeedResponseMessage response)
  {
    context = default;
    plan = new FeedEffectPlan();
    response = new FeedResponseMessage
    {
      TransactionId = request.TransactionId,
      ItemPrefabName = request.ItemPrefabName,
      TargetId = request.TargetId,
      Message = string.Empty
    };

    if (!TryBuildContext(targetObject, out context))
    {
      response.Message = FeedLocalization.Text("$flg_feed_target_not_configured");
      return false;
    }

    // Target id and display position are taken from the live target, so the floating text appears
    // above the creature the owner actually evaluated.
    response.TargetId = context.NView.GetZDO().m_uid;
    response.DisplayPosition = context.Character.GetTopPoint();
    if (context.BaseAI != null && context.BaseAI.IsAlerted())
    {
      response.Message = FeedLocalization.Format("$flg_feed_target_alerted", context.Character.GetHoverName());
      return false;
    }

    // Quality below 1 is treated as 1, matching every other item comparison in this class.
    int itemQuality = Mathf.Max(1, request.ItemQuality);
    if (!TryGetFeedEntriesForItem(context, request.ItemPrefabName, itemQuality, out ResolvedFoodEntry? dailyFood, out ResolvedFoodEntry? levelUpFood, out bool hasLevelUpItems))
    {
      response.Message = FeedLocalization.Text("$flg_feed_invalid_item");
      return false;
    }

    // The request is capped by MaxItemsPerFeed. A zero or negative request ends here with a
    // no-items message and no plan.
    int amount = Mathf.Min(request.RequestedAmount, FeedLikeGrandmaPlugin.MaxItemsPerFeed.Value);
    if (amount <= 0)
    {
      response.Message = FeedLocalization.Text("$flg_feed_no_items_consumed");
      return false;
    }

    // Remaining cooldown is shown to one decimal in invariant culture. For example, 25,000,000
    // ticks left reads as 2.5 seconds.
    long nowTicks = ZNet.instance.GetTime().Ticks;
    long cooldownUntilTicks = context.NView.GetZDO().GetLong(FeedCooldownHash, 0L);
    if (cooldownUntilTicks > nowTicks)
    {
      TimeSpan remainingCooldown = new(cooldownUntilTicks - nowTicks);
      response.Message = FeedLocalization.Format("$flg_feed_cooldown", remainingCooldown.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture));
      return false;
    }

    // For a manual feed, only the requesting player's own taming-boost status sets the multiplier.
    // Automatic feeds instead check every player within MeadBoostRange.
    float feedMultiplier = requester.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost)
      ? FeedLikeGrandmaPlugin.GetFeedBoostMultiplier()
      : 1f;
    // A plan with no positive delta is refused. The client then returns its escrow instead of
    // spending items on a creature that would gain nothing.
    plan = BuildFeedEffectPlan(context, dailyFood, levelUpFood, hasLevelUpItems, amount, feedMultiplier);
    if (plan.HasAnyEffect)
      return true;

    response.Message = FeedLocalization.Text("$flg_feed_no_effect");
    return false;
  }

  /// <summary>
  /// Client entry point for a manual feed. It returns false only when there is no context or the
  /// item is not food for this target at all, leaving the use to other handling. Every other
  /// outcome returns true, including refusals shown to the player as messages.
  /// </summary>
  private static bool TryStartManualFeedTransaction(Player player, GameObject targetObject, ItemDrop.ItemData item)
  {
    if (!TryBuildContext(targetObject, out FeedTargetContext context) || !TryGetItemPrefabName(item, out string itemPrefabName))
      return false;

    int itemQuality = Mathf.Max(1, item.m_quality);
    // The item counts as food if it matches the daily list or, when level-up items apply at the
    // creature's current level, that level's list.
    bool hasDirectFood = FindMatchingFood(context.Rule.Foods, itemPrefabName, itemQuality) != null;
    bool canLevelUp = TryGetLevelUpItems(context, out IReadOnlyList<ResolvedFoodEntry>? levelUpFoods) && levelUpFoods != null
      && FindMatchingFood(levelUpFoods, itemPrefabName, itemQuality) != null;
    if (!hasDirectFood && !canLevelUp)
      return false;

    // The alerted and cooldown checks here only give early feedback before items are escrowed; the
    // owner checks both again before anything is applied.
    if (context.BaseAI != null && context.BaseAI.IsAlerted())
    {
      FeedLocalization.Message(player, "$flg_feed_target_alerted", context.Character.GetHoverName());
      return true;
    }

    long nowTicks = ZNet.instance.GetTime().Ticks;
    long cooldownUntilTicks = context.NView.GetZDO().GetLong(FeedCooldownHash, 0L);
    if (cooldownUntilTicks > nowTicks)
    {
      TimeSpan remainingCooldown = new(cooldownUntilTicks - nowTicks);
      FeedLocalization.Message(player, "$flg_feed_cooldown", remainingCooldown.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture));
      return true;
    }

    ZRoutedRpc? routedRpc = ZRoutedRpc.instance;
    // A server peer id of zero means there is no server connection, so nothing is escrowed and the
    // player is told the network is unavailable.
    long serverPeerId = routedRpc != null ? GameAccess.GetServerPeerID(routedRpc) : 0L;
    if (routedRpc == null || serverPeerId == 0L)
    {
      FeedLocalization.Message(player, "$flg_feed_network_unavailable");
      return true;
    }

    // The whole matching count up to the per-feed cap is escrowed. For example, 12 matching items
    // with a cap of 10 escrows 10; the server later reports how many it accepts, and the rest come
    // back.
    int totalAmount = Mathf.Min(
      CountItemsByPrefab(player.GetInventory(), itemPrefabName, itemQuality),
      FeedLikeGrandmaPlugin.MaxItemsPerFeed.Value);
    if (totalAmount <= 0)
    {
      FeedLocalization.Message(player, "$flg_feed_no_matching_item");
      return true;
    }

    List<ItemDrop.ItemData> escrowItems = [];
    // Escrow removes the items from the inventory now, so they cannot be used elsewhere while the
    // exchange runs. A partial escrow is rolled back inside TryEscrowItems.
    if (!TryEscrowItems(player, itemPrefabName, itemQuality, totalAmount, escrowItems))
    {
      FeedLocalization.Message(player, "$flg_feed_no_matching_item");
      return true;
    }

    // The id is a 32-hex-digit GUID without dashes, the only form IsValidFeedRequest accepts on
    // the server.
    string transactionId = Guid.NewGuid().ToString("N");
    var request = new FeedRequestMessage
    {
      TransactionId = transactionId,
      RequesterId = player.GetZDOID(),
      TargetId = context.NView.GetZDO().m_uid,
      ItemPrefabName = itemPrefabName,
      ItemQuality = itemQuality,
      RequestedAmount = totalAmount
    };
    // The pending entry must exist before the first send, because every reply is matched against
    // it and a reply without an entry is dropped.
    PendingManualFeedTransactions[transactionId] = new PendingManualFeedTransaction
    {
      Request = request,
      EscrowItems = escrowItems,
      Phase = ManualFeedClientPhase.Preparing,
      StartedRealtime = Time.realtimeSinceStartup,
      LastSentRealtime = Time.realtimeSinceStartup
    };
    routedRpc.InvokeRoutedRPC(serverPeerId, FeedPrepareServerRpc, request.Write());
    // The retry coroutine runs on the plugin instance and ends by itself once the pending entry
    // has been removed.
    FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryManualFeedTransaction(transactionId));
    return true;
  }

  /// <summary>
  /// Resends the pending transaction about once per second of real time until it leaves the table.
  /// It stops if the local player is gone or has a different ZDO id. A Preparing transaction older
  /// than FeedPrepareTimeoutSeconds returns its whole escrow and is dropped; a Committing one keeps
  /// resending.
  /// </summary>
  private static IEnumerator RetryManualFeedTransaction(string transactionId)
  {
    var wait = new WaitForSecondsRealtime(FeedRetryIntervalSeconds);
    while (true)
    {
      if (!PendingManualFeedTransactions.TryGetValue(transactionId, out PendingManualFeedTransaction pending))
        break;

      yield return wait;

      if (!PendingManualFeedTransactions.TryGetValue(transactionId, out pending))
        yield break;
      Player? player = Player.m_localPlayer;
      if (player == null || !player.GetZDOID().Equals(pending.Request.RequesterId))
        yield break;

      float now = Time.realtimeSinceStartup;
      if (pending.Phase == ManualFeedClientPhase.Preparing
        && now - pending.StartedRealtime >= FeedPrepareTimeoutSeconds)
      {
        ReturnEscrowItems(player, pending, CountEscrowItems(pending));
        PendingManualFeedTransactions.Remove(transactionId);
        FeedLocalization.Message(player, "$flg_feed_prepare_timeout");
        yield break;
      }

      // Any send since the last check, such as the commit sent when the prepared reply arrived,
      // pushes the next resend back, so a fresh message is not immediately duplicated.
      if (now - pending.LastSentRealtime < FeedRetryIntervalSeconds)
        continue;

      pending.LastSentRealtime = now;
      SendPendingManualFeedTransaction(pending);
    }
  }

  /// <summary>
  /// Sends the message for the client's current phase. In Committing the request already carries
  /// the amount the server accepted, which the server requires.
  /// </summary>
  private static void SendPendingManualFeedTransaction(PendingManualFeedTransaction pending)
  {
    ZRoutedRpc? routedRpc = ZRoutedRpc.instance;
    long serverPeerId = routedRpc != null ? GameAccess.GetServerPeerID(routedRpc) : 0L;
    if (routedRpc == null || serverPeerId == 0L)
      return;

    string rpcName = pending.Phase == ManualFeedClientPhase.Preparing
      ? FeedPrepareServerRpc
      : FeedCommitServerRpc;
    routedRpc.InvokeRoutedRPC(serverPeerId, rpcName, pending.Request.Write());
  }

  /// <summary>
  /// Server handler for a prepare. It first checks that the sender controls the player named in the
  /// request. It then either answers an already known transaction from its stored state, or creates
  /// a new record, locks the target and forwards to the owner.
  /// </summary>
  private static void ReceiveFeedPrepareOnServer(long sender, ZPackage pkg)
  {
    if (!IsLocalNetworkServer() || !FeedRequestMessage.TryRead(pkg, out FeedRequestMessage? request)
      || request == null || !IsValidFeedRequest(request) || !TryAuthenticateNetworkPlayer(sender, request.RequesterId))
      return;

    CleanupServerFeedTransactions();
    // A resend with the same id must carry the same requester, target, item, quality and original
    // amount; a mismatch is logged and ignored without touching the existing record.
    if (ServerManualFeedTransactions.TryGetValue(request.TransactionId, out ServerManualFeedTransaction existing))
    {
      if (!existing.Matches(request))
      {
        FeedLikeGrandmaPlugin.Log.LogWarning($"Rejected reused manual-feed transaction '{request.TransactionId}' with different data.");
        return;
      }

      // The requester's peer id is refreshed on every resend, so replies go to the connection the
      // latest message came from.
      existing.RequesterPeerId = sender;
      if (existing.Phase == ManualFeedServerPhase.Completed && existing.Result != null)
      {
        SendFeedResultToClient(existing);
        return;
      }

      if (existing.Phase is ManualFeedServerPhase.Prepared or ManualFeedServerPhase.Committing
        && existing.Prepared != null)
      {
        // The commit branch also covers a lost Prepared response after the owner
        // succeeded: the client may resend the server's exact accepted amount.
        SendFeedPreparedToClient(existing);
        return;
      }

      // A record still in Preparing is forwarded again, which reaches a new owner if ownership
      // moved since the last attempt.
      ForwardFeedPrepareToOwner(existing);
      return;
    }

    // At the record limit the sender gets a busy reply directly, and no record or lock is created.
    if (ServerManualFeedTransactions.Count >= MaxServerFeedTransactions)
    {
      SendFeedPreparedToPeer(sender, new FeedPrepareMessage
      {
        TransactionId = request.TransactionId,
        TargetId = request.TargetId,
        ItemPrefabName = request.ItemPrefabName,
        Message = FeedLocalization.Text("$flg_feed_target_busy")
      });
      return;
    }

    // One transaction per target: a different id already holding the target gets a busy reply sent
    // straight to the sender.
    if (ServerManualFeedLocks.TryGetValue(request.TargetId, out string? lockedTransaction)
      && !lockedTransaction.Equals(request.TransactionId, StringComparison.Ordinal))
    {
      SendFeedPreparedToPeer(sender, new FeedPrepareMessage
      {
        TransactionId = request.TransactionId,
        TargetId = request.TargetId,
        ItemPrefabName = request.ItemPrefabName,
        Message = FeedLocalization.Text("$flg_feed_target_busy")
      });
      return;
    }

    var transaction = new ServerManualFeedTransaction
    {
      Request = request,
      InitialRequestedAmount = request.RequestedAmount,
      RequesterPeerId = sender,
      Phase = ManualFeedServerPhase.Preparing,
      UpdatedAtTicks = GetNetworkTimeTicks()
    };
    // The record and the lock are written together. The lock is later released by
    // FailFeedBeforeCommit, by a result arriving, by CompleteUndispatchedFeedFailure, or by expiry
    // in cleanup.
    ServerManualFeedTransactions[request.TransactionId] = transaction;
    ServerManualFeedLocks[request.TargetId] = request.TransactionId;
    ForwardFeedPrepareToOwner(transaction);
  }

  /// <summary>
  /// Looks up the ZDO owner of the target and forwards the request there. Each owner asked is
  /// remembered, because a prepared reply is accepted only from one of them. A missing target or
  /// owner fails the transaction before commit.
  /// </summary>
  private static void ForwardFeedPrepareToOwner(ServerManualFeedTransaction transaction)
  {
    if (!TryResolveTargetOwner(transaction.Request.TargetId, out long ownerPeerId))
    {
      FailFeedBeforeCommit(transaction, FeedLocalization.Text("$flg_feed_target_not_configured"));
      return;
    }

    transaction.OwnerPeerId = ownerPeerId;
    transaction.PrepareOwnerPeerIds.Add(ownerPeerId);
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, FeedPrepareOwnerRpc, transaction.Request.Write());
  }

  /// <summary>
  /// Owner handler for a prepare. It only evaluates: range and the full plan are checked, and the
  /// reply carries the accepted amount without changing the target.
  /// </summary>
  private static void ReceiveFeedPrepareOnOwner(long sender, ZPackage pkg)
  {
    if (!IsMessageFromServer(sender) || !FeedRequestMessage.TryRead(pkg, out FeedRequestMessage? request) || request == null)
      return;

    var prepared = new FeedPrepareMessage
    {
      TransactionId = request.TransactionId,
      TargetId = request.TargetId,
      ItemPrefabName = request.ItemPrefabName
    };

    // If this peer no longer owns the target, the reply asks the server to retry with another
    // owner instead of failing the transaction.
    if (!TryFindOwnedFeedTarget(request.TargetId, out GameObject? targetObject))
    {
      prepared.RetryOwner = true;
    }
    else if (FindPlayer(request.RequesterId) is not { } requester || !IsRequesterInFeedRange(requester, targetObject!))
    {
      prepared.Message = FeedLocalization.Text("$flg_feed_too_far");
    }
    else if (TryBuildManualFeedPlan(targetObject!, request, requester, out _, out FeedEffectPlan plan, out FeedResponseMessage response))
    {
      prepared.Success = true;
      prepared.AcceptedAmount = plan.Amount;
    }
    else
    {
      prepared.Message = response.Message;
    }

    ZRoutedRpc.instance.InvokeRoutedRPC(
      GameAccess.GetServerPeerID(ZRoutedRpc.instance),
      FeedPreparedServerRpc,
      prepared.Write());
  }

  /// <summary>
  /// Server handler for the owner's prepared reply. Stale or foreign replies are dropped: the
  /// transaction must still be Preparing, the sender must be an owner it asked, and target and item
  /// must match the stored request.
  /// </summary>
  private static void ReceiveFeedPreparedOnServer(long sender, ZPackage pkg)
  {
    if (!IsLocalNetworkServer() || !FeedPrepareMessage.TryRead(pkg, out FeedPrepareMessage? prepared) || prepared == null
      || !ServerManualFeedTransactions.TryGetValue(prepared.TransactionId, out ServerManualFeedTransaction transaction)
      || transaction.Phase != ManualFeedServerPhase.Preparing
      || !transaction.PrepareOwnerPeerIds.Contains(sender)
      || !prepared.TargetId.Equals(transaction.Request.TargetId)
      || !prepared.ItemPrefabName.Equals(transaction.Request.ItemPrefabName, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    // A retry reply clears the owner only when it came from the current one. The record stays in
    // Preparing and is forwarded again when the client's next prepare resend arrives.
    if (prepared.RetryOwner)
    {
      if (transaction.OwnerPeerId == sender)
        transaction.OwnerPeerId = 0L;
      transaction.UpdatedAtTicks = GetNetworkTimeTicks();
      return;
    }

    // A failed plan, a zero amount or an accepted amount above the request all end the transaction
    // before commit, so the client never commits more than it escrowed.
    if (!prepared.Success || prepared.AcceptedAmount <= 0
      || prepared.AcceptedAmount > transaction.Request.RequestedAmount)
    {
      FailFeedBeforeCommit(
        transaction,
        prepared.Message);
      return;
    }

    // The prepared reply is stored so that resent prepares can be answered and the commit amount
    // can be checked against AcceptedAmount.
    transaction.Prepared = prepared;
    transaction.Phase = ManualFeedServerPhase.Prepared;
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    SendFeedPreparedToClient(transaction);
  }

  /// <summary>
  /// Client handler for the prepared reply. On failure it returns the whole escrow and shows the
  /// message. On success it returns the surplus, narrows the request to the accepted amount and
  /// switches to the commit phase.
  /// </summary>
  private static void ReceiveFeedPreparedOnClient(long sender, ZPackage pkg)
  {
    if (!IsMessageFromServer(sender) || !FeedPrepareMessage.TryRead(pkg, out FeedPrepareMessage? prepared) || prepared == null
      || !PendingManualFeedTransactions.TryGetValue(prepared.TransactionId, out PendingManualFeedTransaction pending)
      || !prepared.TargetId.Equals(pending.Request.TargetId)
      || !prepared.ItemPrefabName.Equals(pending.Request.ItemPrefabName, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    Player? player = Player.m_localPlayer;
    if (player == null)
      return;

    if (!prepared.Success)
    {
      ReturnEscrowItems(player, pending, CountEscrowItems(pending));
      PendingManualFeedTransactions.Remove(prepared.TransactionId);
      if (!string.IsNullOrWhiteSpace(prepared.Message))
        player.Message(MessageHud.MessageType.Center, prepared.Message);
      return;
    }

    // For example, 10 escrowed and 4 accepted returns 6 items and commits 4. An accepted amount of
    // 0, or one above the 10 held, returns all 10 and drops the transaction.
    int escrowAmount = CountEscrowItems(pending);
    if (prepared.AcceptedAmount <= 0 || prepared.AcceptedAmount > escrowAmount)
    {
      ReturnEscrowItems(player, pending, escrowAmount);
      PendingManualFeedTransactions.Remove(prepared.TransactionId);
      FeedLocalization.Message(player, "$flg_feed_transaction_invalid");
      return;
    }

    // Return the exact surplus the server did not accept.
    ReturnEscrowItems(player, pending, escrowAmount - prepared.AcceptedAmount);
    // Switching the phase makes both this send and later retries use the commit RPC instead of the
    // prepare.
    pending.Request = pending.Request.WithAmount(prepared.AcceptedAmount);
    pending.Phase = ManualFeedClientPhase.Committing;
    pending.LastSentRealtime = Time.realtimeSinceStartup;
    SendPendingManualFeedTransaction(pending);
  }

  /// <summary>
  /// Server handler for a commit. The commit may differ from the stored request only in amount, and
  /// that amount must equal the prepared AcceptedAmount. A completed record simply replays its
  /// result.
  /// </summary>
  private static void ReceiveFeedCommitOnServer(long sender, ZPackage pkg)
  {
    if (!IsLocalNetworkServer() || !FeedRequestMessage.TryRead(pkg, out FeedRequestMessage? commit) || commit == null
      || !TryAuthenticateNetworkPlayer(sender, commit.RequesterId)
      || !ServerManualFeedTransactions.TryGetValue(commit.TransactionId, out ServerManualFeedTransaction transaction)
      || !transaction.MatchesExceptAmount(commit))
    {
      return;
    }

    transaction.RequesterPeerId = sender;
    if (transaction.Phase == ManualFeedServerPhase.Completed && transaction.Result != null)
    {
      SendFeedResultToClient(transaction);
      return;
    }

    // For example, a commit for 5 after a prepare that accepted 4 is invalid and ends the
    // transaction with a failed prepared message, so the client returns its escrow.
    bool invalidCommit = transaction.Prepared == null
      || commit.RequestedAmount != transaction.Prepared.AcceptedAmount
      || (transaction.Phase != ManualFeedServerPhase.Prepared
        && transaction.Phase != ManualFeedServerPhase.Committing);
    if (invalidCommit)
    {
      // A commit that did not pass a successful server prepare is never applied.
      FailFeedBeforeCommit(transaction, FeedLocalization.Text("$flg_feed_transaction_invalid"));
      return;
    }

    // A resent commit replaces the stored request.
    transaction.Request = commit;
    transaction.Phase = ManualFeedServerPhase.Committing;
    ForwardFeedCommitToOwner(transaction);
  }

  /// <summary>
  /// Sends the commit to the target's current owner. Every owner that received it is recorded,
  /// because results are accepted only from those peers.
  /// </summary>
  private static void ForwardFeedCommitToOwner(ServerManualFeedTransaction transaction)
  {
    if (!TryResolveTargetOwner(transaction.Request.TargetId, out long ownerPeerId))
    {
      // Fail only when the commit was never dispatched and the target ZDO is gone;
      // otherwise wait for an owner while the lock remains held.
      if (!transaction.CommitForwarded
        && ZDOMan.instance?.GetZDO(transaction.Request.TargetId) == null)
      {
        CompleteUndispatchedFeedFailure(transaction, FeedLocalization.Text("$flg_feed_target_not_configured"));
      }
      return;
    }

    // CommitForwarded marks that some owner may already have the commit, which stops a later
    // missing target from being treated as a clean failure.
    transaction.OwnerPeerId = ownerPeerId;
    transaction.CommitOwnerPeerIds.Add(ownerPeerId);
    transaction.CommitForwarded = true;
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, FeedCommitOwnerRpc, transaction.Request.Write());
  }

  /// <summary>
  /// Owner handler for a commit. It applies the plan at most once per transaction id, checking both
  /// the local completed cache and the transaction id stored on the target ZDO. The ZDO check still
  /// works after ownership has moved to this peer from one that already fed the target.
  /// </summary>
  private static void ReceiveFeedCommitOnOwner(long sender, ZPackage pkg)
  {
    if (!IsMessageFromServer(sender) || !FeedRequestMessage.TryRead(pkg, out FeedRequestMessage? request) || request == null)
      return;

    CleanupOwnerCompletedFeedTransactions();
    if (OwnerCompletedFeedTransactions.TryGetValue(request.TransactionId, out OwnerCompletedFeedTransaction completed))
    {
      SendFeedResultToServer(completed.Response);
      return;
    }

    // Not owning the target yields a RetryOwner result, so the server can clear this owner and
    // forward again later.
    if (!TryFindOwnedFeedTarget(request.TargetId, out GameObject? targetObject))
    {
      SendFeedResultToServer(new FeedResponseMessage
      {
        TransactionId = request.TransactionId,
        TargetId = request.TargetId,
        ItemPrefabName = request.ItemPrefabName,
        RetryOwner = true
      });
      return;
    }
    ZNetView nview = targetObject!.GetComponent<ZNetView>();
    ZDO zdo = nview.GetZDO();

    // Both fields travel with the target's ZDO, so a result written by a previous owner is found
    // here and resent unchanged.
    if (zdo.GetString(FeedTransactionHash, string.Empty).Equals(request.TransactionId, StringComparison.Ordinal)
      && FeedResponseMessage.TryReadBase64(zdo.GetString(FeedTransactionResultHash, string.Empty), out FeedResponseMessage? current)
      && current != null)
    {
      // The stored owner result is resent; the target is not mutated again.
      SendFeedResultToServer(current);
      return;
    }

    FeedResponseMessage response;
    // Range is checked again at commit time. A requester who moved away gets a failed result, and
    // the client then returns its escrow.
    if (FindPlayer(request.RequesterId) is not { } requester || !IsRequesterInFeedRange(requester, targetObject!))
    {
      response = new FeedResponseMessage
      {
        TransactionId = request.TransactionId,
        TargetId = request.TargetId,
        ItemPrefabName = request.ItemPrefabName,
        Message = FeedLocalization.Text("$flg_feed_too_far")
      };
    }
    else
    {
      response = ProcessFeedRequest(targetObject!, request, requester);
    }

    // The transaction id and result are stored on the target only while this peer still owns it;
    // the local cache is written either way.
    if (nview.IsValid() && nview.IsOwner())
    {
      zdo.Set(FeedTransactionResultHash, response.ToBase64());
      zdo.Set(FeedTransactionHash, request.TransactionId);
    }
    OwnerCompletedFeedTransactions[request.TransactionId] = new OwnerCompletedFeedTransaction
    {
      Response = response,
      CompletedAtTicks = GetNetworkTimeTicks()
    };
    SendFeedResultToServer(response);
  }

  /// <summary>
  /// Server handler for the owner's result. It only takes results for a record still Committing,
  /// from an owner the commit was sent to, with matching target and item.
  /// </summary>
  private static void ReceiveFeedResultOnServer(long sender, ZPackage pkg)
  {
    if (!IsLocalNetworkServer() || !FeedResponseMessage.TryRead(pkg, out FeedResponseMessage? result) || result == null
      || !ServerManualFeedTransactions.TryGetValue(result.TransactionId, out ServerManualFeedTransaction transaction)
      || transaction.Phase != ManualFeedServerPhase.Committing
      || !transaction.CommitOwnerPeerIds.Contains(sender)
      || !result.TargetId.Equals(transaction.Request.TargetId)
      || !result.ItemPrefabName.Equals(transaction.Request.ItemPrefabName, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    // When the only owner tried refused, CommitForwarded is reset, so a vanished target can still
    // fail cleanly on a later forward. When more than one owner received the commit, an earlier
    // one may already have applied it, so the record keeps waiting.
    if (result.RetryOwner)
    {
      if (transaction.OwnerPeerId == sender)
      {
        transaction.OwnerPeerId = 0L;
        if (transaction.CommitOwnerPeerIds.Count == 1)
          transaction.CommitForwarded = false;
      }
      transaction.UpdatedAtTicks = GetNetworkTimeTicks();
      return;
    }

    // Completion releases the target lock but keeps the record, so a resent commit or prepare from
    // the client gets the same result again.
    transaction.Result = result;
    transaction.Phase = ManualFeedServerPhase.Completed;
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    ReleaseServerFeedLock(transaction);
    SendFeedResultToClient(transaction);
  }

  /// <summary>
  /// Client handler for the final result. A failed result, or a consumed amount that is zero or
  /// above the escrow, returns the whole escrow. Otherwise only the unconsumed part returns and the
  /// consumed items are discarded with the escrow list.
  /// </summary>
  private static void ReceiveFeedResultOnClient(long sender, ZPackage pkg)
  {
    if (!IsMessageFromServer(sender) || !FeedResponseMessage.TryRead(pkg, out FeedResponseMessage? result) || result == null
      || !PendingManualFeedTransactions.TryGetValue(result.TransactionId, out PendingManualFeedTransaction pending)
      || !result.TargetId.Equals(pending.Request.TargetId)
      || !result.ItemPrefabName.Equals(pending.Request.ItemPrefabName, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    Player? player = Player.m_localPlayer;
    if (player == null)
      return;

    int escrowAmount = CountEscrowItems(pending);
    if (!result.Success || result.ConsumedAmount <= 0 || result.ConsumedAmount > escrowAmount)
    {
      ReturnEscrowItems(player, pending, escrowAmount);
      PendingManualFeedTransactions.Remove(result.TransactionId);
      if (!string.IsNullOrWhiteSpace(result.Message))
        player.Message(MessageHud.MessageType.Center, result.Message);
      return;
    }

    // For example, 4 escrowed and 3 consumed returns 1. The owner can consume fewer than committed
    // because it rebuilds and caps the plan again.
    ReturnEscrowItems(player, pending, escrowAmount - result.ConsumedAmount);
    pending.EscrowItems.Clear();
    PendingManualFeedTransactions.Remove(result.TransactionId);
    ShowManualFeedResult(player, result);
  }

  /// <summary>
  /// Stacks floating texts upward from the target's top point, 0.35 units per shown value in the
  /// order taming, growth, fed, stars; the heal line takes the next free row.
  /// </summary>
  private static void ShowManualFeedResult(Player player, FeedResponseMessage response)
  {
    Vector3 pos = response.DisplayPosition;
    int row = 0;
    if (response.TameDelta > 0)
      ShowFloatingText(pos + (Vector3.up * (0.35f * row++)), $"+{response.TameDelta}s", DamageText.TextType.Bonus);
    if (response.GrowthDelta > 0)
      ShowFloatingText(pos + (Vector3.up * (0.35f * row++)), $"+{response.GrowthDelta}s", DamageText.TextType.Bonus);
    if (response.FedDelta > 0f)
      ShowFloatingText(pos + (Vector3.up * (0.35f * row++)), FeedLocalization.Format("$flg_floating_fed", FormatDurationClock(response.FedDelta)), DamageText.TextType.Bonus);
    if (response.StarDelta > 0)
      ShowFloatingText(pos + (Vector3.up * (0.35f * row++)), $"+{response.StarDelta}", DamageText.TextType.Bonus);
    if (response.HealPercent > 0f)
    {
      ShowFloatingText(
        pos + (Vector3.up * (0.35f * row)),
        FeedLocalization.Format("$flg_floating_hp", response.HealPercent.ToString("0.#", CultureInfo.InvariantCulture)),
        DamageText.TextType.Heal);
    }

    if (!string.IsNullOrWhiteSpace(response.Message))
      player.Message(MessageHud.MessageType.Center, response.Message);
  }

  /// <summary>
  /// Removes amount matching items from the inventory, recording each removal as a clone with the
  /// taken stack size. If matching items run out first, everything taken is put back and the list
  /// emptied, so the call either escrows the full amount or nothing.
  /// </summary>
  private static bool TryEscrowItems(
    Player player,
    string prefabName,
    int itemQuality,
    int amount,
    ICollection<ItemDrop.ItemData> escrowItems)
  {
    Inventory inventory = player.GetInventory();
    int remaining = amount;
    // The item list is copied because RemoveItem changes the inventory while the loop runs.
    foreach (ItemDrop.ItemData source in inventory.GetAllItems().ToList())
    {
      if (!ItemMatches(source, prefabName, itemQuality))
        continue;
      // Each source stack gives at most what is still needed, e.g. needing 7 from stacks of 5 and
      // 5 takes 5 then 2.
      int take = Mathf.Min(remaining, source.m_stack);
      ItemDrop.ItemData escrow = source.Clone();
      escrow.m_stack = take;
      escrowItems.Add(escrow);
      inventory.RemoveItem(source, take);
      remaining -= take;
      if (remaining <= 0)
        return true;
    }

    // Not enough matching items: give back what was taken.
    var rollback = new PendingManualFeedTransaction { EscrowItems = escrowItems.ToList() };
    ReturnEscrowItems(player, rollback, CountEscrowItems(rollback));
    escrowItems.Clear();
    return false;
  }

  private static int CountEscrowItems(PendingManualFeedTransaction pending)
  {
    // Negative stack sizes count as zero, so the total never goes below the real item count.
    return pending.EscrowItems.Sum(item => Mathf.Max(0, item.m_stack));
  }

  /// <summary>
  /// Gives back up to amount items, newest escrow entry first, one item at a time so each can fill
  /// any free slot. An item that does not fit is dropped in front of the player. Returned counts
  /// come off the escrow entries, and emptied entries are removed.
  /// </summary>
  private static void ReturnEscrowItems(Player player, PendingManualFeedTransaction pending, int amount)
  {
    Inventory inventory = player.GetInventory();
    for (int i = pending.EscrowItems.Count - 1; i >= 0 && amount > 0; i--)
    {
      ItemDrop.ItemData escrow = pending.EscrowItems[i];
      while (escrow.m_stack > 0 && amount > 0)
      {
        ItemDrop.ItemData one = escrow.Clone();
        one.m_stack = 1;
        if (!inventory.AddItem(one))
          ItemDrop.DropItem(one, 1, player.transform.position + (player.transform.forward + Vector3.up), player.transform.rotation);
        escrow.m_stack--;
        amount--;
      }

      if (escrow.m_stack <= 0)
        pending.EscrowItems.RemoveAt(i);
    }
  }

  /// <summary>
  /// Confirms that sender controls the player ZDO named in the request. The host's own peer is
  /// checked against the local player; other peers against the character id the server holds for
  /// that connection.
  /// </summary>
  private static bool TryAuthenticateNetworkPlayer(long sender, ZDOID playerId)
  {
    if (!IsLocalNetworkServer() || sender == 0L || playerId.IsNone())
      return false;

    if (sender == GameAccess.PeerId(ZRoutedRpc.instance))
      return Player.m_localPlayer is { } localPlayer && localPlayer.GetZDOID().Equals(playerId);

    ZNetPeer? peer = ZNet.instance.GetPeer(sender);
    return peer != null && peer.m_characterID.Equals(playerId);
  }

  /// <summary>
  /// Finds the peer that owns the target ZDO. An owner of zero falls back to this peer when its
  /// local instance reports ownership. False means there is no ZDO or no owner yet.
  /// </summary>
  private static bool TryResolveTargetOwner(ZDOID targetId, out long ownerPeerId)
  {
    ownerPeerId = 0L;
    ZDO? zdo = ZDOMan.instance?.GetZDO(targetId);
    if (zdo == null)
      return false;

    ownerPeerId = zdo.GetOwner();
    if (ownerPeerId != 0L)
      return true;

    GameObject? instance = ZNetScene.instance?.FindInstance(targetId);
    ZNetView? nview = instance != null ? instance.GetComponent<ZNetView>() : null;
    if (nview != null && nview.IsValid() && nview.IsOwner())
      ownerPeerId = GameAccess.PeerId(ZRoutedRpc.instance);

    return ownerPeerId != 0L;
  }

  /// <summary>
  /// True only when this peer has a live instance of the target and its network view reports
  /// ownership.
  /// </summary>
  private static bool TryFindOwnedFeedTarget(ZDOID targetId, out GameObject? targetObject)
  {
    targetObject = ZNetScene.instance?.FindInstance(targetId);
    ZNetView? nview = targetObject?.GetComponent<ZNetView>();
    return targetObject != null && nview != null && nview.IsValid() && nview.IsOwner();
  }

  private static bool IsLocalNetworkServer()
  {
    return ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;
  }

  private static bool IsMessageFromServer(long sender)
  {
    ZRoutedRpc? routedRpc = ZRoutedRpc.instance;
    // A zero sender never counts as the server, even if no server peer id is known.
    return routedRpc != null && sender != 0L && sender == GameAccess.GetServerPeerID(routedRpc);
  }

  /// <summary>
  /// Network time ticks, or UTC ticks when no ZNet instance exists, for stamping record updates and
  /// cache entries.
  /// </summary>
  private static long GetNetworkTimeTicks()
  {
    return ZNet.instance != null
      ? ZNet.instance.GetTime().Ticks
      : DateTime.UtcNow.Ticks;
  }

  /// <summary>
  /// Rejects malformed requests before any state is touched. The id must parse as a dashless
  /// 32-digit GUID, both ZDO ids must be set, the item name must be non-blank and at most 256
  /// characters, quality must be positive, and the amount must be between 1 and MaxItemsPerFeed.
  /// </summary>
  private static bool IsValidFeedRequest(FeedRequestMessage request)
  {
    bool validTransaction = Guid.TryParseExact(request.TransactionId, "N", out _);
    return validTransaction
      && !request.RequesterId.IsNone()
      && !request.TargetId.IsNone()
      && !string.IsNullOrWhiteSpace(request.ItemPrefabName)
      && request.ItemPrefabName.Length <= 256
      && request.ItemQuality > 0
      && request.RequestedAmount > 0
      && request.RequestedAmount <= FeedLikeGrandmaPlugin.MaxItemsPerFeed.Value;
  }

  /// <summary>
  /// Ends a transaction before anything was applied. The client gets a failed prepared message and
  /// returns its escrow, the lock is released, and the record is removed.
  /// </summary>
  private static void FailFeedBeforeCommit(ServerManualFeedTransaction transaction, string message)
  {
    transaction.Prepared = new FeedPrepareMessage
    {
      TransactionId = transaction.Request.TransactionId,
      TargetId = transaction.Request.TargetId,
      ItemPrefabName = transaction.Request.ItemPrefabName,
      Message = message
    };
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    SendFeedPreparedToClient(transaction);
    ReleaseServerFeedLock(transaction);
    ServerManualFeedTransactions.Remove(transaction.Request.TransactionId);
  }

  private static void SendFeedPreparedToClient(ServerManualFeedTransaction transaction)
  {
    if (transaction.Prepared != null)
      SendFeedPreparedToPeer(transaction.RequesterPeerId, transaction.Prepared);
  }

  private static void SendFeedPreparedToPeer(long peerId, FeedPrepareMessage prepared)
  {
    ZRoutedRpc.instance.InvokeRoutedRPC(peerId, FeedPreparedClientRpc, prepared.Write());
  }

  private static void SendFeedResultToServer(FeedResponseMessage response)
  {
    ZRoutedRpc.instance.InvokeRoutedRPC(
      GameAccess.GetServerPeerID(ZRoutedRpc.instance),
      FeedResultServerRpc,
      response.Write());
  }

  private static void SendFeedResultToClient(ServerManualFeedTransaction transaction)
  {
    if (transaction.Result != null)
      ZRoutedRpc.instance.InvokeRoutedRPC(transaction.RequesterPeerId, FeedResultClientRpc, transaction.Result.Write());
  }

  /// <summary>
  /// Completes a transaction whose commit never reached an owner, using a failed result. The client
  /// treats it like any failed result and returns its whole escrow.
  /// </summary>
  private static void CompleteUndispatchedFeedFailure(ServerManualFeedTransaction transaction, string message)
  {
    transaction.Result = new FeedResponseMessage
    {
      TransactionId = transaction.Request.TransactionId,
      TargetId = transaction.Request.TargetId,
      ItemPrefabName = transaction.Request.ItemPrefabName,
      Message = message
    };
    transaction.Phase = ManualFeedServerPhase.Completed;
    transaction.UpdatedAtTicks = GetNetworkTimeTicks();
    ReleaseServerFeedLock(transaction);
    SendFeedResultToClient(transaction);
  }

  /// <summary>
  /// Removes the lock only when this transaction holds it, so one transaction cannot free a lock
  /// another has taken.
  /// </summary>
  private static void ReleaseServerFeedLock(ServerManualFeedTransaction transaction)
  {
    if (ServerManualFeedLocks.TryGetValue(transaction.Request.TargetId, out string? lockedTransaction)
      && lockedTransaction.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
    {
      ServerManualFeedLocks.Remove(transaction.Request.TargetId);
    }
  }

  /// <summary>
  /// Runs at the start of each server prepare. Expired records release their lock and are removed,
  /// stalled commits are forwarded again, and completed records are then evicted oldest first while
  /// the table is at capacity.
  /// </summary>
  private static void CleanupServerFeedTransactions()
  {
    long nowTicks = GetNetworkTimeTicks();
    List<string>? expired = null;
    List<ServerManualFeedTransaction>? stalledCommits = null;
    foreach (KeyValuePair<string, ServerManualFeedTransaction> pair in ServerManualFeedTransactions)
    {
      ServerManualFeedTransaction transaction = pair.Value;
      long retention = transaction.Phase == ManualFeedServerPhase.Completed
        ? ServerFeedCompletedRetentionTicks
        : ServerFeedPrepareRetentionTicks;
      // For example, a Preparing record last updated three minutes ago exceeds the two-minute
      // window and is collected for expiry.
      if (nowTicks - transaction.UpdatedAtTicks <= retention)
        continue;
      // A committing transaction is never evicted; its target lock stays held
      // until the owner's result arrives, and an idle one is forwarded again.
      if (transaction.Phase == ManualFeedServerPhase.Committing)
        (stalledCommits ??= []).Add(transaction);
      else
      {
        expired ??= [];
        expired.Add(pair.Key);
      }
    }

    // Removal happens after enumeration, because a Dictionary cannot be modified while it is being
    // enumerated.
    if (expired != null)
    {
      foreach (string id in expired)
      {
        ReleaseServerFeedLock(ServerManualFeedTransactions[id]);
        ServerManualFeedTransactions.Remove(id);
      }
    }

    // A stalled commit whose target ZDO is gone and that was never dispatched completes as failed
    // here; otherwise it is sent to the current owner again.
    if (stalledCommits != null)
    {
      foreach (ServerManualFeedTransaction stalled in stalledCommits)
        ForwardFeedCommitToOwner(stalled);
    }

    // Bound memory by evicting the oldest completed transactions only.
    while (ServerManualFeedTransactions.Count >= MaxServerFeedTransactions)
    {
      string? oldestCompleted = null;
      long oldestTicks = long.MaxValue;
      foreach (KeyValuePair<string, ServerManualFeedTransaction> pair in ServerManualFeedTransactions)
      {
        if (pair.Value.Phase == ManualFeedServerPhase.Completed
          && pair.Value.UpdatedAtTicks < oldestTicks)
        {
          oldestCompleted = pair.Key;
          oldestTicks = pair.Value.UpdatedAtTicks;
        }
      }

      // With no completed record left the loop stops even if the table is still full; new prepares
      // are then refused as busy.
      if (oldestCompleted == null)
        break;
      ServerManualFeedTransactions.Remove(oldestCompleted);
    }
  }

  /// <summary>
  /// Drops owner-side cached results older than the completed-retention window. It runs on each
  /// incoming commit.
  /// </summary>
  private static void CleanupOwnerCompletedFeedTransactions()
  {
    long expiredBeforeTicks = GetNetworkTimeTicks() - ServerFeedCompletedRetentionTicks;
    List<string>? expired = null;
    foreach (KeyValuePair<string, OwnerCompletedFeedTransaction> pair in OwnerCompletedFeedTransactions)
    {
      if (pair.Value.CompletedAtTicks >= expiredBeforeTicks)
        continue;
      expired ??= [];
      expired.Add(pair.Key);
    }

    if (expired != null)
    {
      foreach (string id in expired)
        OwnerCompletedFeedTransactions.Remove(id);
    }
  }

  /// <summary>
  /// Clears rules, caches and all transaction state. After this no creature has a rule until YAML
  /// is loaded and RebuildRuntimeData runs again.
  /// </summary>
  internal static void Shutdown()
  {
    RawRules.Clear();
    FoodNumbers.Clear();
    ResolvedRules.Clear();
    ShutdownManualFeedTransactions();
    NearbyTamingBoostPlayers.Clear();
    FeedDefaults = new RawFeedValues();
    InvalidateHoverTextCache();
  }

  /// <summary>
  /// Parses YAML into the raw rule tables. An exception or any reported error leaves the previous
  /// tables untouched. On success the raw tables are replaced, but the resolved rules change only
  /// when RebuildRuntimeData runs.
  /// </summary>
  internal static bool LoadYamlText(string yamlText, string source)
  {
    List<string> warnings = [];
    List<string> errors = [];
    RawFeedConfig raw;
    try
    {
      raw = FeedingYamlParser.Parse(yamlText, warnings, errors);
    }
    catch (Exception ex)
    {
      FeedLikeGrandmaPlugin.Log.LogError($"Failed to parse YAML from {source}: {ex}");
      return false;
    }

    foreach (string warning in warnings)
      FeedLikeGrandmaPlugin.Log.LogWarning(warning);
    if (errors.Count > 0)
    {
      // A syntax or structure error can otherwise silently omit target settings.
      foreach (string error in errors)
        FeedLikeGrandmaPlugin.Log.LogError(error);
      FeedLikeGrandmaPlugin.Log.LogWarning($"Rejected FeedLikeGrandma YAML from {source}; the previous runtime rules remain active.");
      return false;
    }

    // Raw tables are replaced only after a parse without errors, and FeedDefaults comes from the
    // same parse.
    RawRules.Clear();
    FoodNumbers.Clear();
    FeedDefaults = raw.Defaults;
    foreach (KeyValuePair<string, float> pair in raw.FoodNumbers)
      FoodNumbers[pair.Key] = pair.Value;
    foreach (KeyValuePair<string, RawFeedingRule> pair in raw.Rules)
      RawRules[pair.Key] = pair.Value;

    FeedLikeGrandmaPlugin.Log.LogInfo($"Loaded {RawRules.Count} feed rule(s) and {FoodNumbers.Count} global food number(s) from {source}.");
    return true;
  }

  /// <summary>
  /// Rebuilds the resolved rule table from the raw rules and the loaded prefabs. It restores
  /// captured prefab fields, applies the egg multiplier, writes explicit rule settings, and fills
  /// inherited consume items. It then resolves explicit rules, followed by implicit rules for the
  /// remaining creatures.
  /// </summary>
  internal static void RebuildRuntimeData()
  {
    InvalidateHoverTextCache();
    ResolvedRules.Clear();
    // Without ObjectDB and ZNetScene the table stays empty until a later call finds them.
    if (ObjectDB.instance == null || ZNetScene.instance == null)
      return;
    FeedExternalReferenceSupport.RefreshSnapshot();
    List<GameObject> loadedPrefabs = EnumerateLoadedPrefabs().ToList();
    Dictionary<string, GameObject> loadedPrefabsByName = new(StringComparer.OrdinalIgnoreCase);
    foreach (GameObject prefab in loadedPrefabs)
      loadedPrefabsByName[NormalizePrefabName(prefab.name)] = prefab;
    // Capture each configurable field once, then restore it before the prefab configuration is written.
    FeedReferenceWriter.CaptureMissingReferenceSnapshots(loadedPrefabs);
    FeedReferenceWriter.RestoreReferenceSnapshots(loadedPrefabs);
    // The egg multiplier runs before per-prefab settings, so an explicit eggGrow time in a rule
    // replaces the multiplied value.
    ApplyGlobalEggHatchTimeMultiplier(loadedPrefabs);

    foreach (KeyValuePair<string, RawFeedingRule> pair in RawRules)
    {
      GameObject? prefab = FindLoadedPrefab(pair.Key, loadedPrefabsByName);
      if (prefab != null && !ShouldIgnorePrefab(prefab))
        ApplyConfiguredPrefabData(prefab, pair.Value);
    }
    // Inherited consume items are filled after explicit consume lists are written, so a juvenile
    // inherits the configured list of its grown form.
    ApplyInheritedConsumeItemsForLoadedPrefabs(loadedPrefabs);

    foreach (KeyValuePair<string, RawFeedingRule> pair in RawRules)
    {
      string prefabName = pair.Key;
      RawFeedingRule rawRule = pair.Value;
      GameObject? prefab = FindLoadedPrefab(prefabName, loadedPrefabsByName);
      if (prefab == null)
      {
        FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefabName}' was not found in loaded prefabs.");
        continue;
      }

      if (ShouldIgnorePrefab(prefab))
        continue;

      // A rule that fails to resolve is skipped; the others still load.
      if (!TryBuildResolvedRule(prefabName, prefab, rawRule, explicitRule: true, out ResolvedFeedingRule? resolvedRule))
        continue;

      if (resolvedRule != null)
        ResolvedRules[prefabName] = resolvedRule;
    }

    // Creatures without an explicit rule get an implicit one when they are Tameable or Growup and
    // have consume items, their own or inherited.
    foreach (GameObject prefab in loadedPrefabs)
    {
      string prefabName = NormalizePrefabName(prefab.name);
      if (ResolvedRules.ContainsKey(prefabName) || !HasImplicitFeedRule(prefab))
        continue;

      RawFeedingRule rawRule = new() { PrefabName = prefabName };
      if (TryBuildResolvedRule(prefabName, prefab, rawRule, explicitRule: false, out ResolvedFeedingRule? resolvedRule))
      {
        if (resolvedRule != null)
          ResolvedRules[prefabName] = resolvedRule;
      }
    }
  }

  /// <summary>
  /// Prefers the scene's prefab index and falls back to the case-insensitive index built from the
  /// loaded list.
  /// </summary>
  private static GameObject? FindLoadedPrefab(
    string prefabName,
    IReadOnlyDictionary<string, GameObject> loadedPrefabsByName)
  {
    string normalizedPrefabName = NormalizePrefabName(prefabName);
    GameObject? indexedPrefab = ZNetScene.instance?.GetPrefab(normalizedPrefabName);
    if (indexedPrefab != null)
      return indexedPrefab;

    return loadedPrefabsByName.TryGetValue(normalizedPrefabName, out GameObject? prefab)
      ? prefab
      : null;
  }

  /// <summary>
  /// Builds one resolved rule. Only Tameable or Growup prefabs qualify, and an explicit rule
  /// holding only egg settings is skipped without a warning. An implicit rule with nothing to apply
  /// is not created, and feed constants are clamped to zero or more.
  /// </summary>
  private static bool TryBuildResolvedRule(
    string prefabName,
    GameObject prefab,
    RawFeedingRule rawRule,
    bool explicitRule,
    out ResolvedFeedingRule? resolvedRule)
  {
    resolvedRule = null;
    Tameable? tameable = prefab.GetComponent<Tameable>();
    Growup? growup = prefab.GetComponent<Growup>();
    EggGrow? eggGrow = prefab.GetComponent<EggGrow>();
    if (tameable == null && growup == null)
    {
      if (explicitRule)
      {
        if (IsEggGrowOnlyConfigRule(rawRule, eggGrow))
          return false;

        FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefabName}' is neither Tameable nor Growup. Skipping.");
      }
      return false;
    }

    List<RawFoodEntry> effectiveFoods = GetEffectiveFoodEntries(prefab, rawRule);
    // A rule without its own feed section uses FeedDefaults as a whole, not field by field.
    RawFeedValues feed = rawRule.Feed ?? FeedDefaults;
    List<ResolvedFoodEntry> resolvedFoods = ResolveFoodEntries(
      prefabName,
      effectiveFoods,
      explicitRule);
    Dictionary<int, List<ResolvedFoodEntry>> levelUpItems = ResolveLevelUpItems(prefabName, rawRule, explicitRule);
    ResolvedMountStaminaValues? mountStamina = ResolveMountStamina(rawRule.MountStamina);
    List<string> restrictedBiomes = ResolveRestrictedBiomes(rawRule);
    if (!explicitRule && resolvedFoods.Count == 0 && levelUpItems.Count == 0 && mountStamina == null
      && !rawRule.HasRestrictedBiomeOverride)
      return false;

    resolvedRule = new ResolvedFeedingRule
    {
      Prefab = prefab,
      LevelUpConstant = Math.Max(0f, feed.LevelUpConstant),
      TamingConstant = Math.Max(0f, feed.TamingConstant),
      GrowthConstant = Math.Max(0f, feed.GrowthConstant),
      HealConstant = Math.Max(0f, feed.HealConstant),
      FedConstant = Math.Max(0f, feed.FedConstant),
      Foods = resolvedFoods,
      LevelUpItems = levelUpItems,
      MountStamina = mountStamina,
      HasRestrictedBiomeOverride = rawRule.HasRestrictedBiomeOverride,
      RestrictedBiomes = restrictedBiomes
    };
    return true;
  }

  /// <summary>
  /// Trims entries and drops blanks and case-insensitive duplicates. With no override the list is
  /// empty.
  /// </summary>
  private static List<string> ResolveRestrictedBiomes(RawFeedingRule rawRule)
  {
    if (!rawRule.HasRestrictedBiomeOverride || rawRule.RestrictedBiomes.Count == 0)
      return [];
    return rawRule.RestrictedBiomes
      .Select(value => value.Trim())
      .Where(value => value.Length > 0)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();
  }

  private static ResolvedMountStaminaValues? ResolveMountStamina(RawMountStaminaValues? rawMountStamina)
  {
    if (rawMountStamina == null)
      return null;

    return new ResolvedMountStaminaValues
    {
      AttackStaminaCost = Mathf.Max(0f, rawMountStamina.AttackStaminaCost),
      JumpStaminaCost = Mathf.Max(0f, rawMountStamina.JumpStaminaCost),
      AttackCooldown = Mathf.Max(0f, rawMountStamina.AttackCooldown)
    };
  }

  /// <summary>
  /// Level keys below 1 map to 1, so keys 0 and 1 share a slot and the one enumerated later wins.
  /// </summary>
  private static Dictionary<int, List<ResolvedFoodEntry>> ResolveLevelUpItems(
    string prefabName,
    RawFeedingRule rawRule,
    bool explicitRule)
  {
    Dictionary<int, List<ResolvedFoodEntry>> resolvedByLevel = new();
    foreach (KeyValuePair<int, List<RawFoodEntry>> pair in rawRule.LevelUpItems)
    {
      List<ResolvedFoodEntry> resolvedFoods = ResolveFoodEntries(
        prefabName,
        pair.Value,
        explicitRule);
      resolvedByLevel[Math.Max(1, pair.Key)] = resolvedFoods;
    }

    return resolvedByLevel;
  }

  /// <summary>
  /// Resolves each raw food to an ObjectDB item, keeping its required quality, value and icon.
  /// Unknown or non-item names are skipped, with a warning only for explicit rules.
  /// </summary>
  private static List<ResolvedFoodEntry> ResolveFoodEntries(
    string prefabName,
    IEnumerable<RawFoodEntry> rawFoods,
    bool explicitRule)
  {
    List<ResolvedFoodEntry> resolved = [];
    foreach (RawFoodEntry food in rawFoods)
    {
      string foodKey = FeedingYamlParser.FormatFoodKey(food.PrefabName, food.RequiredQuality);
      float value = ResolveFoodValue(food);
      GameObject? itemPrefab = ObjectDB.instance.GetItemPrefab(food.PrefabName);
      if (itemPrefab == null)
      {
        if (explicitRule)
          FeedLikeGrandmaPlugin.Log.LogWarning($"Configured food '{foodKey}' for prefab '{prefabName}' was not found in ObjectDB.");
        continue;
      }

      ItemDrop? itemDrop = itemPrefab.GetComponent<ItemDrop>();
      if (itemDrop == null)
      {
        if (explicitRule)
          FeedLikeGrandmaPlugin.Log.LogWarning($"Configured food '{foodKey}' for prefab '{prefabName}' is not an item prefab.");
        continue;
      }

      // The stored name is the ObjectDB prefab's own name, which is what item comparisons later
      // match against.
      resolved.Add(new ResolvedFoodEntry
      {
        PrefabName = itemPrefab.name,
        RequiredQuality = food.RequiredQuality,
        Value = value,
        Icon = itemDrop.m_itemData.GetIcon()
      });
    }

    return resolved;
  }

  private static bool HasImplicitFeedRule(GameObject prefab)
  {
    if (prefab.GetComponent<Tameable>() == null && prefab.GetComponent<Growup>() == null)
      return false;

    return ResolveConsumeData(prefab).ConsumeItems.Count > 0;
  }

  /// <summary>
  /// In Level mode the cap is the configured level, at least 1. In any other mode it is 3, or 1 for
  /// the Lox and Hen prefabs.
  /// </summary>
  private static int GetMaxAllowedLevel(FeedTargetContext context)
  {
    if (FeedLikeGrandmaPlugin.LevelUpLimitMode.Value == FeedLikeGrandmaPlugin.LevelUpLimit.Level)
      return Mathf.Max(1, FeedLikeGrandmaPlugin.LevelUpMaxLevel.Value);

    string prefabName = NormalizePrefabName(context.Character.gameObject.name);
    return IsVanillaLevelOneLockedPrefab(prefabName) ? 1 : 3;
  }

  private static bool CanGainLevel(FeedTargetContext context)
  {
    // Levels below 1 count as 1, e.g. level 2 with a cap of 3 can still gain a level.
    return Mathf.Max(1, context.Character.GetLevel()) < GetMaxAllowedLevel(context);
  }

  private static bool IsVanillaLevelOneLockedPrefab(string prefabName)
  {
    return prefabName.Equals("Lox", StringComparison.OrdinalIgnoreCase)
      || prefabName.Equals("Hen", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Yields scene prefabs followed by external ones. It drops nulls, blank names, repeated
  /// normalized names (the first one wins) and ignored prefabs.
  /// </summary>
  private static IEnumerable<GameObject> EnumerateLoadedPrefabs()
  {
    if (ZNetScene.instance == null)
      yield break;
    if (ZNetScene.instance.m_prefabs == null)
      yield break;

    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (GameObject? prefab in ZNetScene.instance.m_prefabs.Concat(FeedExternalReferenceSupport.GetExternalPrefabs()))
    {
      if (prefab == null || string.IsNullOrWhiteSpace(prefab.name))
        continue;

      string normalizedName = NormalizePrefabName(prefab.name);
      if (!seen.Add(normalizedName))
        continue;

      if (ShouldIgnorePrefab(prefab))
        continue;

      yield return prefab;
    }
  }

  /// <summary>
  /// A null prefab, an excluded name, or a character of the Players or PlayerSpawned faction is
  /// ignored everywhere feed rules are looked up.
  /// </summary>
  internal static bool ShouldIgnorePrefab(GameObject prefab)
  {
    if (prefab == null)
      return true;

    string prefabName = NormalizePrefabName(prefab.name);
    if (ExcludedPrefabNames.Contains(prefabName))
      return true;

    Character? character = prefab.GetComponent<Character>();
    return character != null && (character.m_faction == Character.Faction.PlayerSpawned || character.m_faction == Character.Faction.Players);
  }

  /// <summary>
  /// Returns the prefab's own consume items. When it has none, the first grown form found through
  /// Growup that has items of its own supplies them, and the result is marked as inherited.
  /// </summary>
  internal static FeedConsumeData ResolveConsumeData(GameObject prefab)
  {
    List<ItemDrop> ownConsumeItems = ResolveOwnConsumeItems(prefab);
    bool hasOwnConsumeItems = ownConsumeItems.Count > 0;
    FeedConsumeData resolved = new()
    {
      ConsumeItems = ownConsumeItems
    };

    if (hasOwnConsumeItems || !TryFindGrowupConsumeSource(prefab, new HashSet<string>(StringComparer.OrdinalIgnoreCase), out GameObject? sourcePrefab))
      return resolved;

    List<ItemDrop> sourceConsumeItems = sourcePrefab == null
      ? []
      : ResolveOwnConsumeItems(sourcePrefab);
    bool useInheritedConsumeItems = sourceConsumeItems.Count > 0;
    return !useInheritedConsumeItems
      ? resolved
      : new FeedConsumeData
      {
        InheritedConsumeItems = useInheritedConsumeItems,
        ConsumeItems = useInheritedConsumeItems ? sourceConsumeItems : resolved.ConsumeItems
      };
  }

  /// <summary>
  /// MonsterAI consume items win; otherwise FeedExternalReferenceSupport supplies any configured
  /// ones.
  /// </summary>
  private static List<ItemDrop> ResolveOwnConsumeItems(GameObject prefab)
  {
    List<ItemDrop> monsterAiConsumeItems = GetConsumeItems(prefab.GetComponent<MonsterAI>());
    return monsterAiConsumeItems.Count > 0
      ? monsterAiConsumeItems
      : FeedExternalReferenceSupport.ResolveConfiguredConsumeItems(prefab);
  }

  private static bool HasConsumeItems(MonsterAI? monsterAI)
  {
    return monsterAI != null && monsterAI.m_consumeItems != null && monsterAI.m_consumeItems.Any(item => item != null);
  }

  private static List<ItemDrop> GetConsumeItems(MonsterAI? monsterAI)
  {
    if (monsterAI == null || monsterAI.m_consumeItems == null)
      return [];

    return [.. monsterAI.m_consumeItems.Where(item => item != null)];
  }

  /// <summary>
  /// Depth-first search through grown and alternate grown prefabs. The visited set, keyed by prefab
  /// name, stops cycles such as A growing into B and B into A.
  /// </summary>
  private static bool TryFindGrowupConsumeSource(
    GameObject prefab,
    HashSet<string> visited,
    out GameObject? sourcePrefab)
  {
    sourcePrefab = null;
    if (prefab == null || !visited.Add(prefab.name))
      return false;

    foreach (GameObject grownPrefab in EnumerateGrowthTargets(prefab.GetComponent<Growup>()))
    {
      if (grownPrefab == null || visited.Contains(grownPrefab.name))
        continue;

      if (ResolveOwnConsumeItems(grownPrefab).Count > 0)
      {
        sourcePrefab = grownPrefab;
        return true;
      }

      if (TryFindGrowupConsumeSource(grownPrefab, visited, out sourcePrefab))
        return true;
    }

    return false;
  }

  /// <summary>
  /// Writes inherited consume items into each MonsterAI that has none, giving it the list of its
  /// first grown form that has one.
  /// </summary>
  private static void ApplyInheritedConsumeItemsForLoadedPrefabs(IEnumerable<GameObject> loadedPrefabs)
  {
    foreach (GameObject prefab in loadedPrefabs)
    {
      MonsterAI? monsterAI = prefab.GetComponent<MonsterAI>();
      if (monsterAI == null || HasConsumeItems(monsterAI))
        continue;

      FeedConsumeData consumeData = ResolveConsumeData(prefab);
      if (!consumeData.InheritedConsumeItems)
        continue;

      monsterAI.m_consumeItems = [.. consumeData.ConsumeItems];
    }
  }

  /// <summary>
  /// Starts from the configured foods. Unless the rule overrides consume items, each consume item
  /// not already listed is added without a value, which later resolves through FoodNumbers or
  /// defaults to 1.
  /// </summary>
  private static List<RawFoodEntry> GetEffectiveFoodEntries(GameObject prefab, RawFeedingRule rawRule)
  {
    List<RawFoodEntry> effectiveFoods = [.. rawRule.Foods];
    if (rawRule.HasConsumeItemsOverride)
      return effectiveFoods;

    FeedConsumeData consumeData = ResolveConsumeData(prefab);
    if (consumeData.ConsumeItems.Count == 0)
      return effectiveFoods;

    foreach (ItemDrop consumeItem in consumeData.ConsumeItems)
    {
      string itemName = FeedExternalReferenceSupport.ExtractItemDropPrefabName(consumeItem);
      if (effectiveFoods.Any(food => food.PrefabName.Equals(itemName, StringComparison.OrdinalIgnoreCase)))
        continue;

      effectiveFoods.Add(new RawFoodEntry { PrefabName = itemName });
    }

    return effectiveFoods;
  }

  /// <summary>
  /// Writes each configured section onto the matching component; a null section leaves that
  /// component's values as they are.
  /// </summary>
  private static void ApplyConfiguredPrefabData(GameObject prefab, RawFeedingRule rawRule)
  {
    ApplyConfiguredConsumeData(prefab, rawRule);
    ApplyConfiguredTameableData(prefab, rawRule);
    ApplyConfiguredProcreationData(prefab, rawRule);
    ApplyConfiguredGrowupData(prefab, rawRule);
    ApplyConfiguredEggGrowData(prefab, rawRule);
  }

  /// <summary>
  /// The multiplier is clamped to 0..1, so hatching can only get shorter. For example, 0.5 turns an
  /// 1800 second grow time into 900.
  /// </summary>
  private static void ApplyGlobalEggHatchTimeMultiplier(IEnumerable<GameObject> prefabs)
  {
    float multiplier = Mathf.Clamp01(FeedLikeGrandmaPlugin.EggHatchTimeMultiplier.Value);
    foreach (GameObject prefab in prefabs)
    {
      EggGrow? eggGrow = prefab == null ? null : prefab.GetComponent<EggGrow>();
      if (eggGrow != null)
        eggGrow.m_growTime = Mathf.Max(0f, eggGrow.m_growTime) * multiplier;
    }
  }

  /// <summary>
  /// True when a rule only configures egg growth on an EggGrow prefab; such a rule has nothing for
  /// feeding to resolve.
  /// </summary>
  private static bool IsEggGrowOnlyConfigRule(RawFeedingRule rawRule, EggGrow? eggGrow)
  {
    return eggGrow != null
      && rawRule.EggGrow != null
      && rawRule.Feed == null
      && rawRule.Tame == null
      && rawRule.Procreation == null
      && rawRule.Grow == null
      && !rawRule.HasConsumeItemsOverride
      && rawRule.LevelUpItems.Count == 0;
  }

  /// <summary>
  /// Replaces the MonsterAI consume list with the configured foods, distinct by name. Unresolved
  /// names are skipped with a warning, so an override listing only unknown items leaves an empty
  /// list.
  /// </summary>
  private static void ApplyConfiguredConsumeData(GameObject prefab, RawFeedingRule rawRule)
  {
    if (!rawRule.HasConsumeItemsOverride)
      return;

    List<string> configuredNames = rawRule.Foods
      .Select(food => food.PrefabName)
      .Where(name => !string.IsNullOrWhiteSpace(name))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();

    MonsterAI? monsterAI = prefab.GetComponent<MonsterAI>();
    if (monsterAI == null)
      return;

    List<ItemDrop> consumeItems = [];
    foreach (string itemPrefabName in configuredNames)
    {
      if (TryResolveItemDrop(prefab.name, itemPrefabName, out ItemDrop? itemDrop))
        consumeItems.Add(itemDrop!);
    }

    monsterAI.m_consumeItems = consumeItems;
  }

  private static void ApplyConfiguredTameableData(GameObject prefab, RawFeedingRule rawRule)
  {
    if (rawRule.Tame == null)
      return;

    Tameable? tameable = prefab.GetComponent<Tameable>();
    if (tameable == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefab.name}' has tameable settings but no Tameable component.");
      return;
    }

    // Configured values are written as given, without clamping.
    tameable.m_fedDuration = rawRule.Tame.FedDuration;
    tameable.m_tamingTime = rawRule.Tame.TamingTime;
    tameable.m_startsTamed = rawRule.Tame.StartsTamed;
    tameable.m_commandable = rawRule.Tame.Commandable;
  }

  private static void ApplyConfiguredProcreationData(GameObject prefab, RawFeedingRule rawRule)
  {
    if (rawRule.Procreation == null)
      return;

    Procreation? procreation = prefab.GetComponent<Procreation>();
    if (procreation == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefab.name}' has procreation settings but no Procreation component.");
      return;
    }

    procreation.m_maxCreatures = rawRule.Procreation.MaxCreatures;
    procreation.m_totalCheckRange = rawRule.Procreation.TotalCheckRange;
  }

  private static void ApplyConfiguredGrowupData(GameObject prefab, RawFeedingRule rawRule)
  {
    if (rawRule.Grow == null)
      return;

    Growup? growup = prefab.GetComponent<Growup>();
    if (growup == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefab.name}' has grow settings but no Growup component.");
      return;
    }

    growup.m_growTime = rawRule.Grow.GrowTime;
  }

  private static void ApplyConfiguredEggGrowData(GameObject prefab, RawFeedingRule rawRule)
  {
    if (rawRule.EggGrow == null)
      return;

    EggGrow? eggGrow = prefab.GetComponent<EggGrow>();
    if (eggGrow == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured prefab '{prefab.name}' has eggGrow settings but no EggGrow component.");
      return;
    }

    eggGrow.m_growTime = rawRule.EggGrow.GrowTime;
  }

  private static bool TryResolveItemDrop(string creaturePrefabName, string itemPrefabName, out ItemDrop? itemDrop)
  {
    GameObject? itemPrefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
    if (itemPrefab == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured consume item '{itemPrefabName}' for prefab '{creaturePrefabName}' was not found in ObjectDB.");
      itemDrop = null;
      return false;
    }

    itemDrop = itemPrefab.GetComponent<ItemDrop>();
    if (itemDrop == null)
    {
      FeedLikeGrandmaPlugin.Log.LogWarning($"Configured consume item '{itemPrefabName}' for prefab '{creaturePrefabName}' is not an item prefab.");
      return false;
    }

    return true;
  }

  /// <summary>
  /// Value order: the entry's own value, then the global number for name plus quality when a
  /// quality is required, then the global number for the name, and otherwise 1.
  /// </summary>
  private static float ResolveFoodValue(RawFoodEntry food)
  {
    if (food.Value.HasValue)
      return food.Value.Value;

    if (food.RequiredQuality.HasValue
      && FoodNumbers.TryGetValue(FeedingYamlParser.FormatFoodKey(food.PrefabName, food.RequiredQuality), out float perFoodValue))
      return perFoodValue;

    if (FoodNumbers.TryGetValue(food.PrefabName, out float prefabValue))
      return prefabValue;

    return 1f;
  }

  /// <summary>
  /// Called for items used on a Tameable. The saddle item is left alone; otherwise true means the
  /// feed flow has taken over this use.
  /// </summary>
  internal static bool TryHandleTameableUseItem(Tameable? tameable, Humanoid? user, ItemDrop.ItemData? item)
  {
    if (tameable == null || user is not Player player || item == null)
      return false;

    if (tameable.m_saddleItem != null && item.m_dropPrefab != null && item.m_dropPrefab.name == tameable.m_saddleItem.name)
      return false;
    if (!TryStartManualFeedTransaction(player, tameable.gameObject, item))
      return false;

    return true;
  }

  /// <summary>
  /// Handles use on creatures without a Tameable; Tameable creatures go through
  /// TryHandleTameableUseItem instead.
  /// </summary>
  internal static bool TryHandleGrowupUseItem(Humanoid? user, GameObject? hoverObject, ItemDrop.ItemData? item)
  {
    if (user is not Player player || hoverObject == null || item == null)
      return false;

    Character? character = hoverObject.GetComponentInParent<Character>();
    if (character == null || character.GetComponent<Tameable>() != null)
      return false;
    if (!TryStartManualFeedTransaction(player, character.gameObject, item))
      return false;

    return true;
  }

  /// <summary>
  /// Appends taming, growth, fed, level and help lines to the hover text of a creature that has a
  /// rule. The result is cached for one whole second of unscaled time per target, so progress
  /// values refresh about once a second.
  /// </summary>
  internal static string AugmentHoverText(Character? character, string? originalText)
  {
    string baseText = originalText ?? string.Empty;
    int targetId = character == null ? 0 : character.GetInstanceID();
    int timeBucket = Mathf.FloorToInt(Time.unscaledTime);
    int uiState = GetHoverTextUiState();
    string language = Localization.instance == null ? string.Empty : Localization.instance.GetSelectedLanguage();
    if (_hoverTextTargetId == targetId
        && _hoverTextTimeBucket == timeBucket
        && _hoverTextUiState == uiState
        && string.Equals(_hoverTextOriginal, baseText, StringComparison.Ordinal)
        && string.Equals(_hoverTextLanguage, language, StringComparison.Ordinal))
    {
      return _hoverTextResult;
    }

    if (!TryBuildContext(character, out FeedTargetContext context))
      return RememberHoverText(targetId, timeBucket, uiState, baseText, language, baseText);

    List<string> lines = [];

    if (context.Tameable is not null && !context.Character.IsTamed())
    {
      GetTameProgress(context, out float tameElapsedSeconds, out float tameTotalSeconds);
      lines.Add($"<color=orange>{FeedLocalization.Format("$flg_hover_tame_progress", tameElapsedSeconds.ToString("0", CultureInfo.InvariantCulture), tameTotalSeconds.ToString("0", CultureInfo.InvariantCulture))}</color>");
    }

    if (context.Growup is not null)
    {
      if (context.Character.IsTamed())
      {
        // The displayed growth is capped at m_growTime, and the read does not write a starting
        // value (see GetGrowthElapsedSeconds).
        float growthElapsed = Mathf.Min(GetGrowthElapsedSeconds(context.Growup, context.Character, false), context.Growup.m_growTime);
        lines.Add($"<color=orange>{FeedLocalization.Format("$flg_hover_growth_progress", growthElapsed.ToString("0", CultureInfo.InvariantCulture), context.Growup.m_growTime.ToString("0", CultureInfo.InvariantCulture))}</color>");
      }
      else
      {
        lines.Add($"<color=orange>{FeedLocalization.Text("$flg_hover_growth_locked_tamed")}</color>");
      }
    }

    if (context.Tameable is not null && context.Character.IsTamed())
    {
      float fedRemainingSeconds = GetFedRemainingSeconds(context, out float fedMaxSeconds);
      if (fedMaxSeconds > 0f)
        lines.Add($"<color=orange>{FeedLocalization.Format("$flg_hover_fed_progress", FormatDurationClock(fedRemainingSeconds), FormatDurationClock(fedMaxSeconds))}</color>");
    }

    // Level lines appear only when the Tameable has a positive taming time, because star
    // requirements are derived from it.
    if (CanUseTamingTimeRequirements(context))
    {
      if (!context.Character.IsTamed())
      {
        lines.Add($"<color=orange>{FeedLocalization.Text("$flg_hover_stars_locked_tamed")}</color>");
      }
      else if (context.Growup != null)
      {
        lines.Add($"<color=orange>{FeedLocalization.Text("$flg_hover_stars_locked_growth")}</color>");
      }
      else
      {
        int currentLevel = Mathf.Max(1, context.Character.GetLevel());
        int maxLevel = GetMaxAllowedLevel(context);
        if (currentLevel >= maxLevel)
        {
          lines.Add($"<color=orange>{FeedLocalization.Text("$flg_hover_level_max")}</color>");
        }
        else
        {
          int nextLevel = currentLevel + 1;
          float currentStarProgress = GetStarProgress(context.NView);
          float requiredStarProgress = GetRequiredStarProgress(context, nextLevel);
          lines.Add($"<color=orange>{FeedLocalization.Format("$flg_hover_level_progress", currentLevel.ToString(CultureInfo.InvariantCulture), nextLevel.ToString(CultureInfo.InvariantCulture), Mathf.Min(currentStarProgress, requiredStarProgress).ToString("0", CultureInfo.InvariantCulture), requiredStarProgress.ToString("0", CultureInfo.InvariantCulture))}</color>");
        }
      }
    }

    // The feed hint appears only if food rows would actually be shown right now, given the crouch
    // and alert settings.
    if (FeedLikeGrandmaPlugin.ShowFeedingHelp.Value.IsOn()
        && TryBuildHoverFoodRows(Player.m_localPlayer, context, out FeedHoverFoodRows rows)
        && rows.TotalCount > 0)
    {
      lines.Add(FeedLocalization.Text("$flg_hover_feed_instruction"));
    }

    if (lines.Count == 0)
      return RememberHoverText(targetId, timeBucket, uiState, baseText, language, baseText);

    // An empty original text is replaced by the creature's hover name, so the extra lines sit
    // under a name.
    string result = baseText.Length == 0 ? context.Character.GetHoverName() : baseText;
    result = result + "\n" + string.Join("\n", lines);
    return RememberHoverText(targetId, timeBucket, uiState, baseText, language, result);
  }

  /// <summary>
  /// Adds a hatching countdown to a single egg that has started growing, or a cover warning to one
  /// that needs a roof and has too little cover. Stacked eggs and invalid views keep the original
  /// text.
  /// </summary>
  internal static string AugmentEggGrowHoverText(EggGrow? eggGrow, string? originalText)
  {
    string baseText = originalText ?? string.Empty;
    if (eggGrow == null
        || GameAccess.NetworkView(eggGrow) == null
        || !GameAccess.NetworkView(eggGrow).IsValid()
        || GameAccess.EggItem(eggGrow) == null
        || GameAccess.EggItem(eggGrow).m_itemData.m_stack > 1)
    {
      return baseText;
    }

    // A start value of zero means growing has not begun.
    float growStart = GameAccess.NetworkView(eggGrow).GetZDO()?.GetFloat(ZDOVars.s_growStart, 0f) ?? 0f;
    string customText;
    if (growStart > 0f)
    {
      if (ZNet.instance == null)
        return baseText;
      // For example, growth started at 1000 s with m_growTime 600 and network time 1300 leaves 300
      // seconds, shown as 5:00.
      double readyTime = growStart + Math.Max(0f, eggGrow.m_growTime);
      float remainingSeconds = (float)Math.Max(0d, readyTime - ZNet.instance.GetTimeSeconds());
      customText = FeedLocalization.Format("$flg_hover_hatching", FormatDurationClock(remainingSeconds));
    }
    else if (eggGrow.m_requireUnderRoof && EggNeedsMoreCover(eggGrow))
    {
      customText = FeedLocalization.Text("$flg_hover_needs_more_cover");
    }
    else
    {
      return baseText;
    }

    string coloredText = $"<color=orange>{customText}</color>";
    return baseText.Length == 0 ? coloredText : baseText + "\n" + coloredText;
  }

  private static bool EggNeedsMoreCover(EggGrow eggGrow)
  {
    int targetId = eggGrow.GetInstanceID();
    int timeBucket = Mathf.FloorToInt(Time.unscaledTime);
    if (_eggCoverTargetId == targetId && _eggCoverTimeBucket == timeBucket)
      return _eggNeedsMoreCover;
    Cover.GetCoverForPoint(eggGrow.transform.position, out float coverPercentage, out bool underRoof, 0.1f);
    _eggCoverTargetId = targetId;
    _eggCoverTimeBucket = timeBucket;
    // More cover is needed when the egg is not under a roof or its coverage is below the egg's
    // required percentage.
    _eggNeedsMoreCover = !underRoof || coverPercentage < eggGrow.m_requireCoverPercentige;
    return _eggNeedsMoreCover;
  }

  /// <summary>
  /// Packs the settings that change hover output into bit flags: help on (1), show-when-alerted on
  /// (2), and food icons allowed because crouching is not required or the player is crouching (4).
  /// </summary>
  private static int GetHoverTextUiState()
  {
    int state = 0;
    if (FeedLikeGrandmaPlugin.ShowFeedingHelp.Value.IsOn())
      state |= 1;
    if (FeedLikeGrandmaPlugin.ShowFoodEvenIfAlerted.Value.IsOn())
      state |= 2;
    Player? player = Player.m_localPlayer;
    if (player != null
        && (!FeedLikeGrandmaPlugin.RequireCrouchForFoodIcons.Value || player.IsCrouching()))
    {
      state |= 4;
    }

    return state;
  }

  private static string RememberHoverText(
    int targetId,
    int timeBucket,
    int uiState,
    string originalText,
    string language,
    string result)
  {
    _hoverTextTargetId = targetId;
    _hoverTextTimeBucket = timeBucket;
    _hoverTextUiState = uiState;
    _hoverTextOriginal = originalText;
    _hoverTextLanguage = language;
    _hoverTextResult = result;
    return result;
  }

  /// <summary>
  /// Resets both one-entry caches so the next hover rebuilds, e.g. after rules change.
  /// </summary>
  private static void InvalidateHoverTextCache()
  {
    _hoverTextTargetId = 0;
    _hoverTextTimeBucket = -1;
    _hoverTextUiState = -1;
    _hoverTextOriginal = string.Empty;
    _hoverTextLanguage = string.Empty;
    _hoverTextResult = string.Empty;
    _eggCoverTargetId = 0;
    _eggCoverTimeBucket = -1;
    _eggNeedsMoreCover = false;
  }

  /// <summary>
  /// Passes null to the HUD when there is nothing to show, so stale icons are cleared.
  /// </summary>
  internal static void UpdateHoverIcons(Player player)
  {
    Hud? hud = Hud.instance;
    if (!TryGetHoverFoods(player, out FeedHoverFoodRows rows))
    {
      FeedHoverHud.Update(hud, null);
      return;
    }

    FeedHoverHud.Update(hud, rows);
  }

  /// <summary>
  /// ShouldIgnorePrefab returns true for null, so the null-forgiving access below only runs on a
  /// real object.
  /// </summary>
  internal static bool HasRuleFor(GameObject? gameObject)
  {
    return !ShouldIgnorePrefab(gameObject)
      && ResolvedRules.ContainsKey(NormalizePrefabName(gameObject!.name));
  }

  internal static bool TryGetMountStamina(Character? character, out ResolvedMountStaminaValues mountStamina)
  {
    mountStamina = null!;
    if (character == null)
      return false;

    GameObject gameObject = character.gameObject;
    if (ShouldIgnorePrefab(gameObject))
      return false;

    string prefabName = NormalizePrefabName(gameObject.name);
    if (!ResolvedRules.TryGetValue(prefabName, out ResolvedFeedingRule? rule) || rule.MountStamina == null)
      return false;

    mountStamina = rule.MountStamina;
    return true;
  }

  internal static bool TryGetRestrictedBiomes(Character? character, out IReadOnlyList<string> restrictedBiomes)
  {
    restrictedBiomes = [];
    if (character == null)
      return false;

    GameObject gameObject = character.gameObject;
    if (ShouldIgnorePrefab(gameObject))
      return false;

    string prefabName = NormalizePrefabName(gameObject.name);
    if (!ResolvedRules.TryGetValue(prefabName, out ResolvedFeedingRule? rule) || !rule.HasRestrictedBiomeOverride)
      return false;

    restrictedBiomes = rule.RestrictedBiomes;
    return true;
  }

  /// <summary>
  /// Applies the configured boost multiplier, the level-scaled taming time and the level-scaled fed
  /// duration to a live Tameable that has a rule.
  /// </summary>
  internal static void ApplyConfiguredTamingMultiplier(Tameable? tameable)
  {
    if (!TryBuildContext(tameable?.GetComponentInParent<Character>(), out FeedTargetContext context))
      return;
    if (context.Tameable != null)
    {
      context.Tameable.m_tamingBoostMultiplier = FeedLikeGrandmaPlugin.GetTamingBoostMultiplier();
      EnsureLevelScaledTameTime(context);
      ApplyEffectiveFedDuration(context);
    }
  }

  /// <summary>
  /// Reports hunger from this system's fed duration. False means no rule, no Tameable or no
  /// positive fed duration, and isHungry then stays false.
  /// </summary>
  internal static bool TryGetHungryState(Tameable? tameable, out bool isHungry)
  {
    isHungry = false;
    if (tameable == null || !TryBuildContext(tameable.GetComponentInParent<Character>(), out FeedTargetContext context) || context.Tameable == null)
      return false;

    ApplyEffectiveFedDuration(context);
    float remainingSeconds = GetFedRemainingSeconds(context, out float maxFedSeconds);
    if (maxFedSeconds <= 0f)
      return false;

    isHungry = remainingSeconds <= 0f;
    return true;
  }

  internal static bool TryCanAutoConsume(MonsterAI? monsterAI, ItemDrop.ItemData? item, out bool canConsume)
  {
    return TryGetAutoConsumeMatch(monsterAI, item, out canConsume, out _);
  }

  /// <summary>
  /// The return value says whether the creature has a rule; canConsume says whether the item is
  /// food for it right now.
  /// </summary>
  internal static bool TryGetAutoConsumeMatch(MonsterAI? monsterAI, ItemDrop.ItemData? item, out bool canConsume, out bool matchesLevelUpFood)
  {
    canConsume = false;
    matchesLevelUpFood = false;
    if (monsterAI == null || item == null || !TryBuildContext(monsterAI.GetComponentInParent<Character>(), out FeedTargetContext context))
      return false;

    return TryGetAutoConsumeMatch(context, item, out canConsume, out matchesLevelUpFood);
  }

  /// <summary>
  /// Picks the first candidate that matches the current level-up list; if none does, the first
  /// edible one.
  /// </summary>
  internal static bool TrySelectAutoFeedItem(
    MonsterAI? monsterAI,
    IEnumerable<ItemDrop.ItemData> candidates,
    out ItemDrop.ItemData? selectedItem)
  {
    selectedItem = null;
    if (monsterAI == null || candidates == null || !TryBuildContext(monsterAI.GetComponentInParent<Character>(), out FeedTargetContext context))
      return false;

    ItemDrop.ItemData? fallback = null;
    foreach (ItemDrop.ItemData candidate in candidates)
    {
      if (candidate == null || candidate.m_stack <= 0
          || !TryGetAutoConsumeMatch(context, candidate, out bool canConsume, out bool matchesLevelUpFood)
          || !canConsume)
        continue;
      if (matchesLevelUpFood)
      {
        selectedItem = candidate;
        return true;
      }
      fallback ??= candidate;
    }

    selectedItem = fallback;
    return selectedItem != null;
  }

  /// <summary>
  /// Applies the effect of one automatically eaten item, only on the owner, with the boost taken
  /// from any nearby player. targetHealth reports the health after feeding.
  /// </summary>
  internal static bool TryHandleAutomaticConsumedItem(Tameable? tameable, ItemDrop? item, out float targetHealth)
  {
    targetHealth = 0f;
    if (tameable == null || item == null
        || !TryBuildContext(tameable.GetComponentInParent<Character>(), out FeedTargetContext context)
        || context.Tameable == null || !context.NView.IsValid() || !context.NView.IsOwner()
        || !TryGetItemPrefabName(item.m_itemData, out string itemPrefabName))
    {
      return false;
    }

    int itemQuality = Mathf.Max(1, item.m_itemData.m_quality);
    if (!TryGetFeedEntriesForItem(context, itemPrefabName, itemQuality, out ResolvedFoodEntry? dailyFood, out ResolvedFoodEntry? levelUpFood, out bool hasLevelUpItems))
      return false;

    ApplyAutomaticFeedEffects(context, dailyFood, levelUpFood, hasLevelUpItems);
    targetHealth = context.Character.GetHealth();
    return true;
  }

  /// <summary>
  /// Advances growth on the owner and grows the creature once elapsed reaches m_growTime. It
  /// returns false on every path.
  /// </summary>
  internal static bool HandleGrowUpdate(Growup growup)
  {
    if (!TryBuildContext(growup?.GetComponentInParent<Character>(), out FeedTargetContext context))
      return false;

    if (!context.NView.IsValid() || !context.NView.IsOwner())
      return false;

    float elapsed = AdvanceGrowth(context.Growup!, context.Character);
    if (elapsed < context.Growup!.m_growTime)
      return false;

    GrowNow(context.Growup, context.Character);
    return false;
  }

  /// <summary>
  /// Bundles the components one feed needs; TryBuildContext only builds it for a valid network view
  /// and a resolved rule.
  /// </summary>
  private readonly struct FeedTargetContext
  {
    public FeedTargetContext(Character character, Tameable? tameable, Growup? growup, BaseAI? baseAI, ZNetView nview, ResolvedFeedingRule rule)
    {
      Character = character;
      Tameable = tameable;
      Growup = growup;
      BaseAI = baseAI;
      NView = nview;
      Rule = rule;
    }

    public Character Character { get; }
    public Tameable? Tameable { get; }
    public Growup? Growup { get; }
    public BaseAI? BaseAI { get; }
    public ZNetView NView { get; }
    public ResolvedFeedingRule Rule { get; }
  }

  /// <summary>
  /// Fires the consume trigger only when the animator has a trigger parameter with that exact name.
  /// </summary>
  private static void TriggerConsumeAnimation(FeedTargetContext context)
  {
    ZSyncAnimation? syncAnimator = context.BaseAI == null ? null : GameAccess.SyncedAnimator(context.BaseAI);
    Animator? animator = syncAnimator == null ? null : GameAccess.UnityAnimator(syncAnimator);
    if (syncAnimator == null || animator == null)
      return;
    if (!animator.parameters.Any(parameter => parameter.type == AnimatorControllerParameterType.Trigger
      && parameter.name.Equals("consume", StringComparison.Ordinal)))
    {
      return;
    }

    syncAnimator.SetTrigger("consume");
  }

  /// <summary>
  /// Turns food value, rule constants, amount and boost into requested deltas. Taming applies only
  /// to untamed Tameables, growth only to tamed Growups, and stars only to tamed Tameables without
  /// a Growup that can still level. Heal and fed time use the daily food when there is one.
  /// </summary>
  private static FeedEffectPlan BuildFeedEffectPlan(
    FeedTargetContext context,
    ResolvedFoodEntry? dailyFood,
    ResolvedFoodEntry? levelUpFood,
    bool hasLevelUpItems,
    int amount,
    float feedMultiplier)
  {
    amount = Mathf.Max(0, amount);
    bool isTamed = context.Character.IsTamed();
    // When level-up items apply, stars use the level-up food; otherwise the daily food counts for
    // stars as well.
    ResolvedFoodEntry? levelUpSource = hasLevelUpItems ? levelUpFood : dailyFood;
    ResolvedFoodEntry? healSource = dailyFood ?? levelUpFood;
    float starDeltaPerItem = levelUpSource != null
      && isTamed
      && CanUseTamingTimeRequirements(context)
      && context.Growup == null
      && CanGainLevel(context)
      ? levelUpSource.Value * context.Rule.LevelUpConstant * feedMultiplier
      : 0f;
    // For example, value 2, LevelUpConstant 10 and multiplier 1 give 20 per item; with 50 progress
    // still missing, 10 items are capped to 3.
    if (starDeltaPerItem > 0f)
      amount = CapAmountForSingleLevelUp(context, amount, starDeltaPerItem);

    // Deltas floor to whole seconds, e.g. value 1.5, TamingConstant 30, 3 items and multiplier 1
    // give 135.
    int tameDeltaRequested = dailyFood != null && !isTamed && context.Tameable != null
      ? Mathf.FloorToInt(dailyFood.Value * context.Rule.TamingConstant * amount * feedMultiplier)
      : 0;
    int growthDeltaRequested = dailyFood != null && isTamed && context.Growup != null
      ? Mathf.FloorToInt(dailyFood.Value * context.Rule.GrowthConstant * amount * feedMultiplier)
      : 0;
    // Star progress floors after multiplying by the capped amount, e.g. 20 per item times 3 gives
    // 60.
    int starDeltaRequested = starDeltaPerItem > 0f ? Mathf.FloorToInt(starDeltaPerItem * amount) : 0;
    float healPercentRequested = healSource != null
      ? healSource.Value * context.Rule.HealConstant * amount * feedMultiplier
      : 0f;
    // Fed time needs a Tameable, while healing applies to any target.
    float fedDeltaRequested = healSource != null && context.Tameable != null
      ? healSource.Value * context.Rule.FedConstant * amount * feedMultiplier
      : 0f;
    return new FeedEffectPlan
    {
      Amount = amount,
      TameDeltaRequested = tameDeltaRequested,
      GrowthDeltaRequested = growthDeltaRequested,
      StarDeltaRequested = starDeltaRequested,
      HealPercentRequested = healPercentRequested,
      FedDeltaRequested = fedDeltaRequested,
      FedDeltaPossible = GetPotentialFedDelta(context, fedDeltaRequested)
    };
  }

  /// <summary>
  /// Reduces the remaining taming time by up to the request, never below zero, and tames at zero.
  /// The returned delta is capped at the rounded-up remaining time, e.g. 40.2 left and 100
  /// requested returns 41.
  /// </summary>
  private static int ApplyTameDelta(FeedTargetContext context, int requestedDelta)
  {
    if (requestedDelta <= 0 || context.Tameable == null)
      return 0;

    // The level scaling runs first, so the remaining time reflects the current level before it is
    // reduced.
    EnsureLevelScaledTameTime(context);
    float currentRemaining = GameAccess.GetRemainingTime(context.Tameable);
    int delta = Mathf.Min(requestedDelta, Mathf.CeilToInt(Mathf.Max(0f, currentRemaining)));
    if (delta <= 0)
      return 0;

    float nextRemaining = Mathf.Max(0f, currentRemaining - delta);
    context.NView.GetZDO().Set(ZDOVars.s_tameTimeLeft, nextRemaining);
    if (nextRemaining <= 0f && !context.Character.IsTamed())
      GameAccess.Tame(context.Tameable);

    return delta;
  }

  /// <summary>
  /// Adds up to the remaining growth to the tracked elapsed seconds. Reaching m_growTime replaces
  /// the creature at once.
  /// </summary>
  private static int ApplyGrowthDelta(FeedTargetContext context, int requestedDelta, out bool grewThisFeed)
  {
    grewThisFeed = false;
    if (requestedDelta <= 0 || context.Growup == null)
      return 0;

    float elapsed = GetGrowthElapsedSeconds(context.Growup, context.Character, true);
    float remaining = Mathf.Max(0f, context.Growup.m_growTime - elapsed);
    // For example, 595.5 elapsed of 600 leaves 4.5, so a request of 30 is cut to 5.
    int delta = Mathf.Min(requestedDelta, Mathf.CeilToInt(remaining));
    if (delta <= 0)
      return 0;

    SetGrowthElapsedSeconds(context.Growup, elapsed + delta);
    if (elapsed + delta >= context.Growup.m_growTime)
    {
      grewThisFeed = true;
      GrowNow(context.Growup, context.Character);
    }

    return delta;
  }

  /// <summary>
  /// Heals a percentage of max health, capped at the missing health, and returns the percent
  /// actually healed. For example, max 200, current 180 and 25 percent requested heals 20 and
  /// returns 10.
  /// </summary>
  private static float ApplyHealPercent(FeedTargetContext context, float requestedPercent)
  {
    if (requestedPercent <= 0f)
      return 0f;

    float maxHealth = context.Character.GetMaxHealth();
    if (maxHealth <= 0f)
      return 0f;

    float currentHealth = context.Character.GetHealth();
    float delta = Mathf.Min(maxHealth - currentHealth, maxHealth * requestedPercent / 100f);
    if (delta <= 0f)
      return 0f;

    context.Character.Heal(delta, false);
    return delta / maxHealth * 100f;
  }

  /// <summary>
  /// Uses the same plan as a manual feed with an amount of one, but reports nothing and writes no
  /// cooldown.
  /// </summary>
  private static void ApplyAutomaticFeedEffects(
    FeedTargetContext context,
    ResolvedFoodEntry? dailyFood,
    ResolvedFoodEntry? levelUpFood,
    bool hasLevelUpItems)
  {
    bool boosted = AnyNearbyPlayerHasTamingBoost(context.Character.transform.position);
    float feedMultiplier = boosted ? FeedLikeGrandmaPlugin.GetFeedBoostMultiplier() : 1f;
    FeedEffectPlan plan = BuildFeedEffectPlan(context, dailyFood, levelUpFood, hasLevelUpItems, 1, feedMultiplier);

    if (context.Tameable != null && plan.FedDeltaRequested > 0f)
      AddFedTime(context, plan.FedDeltaRequested);
    ApplyTameDelta(context, plan.TameDeltaRequested);
    ApplyGrowthDelta(context, plan.GrowthDeltaRequested, out bool grewThisFeed);
    if (plan.StarDeltaRequested > 0)
      ApplyStarProgress(context, plan.StarDeltaRequested);
    if (!grewThisFeed)
      ApplyHealPercent(context, plan.HealPercentRequested);
  }

  /// <summary>
  /// Finds the daily entry and, when level-up items apply at the creature's level, the level-up
  /// entry for this item; true when either exists.
  /// </summary>
  private static bool TryGetFeedEntriesForItem(
    FeedTargetContext context,
    string itemPrefabName,
    int itemQuality,
    out ResolvedFoodEntry? dailyFood,
    out ResolvedFoodEntry? levelUpFood,
    out bool hasLevelUpItems)
  {
    int normalizedQuality = Mathf.Max(1, itemQuality);
    dailyFood = FindMatchingFood(context.Rule.Foods, itemPrefabName, normalizedQuality);
    hasLevelUpItems = TryGetLevelUpItems(context, out IReadOnlyList<ResolvedFoodEntry>? levelUpFoods);
    levelUpFood = hasLevelUpItems && levelUpFoods != null
      ? FindMatchingFood(levelUpFoods, itemPrefabName, normalizedQuality)
      : null;
    return dailyFood != null || levelUpFood != null;
  }

  /// <summary>
  /// Returns false only when the item's prefab name cannot be found. An item that is not food
  /// returns true with canConsume false.
  /// </summary>
  private static bool TryGetAutoConsumeMatch(FeedTargetContext context, ItemDrop.ItemData item, out bool canConsume, out bool matchesLevelUpFood)
  {
    canConsume = false;
    matchesLevelUpFood = false;
    if (!TryGetItemPrefabName(item, out string itemPrefabName))
      return false;

    int itemQuality = Mathf.Max(1, item.m_quality);
    if (!TryGetFeedEntriesForItem(context, itemPrefabName, itemQuality, out ResolvedFoodEntry? dailyFood, out ResolvedFoodEntry? levelUpFood, out bool hasLevelUpItems))
      return true;

    canConsume = dailyFood != null || levelUpFood != null;
    matchesLevelUpFood = hasLevelUpItems && levelUpFood != null;
    return true;
  }

  private static void ShowFloatingText(Vector3 position, string text, DamageText.TextType type)
  {
    if (DamageText.instance != null)
      DamageText.instance.ShowText(type, position, text, false);
  }
  /// <summary>
  /// Builds food rows for whatever the player is hovering, if it has a rule.
  /// </summary>
  private static bool TryGetHoverFoods(Player player, out FeedHoverFoodRows rows)
  {
    rows = default;
    if (player == null)
      return false;

    GameObject? hoverObject = player.GetHoverObject();
    if (hoverObject == null || !TryBuildContext(hoverObject, out FeedTargetContext context))
      return false;

    return TryBuildHoverFoodRows(player, context, out rows);
  }

  /// <summary>
  /// Builds the hover food rows unless crouching is required and missing, or the target is alerted
  /// and the show-when-alerted setting is off. Target level is 0 when no level-up list applies.
  /// </summary>
  private static bool TryBuildHoverFoodRows(Player player, FeedTargetContext context, out FeedHoverFoodRows rows)
  {
    rows = default;
    if (player == null
        || (FeedLikeGrandmaPlugin.RequireCrouchForFoodIcons.Value && !player.IsCrouching()))
    {
      return false;
    }

    if (context.BaseAI != null && context.BaseAI.IsAlerted() && !FeedLikeGrandmaPlugin.ShowFoodEvenIfAlerted.Value.IsOn())
      return false;

    IReadOnlyList<ResolvedFoodEntry> levelUpFoods = TryGetLevelUpItems(context, out IReadOnlyList<ResolvedFoodEntry>? levelUpFoodList) && levelUpFoodList != null
      ? levelUpFoodList
      : [];
    IReadOnlyList<ResolvedFoodEntry> dailyFoods = context.Rule.Foods;
    if (levelUpFoods.Count == 0 && dailyFoods.Count == 0)
      return false;

    int targetLevel = levelUpFoods.Count > 0
      ? Mathf.Max(1, context.Character.GetLevel())
      : 0;
    rows = new FeedHoverFoodRows(levelUpFoods, dailyFoods, targetLevel);
    return true;
  }

  /// <summary>
  /// Level-up lists are keyed by the creature's current level, e.g. a level 2 creature uses the
  /// list under key 2 to reach level 3.
  /// </summary>
  private static bool TryGetLevelUpItems(FeedTargetContext context, out IReadOnlyList<ResolvedFoodEntry>? foods)
  {
    foods = null;
    if (!ShouldUseLevelUpItems(context))
      return false;

    int targetLevel = Mathf.Max(1, context.Character.GetLevel());
    if (!context.Rule.LevelUpItems.TryGetValue(targetLevel, out List<ResolvedFoodEntry>? levelUpFoods))
      return false;

    foods = levelUpFoods;
    return true;
  }

  /// <summary>
  /// Level-up items need a tamed Tameable without a Growup, a positive taming time and room below
  /// the level cap.
  /// </summary>
  private static bool ShouldUseLevelUpItems(FeedTargetContext context)
  {
    return context.Character.IsTamed()
      && context.Tameable != null
      && context.Growup == null
      && CanUseTamingTimeRequirements(context)
      && CanGainLevel(context);
  }

  /// <summary>
  /// An entry with a required quality matches only that quality and wins at once; otherwise the
  /// first entry without a required quality is used. For example, entries for quality 2 and for any
  /// quality choose the first at quality 2 and the second at quality 3.
  /// </summary>
  private static ResolvedFoodEntry? FindMatchingFood(IEnumerable<ResolvedFoodEntry> foods, string itemPrefabName, int itemQuality)
  {
    ResolvedFoodEntry? anyQualityMatch = null;
    foreach (ResolvedFoodEntry food in foods)
    {
      if (!food.PrefabName.Equals(itemPrefabName, StringComparison.OrdinalIgnoreCase))
        continue;

      if (food.RequiredQuality.HasValue)
      {
        if (food.RequiredQuality.Value == itemQuality)
          return food;
        continue;
      }

      anyQualityMatch ??= food;
    }

    return anyQualityMatch;
  }

  private static bool TryBuildContext(GameObject hoverObject, out FeedTargetContext context)
  {
    return TryBuildContext(hoverObject.GetComponentInParent<Character>(), out context);
  }

  /// <summary>
  /// Builds the context only for a non-player character with a resolved rule and a valid network
  /// view.
  /// </summary>
  private static bool TryBuildContext(Character? character, out FeedTargetContext context)
  {
    context = default;
    if (character == null)
      return false;

    GameObject gameObject = character.gameObject;
    string prefabName = NormalizePrefabName(gameObject.name);
    if (ExcludedPrefabNames.Contains(prefabName)
        || character.m_faction == Character.Faction.PlayerSpawned
        || character.m_faction == Character.Faction.Players)
    {
      return false;
    }

    if (!ResolvedRules.TryGetValue(prefabName, out ResolvedFeedingRule rule))
      return false;

    ZNetView nview = gameObject.GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid())
      return false;

    context = new FeedTargetContext(
      character,
      gameObject.GetComponent<Tameable>(),
      gameObject.GetComponent<Growup>(),
      character.GetBaseAI(),
      nview,
      rule);

    return true;
  }

  private static string NormalizePrefabName(string name)
  {
    return Utils.GetPrefabName(name);
  }

  /// <summary>
  /// Prefers the drop prefab's name and otherwise looks the shared data up in ObjectDB; false when
  /// neither gives a name.
  /// </summary>
  private static bool TryGetItemPrefabName(ItemDrop.ItemData item, out string prefabName)
  {
    prefabName = string.Empty;
    if (item.m_dropPrefab != null)
    {
      prefabName = item.m_dropPrefab.name;
      return true;
    }

    // Fall back to the shared item data when no drop prefab is set.
    if (ObjectDB.instance != null && ObjectDB.instance.TryGetItemPrefab(item.m_shared, out GameObject? itemPrefab))
    {
      prefabName = itemPrefab.name;
      return true;
    }

    return false;
  }

  /// <summary>
  /// Yields the main grown prefab first, then each non-null alternate.
  /// </summary>
  private static IEnumerable<GameObject> EnumerateGrowthTargets(Growup? growup)
  {
    if (growup == null)
      yield break;

    if (growup.m_grownPrefab != null)
      yield return growup.m_grownPrefab;

    if (growup.m_altGrownPrefabs == null)
      yield break;

    foreach (Growup.GrownEntry? altPrefab in growup.m_altGrownPrefabs)
    {
      if (altPrefab?.m_prefab != null)
        yield return altPrefab.m_prefab;
    }
  }

  /// <summary>
  /// Tops up fed time to at most the level-scaled maximum and returns the seconds actually added. A
  /// creature that was hungry before plays its soothe effect.
  /// </summary>
  private static float AddFedTime(FeedTargetContext context, float requestedSeconds)
  {
    if (context.Tameable == null || requestedSeconds <= 0f)
      return 0f;

    ApplyEffectiveFedDuration(context);
    bool wasHungry = context.Tameable.IsHungry();

    float remainingSeconds = GetFedRemainingSeconds(context, out float maxFedSeconds);
    if (maxFedSeconds <= 0f)
      return 0f;

    // For example, max 1200, 1000 remaining and 500 requested clamps to 1200 and returns 200.
    float nextRemaining = Mathf.Clamp(remainingSeconds + requestedSeconds, 0f, maxFedSeconds);
    SetFedRemainingSeconds(context, nextRemaining, maxFedSeconds);
    float delta = Mathf.Max(0f, nextRemaining - remainingSeconds);

    if (delta > 0f && wasHungry)
      context.Tameable.m_sootheEffect.Create(context.Character.GetCenterPoint(), Quaternion.identity);

    return delta;
  }

  /// <summary>
  /// Same clamp as AddFedTime without writing; the plan uses it to decide whether a feed has any
  /// fed effect.
  /// </summary>
  private static float GetPotentialFedDelta(FeedTargetContext context, float requestedSeconds)
  {
    if (context.Tameable == null || requestedSeconds <= 0f)
      return 0f;

    float remainingSeconds = GetFedRemainingSeconds(context, out float maxFedSeconds);
    if (maxFedSeconds <= 0f)
      return 0f;

    float nextRemaining = Mathf.Clamp(remainingSeconds + requestedSeconds, 0f, maxFedSeconds);
    return Mathf.Max(0f, nextRemaining - remainingSeconds);
  }

  /// <summary>
  /// Writes the scaled maximum into the live component, so its own hunger checks use the same
  /// duration.
  /// </summary>
  private static void ApplyEffectiveFedDuration(FeedTargetContext context)
  {
    if (context.Tameable == null)
      return;

    float effectiveFedDuration = GetMaxFedSeconds(context);
    if (effectiveFedDuration > 0f)
      context.Tameable.m_fedDuration = effectiveFedDuration;
  }

  /// <summary>
  /// Fed time is stored as a last-feeding tick. Remaining is the maximum minus the network time
  /// since then, clamped; a zero tick means fully hungry.
  /// </summary>
  private static float GetFedRemainingSeconds(FeedTargetContext context, out float maxFedSeconds)
  {
    maxFedSeconds = GetMaxFedSeconds(context);
    if (maxFedSeconds <= 0f || context.Tameable == null || !context.NView.IsValid())
      return 0f;

    long lastFeedingTicks = context.NView.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
    if (lastFeedingTicks <= 0L)
      return 0f;

    double elapsedSeconds = (ZNet.instance.GetTime() - new DateTime(lastFeedingTicks)).TotalSeconds;
    return Mathf.Clamp(maxFedSeconds - (float)elapsedSeconds, 0f, maxFedSeconds);
  }

  /// <summary>
  /// Writes the start time that leaves the wanted remaining seconds, e.g. max 1200 and remaining
  /// 900 store now minus 300 seconds.
  /// </summary>
  private static void SetFedRemainingSeconds(FeedTargetContext context, float remainingSeconds, float maxFedSeconds)
  {
    if (!context.NView.IsValid())
      return;

    if (remainingSeconds <= 0f || maxFedSeconds <= 0f)
    {
      context.NView.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
      return;
    }

    DateTime feedingStart = ZNet.instance.GetTime().AddSeconds(-(maxFedSeconds - remainingSeconds));
    context.NView.GetZDO().Set(ZDOVars.s_tameLastFeeding, feedingStart.Ticks);
  }

  /// <summary>
  /// Each level above 1 adds (multiplier - 1) times the base, e.g. base 600, multiplier 1.5 and
  /// level 3 give 600 * 2 = 1200.
  /// </summary>
  private static float GetMaxFedSeconds(FeedTargetContext context)
  {
    float baseFedSeconds = GetBaseFedSeconds(context);
    if (baseFedSeconds <= 0f)
      return 0f;

    int currentLevel = Mathf.Max(1, context.Character.GetLevel());
    float bonusMultiplierPerLevel = Mathf.Max(1f, FeedLikeGrandmaPlugin.LevelFedDurationMultiplier.Value);
    float levelMultiplier = 1f + ((currentLevel - 1) * (bonusMultiplierPerLevel - 1f));
    return baseFedSeconds * levelMultiplier;
  }

  /// <summary>
  /// The prefab's fed duration is used first, because ApplyEffectiveFedDuration overwrites the live
  /// component's value with the scaled one; reading that back would scale twice.
  /// </summary>
  private static float GetBaseFedSeconds(FeedTargetContext context)
  {
    Tameable? prefabTameable = context.Rule.Prefab.GetComponent<Tameable>();
    if (prefabTameable != null && prefabTameable.m_fedDuration > 0f)
      return prefabTameable.m_fedDuration;

    return context.Tameable?.m_fedDuration ?? 0f;
  }

  /// <summary>
  /// Formats as m:ss or h:mm:ss after rounding up, e.g. 3725.2 seconds gives 1:02:06.
  /// </summary>
  private static string FormatDurationClock(float seconds)
  {
    int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(seconds));
    int hours = totalSeconds / 3600;
    int minutes = (totalSeconds % 3600) / 60;
    int remainingSeconds = totalSeconds % 60;
    return hours <= 0
      ? $"{minutes.ToString(CultureInfo.InvariantCulture)}:{remainingSeconds.ToString("00", CultureInfo.InvariantCulture)}"
      : $"{hours.ToString(CultureInfo.InvariantCulture)}:{minutes.ToString("00", CultureInfo.InvariantCulture)}:{remainingSeconds.ToString("00", CultureInfo.InvariantCulture)}";
  }

  /// <summary>
  /// Caps a feed so it does not overshoot one level-up, since ApplyStarProgress resets progress
  /// after a single level.
  /// </summary>
  private static int CapAmountForSingleLevelUp(FeedTargetContext context, int amount, float starDeltaPerItem)
  {
    if (amount <= 1 || starDeltaPerItem <= 0f)
      return amount;

    int currentLevel = Mathf.Max(1, context.Character.GetLevel());
    if (currentLevel >= GetMaxAllowedLevel(context))
      return amount;

    float requiredProgress = GetRequiredStarProgress(context, currentLevel + 1);
    float currentProgress = Mathf.Clamp(GetStarProgress(context.NView), 0f, requiredProgress);
    float missingProgress = Mathf.Max(0f, requiredProgress - currentProgress);
    // Progress already at the requirement still lets one item through to trigger the level-up.
    if (missingProgress <= 0.0001f)
      return 1;

    int amountToReachLevel = Mathf.CeilToInt(missingProgress / starDeltaPerItem);
    return Mathf.Clamp(amountToReachLevel, 1, amount);
  }

  /// <summary>
  /// Adds progress toward the next level, capped at what is missing, and levels up once when the
  /// requirement is reached, resetting progress to zero. At the maximum level progress is cleared.
  /// Returns the progress added.
  /// </summary>
  private static int ApplyStarProgress(FeedTargetContext context, int requestedDelta)
  {
    if (requestedDelta <= 0)
      return 0;

    int maxLevel = GetMaxAllowedLevel(context);
    int currentLevel = Mathf.Max(1, context.Character.GetLevel());
    if (currentLevel >= maxLevel)
    {
      SetStarProgress(context.NView, 0f);
      return 0;
    }

    float progress = GetStarProgress(context.NView);
    int starDelta = 0;
    int targetLevel = currentLevel + 1;
    float requiredProgress = GetRequiredStarProgress(context, targetLevel);
    // The 0.0001 margin keeps float rounding from leaving progress just below the requirement.
    if (progress + 0.0001f < requiredProgress)
    {
      int delta = Mathf.Min(requestedDelta, Mathf.CeilToInt(requiredProgress - progress));
      progress += delta;
      starDelta = delta;
    }

    // Progress resets to zero even if the level did not rise; the effect only plays when it did.
    if (progress + 0.0001f >= requiredProgress)
    {
      int previousLevel = context.Character.GetLevel();
      FeedCreatureModifierCompatibility.SetLevelPreservingCllcModifiers(context.Character, targetLevel);
      if (context.Character.IsTamed() && context.Character.GetLevel() > previousLevel)
        SpawnTamedProgressionEffect(context.Character.transform);
      ApplyEffectiveFedDuration(context);
      progress = 0f;
    }

    SetStarProgress(context.NView, progress);
    return starDelta;
  }

  /// <summary>
  /// Requirement to reach targetLevel, e.g. taming time 1800 and multiplier 1.5 need 2700 for level
  /// 2.
  /// </summary>
  private static float GetRequiredStarProgress(FeedTargetContext context, int targetLevel)
  {
    return GetLevelScaledTamingTime(context.Tameable!.m_tamingTime, targetLevel);
  }

  private static bool CanUseTamingTimeRequirements(FeedTargetContext context)
  {
    return context.Tameable != null && context.Tameable.m_tamingTime > 0f;
  }

  /// <summary>
  /// Rescales the remaining taming time when level, base time or multiplier changed since the last
  /// write, keeping the fraction already done. For example, 300 left of an 1800 total becomes 450
  /// at a new 2700 total.
  /// </summary>
  private static void EnsureLevelScaledTameTime(FeedTargetContext context)
  {
    if (!CanUseTamingTimeRequirements(context) || context.Character.IsTamed()
        || !context.NView.IsValid() || !context.NView.IsOwner())
    {
      return;
    }

    ZDO zdo = context.NView.GetZDO();
    int currentLevel = Mathf.Max(1, context.Character.GetLevel());
    float baseTamingTime = context.Tameable!.m_tamingTime;
    float factor = GetLevelTamingTimeMultiplier();
    float targetTotal = GetLevelScaledTamingTime(baseTamingTime, currentLevel);
    float storedTotal = zdo.GetFloat(LevelScaledTameTotalHash, 0f);
    float storedBase = zdo.GetFloat(LevelScaledTameBaseHash, 0f);
    float storedFactor = zdo.GetFloat(LevelScaledTameFactorHash, 0f);
    int storedLevel = zdo.GetInt(LevelScaledTameLevelHash, 0);
    // Matching stored values mean nothing changed, and the remaining time is left alone.
    if (storedLevel == currentLevel
        && Approximately(storedBase, baseTamingTime)
        && Approximately(storedFactor, factor)
        && Approximately(storedTotal, targetTotal))
    {
      return;
    }

    // Preserve taming progress across config changes and first-time enrollment.
    float remaining = GameAccess.GetRemainingTime(context.Tameable);
    float previousTotal = ResolvePreviousTameTotal(baseTamingTime, remaining, storedTotal);
    // A previous total below 1 counts as 1, so the division never uses zero.
    float progress = Mathf.Clamp01(1f - remaining / Mathf.Max(1f, previousTotal));
    float scaledRemaining = targetTotal * (1f - progress);

    zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, scaledRemaining));
    zdo.Set(LevelScaledTameTotalHash, targetTotal);
    zdo.Set(LevelScaledTameBaseHash, baseTamingTime);
    zdo.Set(LevelScaledTameFactorHash, factor);
    zdo.Set(LevelScaledTameLevelHash, currentLevel);
  }

  /// <summary>
  /// Reads progress the same way without writing, then reports it against the current level's
  /// total.
  /// </summary>
  private static void GetTameProgress(FeedTargetContext context, out float elapsed, out float total)
  {
    elapsed = 0f;
    total = 0f;
    if (!CanUseTamingTimeRequirements(context))
      return;

    int currentLevel = Mathf.Max(1, context.Character.GetLevel());
    float baseTamingTime = context.Tameable!.m_tamingTime;
    float remaining = GameAccess.GetRemainingTime(context.Tameable);
    float storedTotal = context.NView.GetZDO().GetFloat(LevelScaledTameTotalHash, 0f);
    float previousTotal = ResolvePreviousTameTotal(baseTamingTime, remaining, storedTotal);
    float progress = Mathf.Clamp01(1f - remaining / Mathf.Max(1f, previousTotal));
    total = GetLevelScaledTamingTime(baseTamingTime, currentLevel);
    elapsed = total * progress;
  }

  private static float GetLevelScaledTamingTime(float baseTamingTime, int targetLevel)
  {
    if (baseTamingTime <= 0f)
      return 0f;

    float factor = GetLevelTamingTimeMultiplier();
    int levelsAboveBaseline = Mathf.Max(0, targetLevel - 1);
    return baseTamingTime * (1f + (factor - 1f) * levelsAboveBaseline);
  }

  private static float GetLevelTamingTimeMultiplier()
  {
    return Mathf.Max(1f, FeedLikeGrandmaPlugin.LevelTamingTimeMultiplier.Value);
  }

  /// <summary>
  /// The stored total wins; otherwise a remaining time above the base is taken as the total, and if
  /// neither applies the base is used.
  /// </summary>
  private static float ResolvePreviousTameTotal(float baseTamingTime, float remaining, float appliedTotal)
  {
    if (appliedTotal > 0f)
      return appliedTotal;

    if (remaining > baseTamingTime)
      return remaining;

    return baseTamingTime;
  }

  private static bool Approximately(float left, float right)
  {
    return Mathf.Abs(left - right) < 0.001f;
  }

  private static float GetStarProgress(ZNetView nview)
  {
    return nview.GetZDO().GetFloat(StarProgressHash, 0f);
  }

  private static void SetStarProgress(ZNetView nview, float value)
  {
    nview.GetZDO().Set(StarProgressHash, Mathf.Max(0f, value));
  }

  /// <summary>
  /// Adds the network time since the last evaluation to growth, multiplied by the boost when a
  /// boosted player is near. The evaluation time moves forward even while untamed, so untamed time
  /// never counts toward growth.
  /// </summary>
  private static float AdvanceGrowth(Growup growup, Character character)
  {
    float elapsed = GetGrowthElapsedSeconds(growup, character, true);
    long nowTicks = ZNet.instance.GetTime().Ticks;
    // A missing key defaults to now and gives a zero delta; a stored zero only records the
    // starting time.
    long lastEvalTicks = GameAccess.NetworkView(growup).GetZDO().GetLong(GrowthLastEvalHash, nowTicks);
    if (lastEvalTicks == 0L)
    {
      GameAccess.NetworkView(growup).GetZDO().Set(GrowthLastEvalHash, nowTicks);
      return elapsed;
    }

    float deltaSeconds = (float)new TimeSpan(nowTicks - lastEvalTicks).TotalSeconds;
    if (deltaSeconds <= 0f)
      return elapsed;

    GameAccess.NetworkView(growup).GetZDO().Set(GrowthLastEvalHash, nowTicks);

    if (!character.IsTamed())
      return elapsed;

    bool boosted = AnyNearbyPlayerHasTamingBoost(growup.transform.position);
    float multiplier = boosted
      ? FeedLikeGrandmaPlugin.GetGrowthBoostMultiplier()
      : 1f;

    elapsed += deltaSeconds * multiplier;
    SetGrowthElapsedSeconds(growup, elapsed);
    return elapsed;
  }

  /// <summary>
  /// Returns the tracked seconds. When none are stored, a tamed creature starts from its time since
  /// spawn, capped at m_growTime; the flag decides whether that start is written to the ZDO.
  /// </summary>
  private static float GetGrowthElapsedSeconds(Growup growup, Character character, bool initializeIfMissing)
  {
    ZDO? zdo = GameAccess.NetworkView(growup).GetZDO();
    if (zdo == null)
      return 0f;

    // float.MinValue marks a missing value, because zero is a valid elapsed time.
    float persisted = zdo.GetFloat(GrowthElapsedHash, float.MinValue);
    if (persisted != float.MinValue)
      return persisted;

    if (!initializeIfMissing)
    {
      BaseAI? inspectAI = character.GetBaseAI();
      return inspectAI != null && character.IsTamed()
        ? Mathf.Min((float)inspectAI.GetTimeSinceSpawned().TotalSeconds, growup.m_growTime)
        : 0f;
    }

    float elapsed = 0f;
    BaseAI? ai = character.GetBaseAI();
    if (ai != null && character.IsTamed())
      elapsed = Mathf.Min((float)ai.GetTimeSinceSpawned().TotalSeconds, growup.m_growTime);

    zdo.Set(GrowthElapsedHash, elapsed);
    zdo.Set(GrowthLastEvalHash, ZNet.instance.GetTime().Ticks);
    return elapsed;
  }

  private static void SetGrowthElapsedSeconds(Growup growup, float value)
  {
    GameAccess.NetworkView(growup).GetZDO().Set(GrowthElapsedHash, Mathf.Max(0f, value));
    GameAccess.NetworkView(growup).GetZDO().Set(GrowthLastEvalHash, ZNet.instance.GetTime().Ticks);
  }

  /// <summary>
  /// Spawns the grown prefab at the same pose, carries over tamed state (when m_inheritTame is
  /// set), level and creature modifiers, then destroys the old network object.
  /// </summary>
  private static void GrowNow(Growup growup, Character currentCharacter)
  {
    FeedCreatureModifierCompatibility.CaptureCllcModifiers(
      currentCharacter,
      out string cllcOther,
      out string cllcExclude);
    GameObject grownObject = UnityEngine.Object.Instantiate(
      GameAccess.GetPrefab(growup),
      growup.transform.position,
      growup.transform.rotation);
    Character grownCharacter = grownObject.GetComponent<Character>();
    if (grownCharacter != null)
    {
      if (growup.m_inheritTame)
        grownCharacter.SetTamed(currentCharacter.IsTamed());

      grownCharacter.SetLevel(currentCharacter.GetLevel());
      FeedCreatureModifierCompatibility.InheritCreatureManagerModifiers(
        currentCharacter,
        grownCharacter);
      FeedCreatureModifierCompatibility.RestoreCllcModifiers(
        grownCharacter,
        cllcOther,
        cllcExclude);
      if (currentCharacter.IsTamed())
        SpawnTamedProgressionEffect(grownCharacter.transform);
    }

    GameAccess.NetworkView(growup).Destroy();
  }

  private const string TamedProgressionEffectPrefab = "fx_creature_tamed";

  private static void SpawnTamedProgressionEffect(Transform target)
  {
    ZNetScene? scene = ZNetScene.instance;
    if (scene == null)
      return;

    GameObject prefab = scene.GetPrefab(TamedProgressionEffectPrefab);
    if (prefab != null)
      UnityEngine.Object.Instantiate(prefab, target.position, target.rotation);
  }

  /// <summary>
  /// True as soon as one player within MeadBoostRange has a taming-boost status.
  /// </summary>
  private static bool AnyNearbyPlayerHasTamingBoost(Vector3 position)
  {
    NearbyTamingBoostPlayers.Clear();
    try
    {
      Player.GetPlayersInRange(position, MeadBoostRange, NearbyTamingBoostPlayers);
      foreach (Player player in NearbyTamingBoostPlayers)
      {
        if (player != null && player.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost))
          return true;
      }

      return false;
    }
    finally
    {
      NearbyTamingBoostPlayers.Clear();
    }
  }

  private static Player? FindPlayer(ZDOID playerId)
  {
    GameObject instance = ZNetScene.instance.FindInstance(playerId);
    return instance != null ? instance.GetComponent<Player>() : null;
  }

  /// <summary>
  /// A target without a Character always counts as in range.
  /// </summary>
  private static bool IsRequesterInFeedRange(Player requester, GameObject targetObject)
  {
    Character? target = targetObject.GetComponent<Character>();
    if (target == null)
      return true;

    Vector3 requesterEye = requester.GetEyePoint();
    Vector3 targetPoint = target.GetCollider() != null && target.GetCollider().enabled
      ? target.GetCollider().ClosestPoint(requesterEye)
      : target.GetCenterPoint();
    // Compares squared distances, e.g. interact distance 5 plus tolerance 1 allows up to 36.
    float range = Mathf.Max(0f, requester.m_maxInteractDistance) + FeedRequestDistanceTolerance;
    return (targetPoint - requesterEye).sqrMagnitude <= range * range;
  }

  private static int CountItemsByPrefab(Inventory inventory, string prefabName, int itemQuality)
  {
    int count = 0;
    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
    {
      if (ItemMatches(item, prefabName, itemQuality))
        count += item.m_stack;
    }

    return count;
  }

  /// <summary>
  /// Matches by quality (below 1 counts as 1) and by prefab name ignoring case.
  /// </summary>
  private static bool ItemMatches(ItemDrop.ItemData item, string prefabName, int itemQuality)
  {
    return item != null
      && Mathf.Max(1, item.m_quality) == Mathf.Max(1, itemQuality)
      && TryGetItemPrefabName(item, out string itemPrefabName)
      && itemPrefabName.Equals(prefabName, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Server-side record of one manual feed. Request changes only through a validated commit, while
  /// InitialRequestedAmount keeps the first prepare's amount for resend checks.
  /// </summary>
  private sealed class ServerManualFeedTransaction
  {
    public FeedRequestMessage Request { get; set; } = null!;
    public int InitialRequestedAmount { get; init; }
    public long RequesterPeerId { get; set; }
    public long OwnerPeerId { get; set; }
    public bool CommitForwarded { get; set; }
    public HashSet<long> PrepareOwnerPeerIds { get; } = [];
    public HashSet<long> CommitOwnerPeerIds { get; } = [];
    public ManualFeedServerPhase Phase { get; set; }
    public FeedPrepareMessage? Prepared { get; set; }
    public FeedResponseMessage? Result { get; set; }
    public long UpdatedAtTicks { get; set; }

    /// <summary>
    /// Used for prepare resends; the amount compared is the original one, because the stored
    /// Request may carry the smaller accepted amount after commit.
    /// </summary>
    public bool Matches(FeedRequestMessage request)
    {
      return Request.RequesterId.Equals(request.RequesterId)
        && Request.TargetId.Equals(request.TargetId)
        && Request.ItemQuality == request.ItemQuality
        && InitialRequestedAmount == request.RequestedAmount
        && Request.ItemPrefabName.Equals(request.ItemPrefabName, StringComparison.OrdinalIgnoreCase);
    }

    public bool MatchesExceptAmount(FeedRequestMessage request)
    {
      return Request.RequesterId.Equals(request.RequesterId)
        && Request.TargetId.Equals(request.TargetId)
        && Request.ItemQuality == request.ItemQuality
        && Request.ItemPrefabName.Equals(request.ItemPrefabName, StringComparison.OrdinalIgnoreCase);
    }
  }

  private sealed class OwnerCompletedFeedTransaction
  {
    public FeedResponseMessage Response { get; init; } = null!;
    public long CompletedAtTicks { get; init; }
  }

  /// <summary>
  /// Server phases advance Preparing, Prepared, Committing, Completed. Failures before commit
  /// remove the record instead of completing it.
  /// </summary>
  private enum ManualFeedServerPhase
  {
    Preparing,
    Prepared,
    Committing,
    Completed
  }

  /// <summary>
  /// Wire format shared by prepare and commit; the field order in Write and TryRead must stay the
  /// same.
  /// </summary>
  private sealed class FeedRequestMessage
  {
    public string TransactionId { get; init; } = string.Empty;
    public ZDOID RequesterId { get; init; }
    public ZDOID TargetId { get; init; }
    public string ItemPrefabName { get; init; } = string.Empty;
    public int ItemQuality { get; init; } = 1;
    public int RequestedAmount { get; init; }

    public FeedRequestMessage WithAmount(int amount)
    {
      return new FeedRequestMessage
      {
        TransactionId = TransactionId,
        RequesterId = RequesterId,
        TargetId = TargetId,
        ItemPrefabName = ItemPrefabName,
        ItemQuality = ItemQuality,
        RequestedAmount = amount
      };
    }

    public ZPackage Write()
    {
      var pkg = new ZPackage();
      pkg.Write(TransactionId);
      pkg.Write(RequesterId);
      pkg.Write(TargetId);
      pkg.Write(ItemPrefabName);
      pkg.Write(ItemQuality);
      pkg.Write(RequestedAmount);
      return pkg;
    }

    /// <summary>
    /// A truncated or malformed package makes a read throw, which is turned into false.
    /// </summary>
    public static bool TryRead(ZPackage pkg, out FeedRequestMessage? message)
    {
      message = null;
      try
      {
        message = new FeedRequestMessage
        {
          TransactionId = pkg.ReadString(),
          RequesterId = pkg.ReadZDOID(),
          TargetId = pkg.ReadZDOID(),
          ItemPrefabName = pkg.ReadString(),
          ItemQuality = pkg.ReadInt(),
          RequestedAmount = pkg.ReadInt()
        };
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Reply to a prepare; RetryOwner asks the server to find another owner rather than fail.
  /// </summary>
  private sealed class FeedPrepareMessage
  {
    public string TransactionId { get; init; } = string.Empty;
    public bool Success { get; set; }
    public bool RetryOwner { get; set; }
    public int AcceptedAmount { get; set; }
    public ZDOID TargetId { get; init; }
    public string ItemPrefabName { get; init; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public ZPackage Write()
    {
      var pkg = new ZPackage();
      pkg.Write(TransactionId);
      pkg.Write(Success);
      pkg.Write(RetryOwner);
      pkg.Write(AcceptedAmount);
      pkg.Write(TargetId);
      pkg.Write(ItemPrefabName);
      pkg.Write(Message);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out FeedPrepareMessage? message)
    {
      message = null;
      try
      {
        message = new FeedPrepareMessage
        {
          TransactionId = pkg.ReadString(),
          Success = pkg.ReadBool(),
          RetryOwner = pkg.ReadBool(),
          AcceptedAmount = pkg.ReadInt(),
          TargetId = pkg.ReadZDOID(),
          ItemPrefabName = pkg.ReadString(),
          Message = pkg.ReadString()
        };
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Result of a commit, also stored Base64-encoded on the target ZDO; Write and TryRead must list
  /// fields in the same order.
  /// </summary>
  private sealed class FeedResponseMessage
  {
    public string TransactionId { get; init; } = string.Empty;
    public bool Success { get; set; }
    public bool RetryOwner { get; set; }
    public int ConsumedAmount { get; set; }
    public string ItemPrefabName { get; init; } = string.Empty;
    public int TameDelta { get; set; }
    public int GrowthDelta { get; set; }
    public int StarDelta { get; set; }
    public float FedDelta { get; set; }
    public float HealPercent { get; set; }
    public ZDOID TargetId { get; set; }
    public Vector3 DisplayPosition { get; set; }
    public string Message { get; set; } = string.Empty;

    public string ToBase64()
    {
      return Convert.ToBase64String(Write().GetArray());
    }

    public ZPackage Write()
    {
      var pkg = new ZPackage();
      pkg.Write(TransactionId);
      pkg.Write(Success);
      pkg.Write(RetryOwner);
      pkg.Write(ConsumedAmount);
      pkg.Write(ItemPrefabName);
      pkg.Write(TameDelta);
      pkg.Write(GrowthDelta);
      pkg.Write(StarDelta);
      pkg.Write(FedDelta);
      pkg.Write(HealPercent);
      pkg.Write(TargetId);
      pkg.Write(DisplayPosition);
      pkg.Write(Message);
      return pkg;
    }

    /// <summary>
    /// Blank text, bad Base64 or a bad package all yield false.
    /// </summary>
    public static bool TryReadBase64(string text, out FeedResponseMessage? message)
    {
      message = null;
      if (string.IsNullOrWhiteSpace(text))
        return false;

      try
      {
        return TryRead(new ZPackage(Convert.FromBase64String(text)), out message);
      }
      catch (Exception)
      {
        return false;
      }
    }

    public static bool TryRead(ZPackage pkg, out FeedResponseMessage? message)
    {
      message = null;
      try
      {
        message = new FeedResponseMessage
        {
          TransactionId = pkg.ReadString(),
          Success = pkg.ReadBool(),
          RetryOwner = pkg.ReadBool(),
          ConsumedAmount = pkg.ReadInt(),
          ItemPrefabName = pkg.ReadString(),
          TameDelta = pkg.ReadInt(),
          GrowthDelta = pkg.ReadInt(),
          StarDelta = pkg.ReadInt(),
          FedDelta = pkg.ReadSingle(),
          HealPercent = pkg.ReadSingle(),
          TargetId = pkg.ReadZDOID(),
          DisplayPosition = pkg.ReadVector3(),
          Message = pkg.ReadString()
        };
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Client-side state: the request last sent and the items held out of the inventory for it.
  /// </summary>
  private sealed class PendingManualFeedTransaction
  {
    public FeedRequestMessage Request { get; set; } = null!;
    public List<ItemDrop.ItemData> EscrowItems { get; init; } = [];
    public ManualFeedClientPhase Phase { get; set; }
    public float StartedRealtime { get; init; }
    public float LastSentRealtime { get; set; }
  }

  private enum ManualFeedClientPhase
  {
    Preparing,
    Committing
  }

  /// <summary>
  /// FedDeltaPossible, not FedDeltaRequested, counts toward HasAnyEffect, so a fully fed creature
  /// gains nothing from fed time alone.
  /// </summary>
  private sealed class FeedEffectPlan
  {
    public int Amount { get; init; }
    public int TameDeltaRequested { get; init; }
    public int GrowthDeltaRequested { get; init; }
    public int StarDeltaRequested { get; init; }
    public float HealPercentRequested { get; init; }
    public float FedDeltaRequested { get; init; }
    public float FedDeltaPossible { get; init; }
    public bool HasAnyEffect => TameDeltaRequested > 0
      || GrowthDeltaRequested > 0
      || StarDeltaRequested > 0
      || HealPercentRequested > 0f
      || FedDeltaPossible > 0f;
  }
}
