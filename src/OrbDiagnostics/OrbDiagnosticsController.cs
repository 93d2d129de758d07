/*
 * Runs an optional client-side trace of taming-orb state and traffic, with hard limits on time,
 * events and bytes. Tick checks whether the game is ready and passes that to UpdateSession, which
 * keeps one PassiveTrace observer per world and disposes it on disconnect, world change, fault or
 * a pending unsaved report. PrepareObservation starts a 60-second recording on request, and Record
 * and ReadPackage add events and packet bytes to it. StopTrace adds an "after" snapshot and passes
 * the report to Save. A failed save keeps the report in _unsaved, which blocks new observation
 * until SetEnabled(true) retries the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace FeedLikeGrandma.OrbDiagnostics;

internal sealed class OrbDiagnosticsController
{
    /// <summary>
    /// If a plugin with this GUID is loaded, SetEnabled refuses to turn on and warns once.
    /// </summary>
    internal const string LegacyPluginGuid = "zenritor.FeedLikeGrandma.OrbDiagnostics";
    internal const string HarmonyId = "zenritor.FeedLikeGrandma.OrbDiagnostics.Builtin";

    /// <summary>
    /// Set by Initialize and cleared by Shutdown, but only while it still points at this instance.
    /// </summary>
    internal static OrbDiagnosticsController Instance;

    private PassiveTrace _observer;
    /// <summary>
    /// The report being collected, or null when no trace is running.
    /// </summary>
    private DiagnosticReport _recording;
    /// <summary>
    /// A report whose write failed. While it is non-null, CanObserve is false and UpdateSession
    /// keeps the observer disposed.
    /// </summary>
    private DiagnosticReport _unsaved;
    /// <summary>
    /// realtimeSinceStartup value at or after which UpdateSession stops the trace.
    /// </summary>
    private float _deadline;
    /// <summary>
    /// World UID the observer was created for. 0 after disposal, so PrepareObservation rejects
    /// every world.
    /// </summary>
    private long _observerWorld;
    /// <summary>
    /// Reset by StartTrace and pre-incremented by Record, so the first event of each trace gets
    /// Call = 1.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Raw packet bytes still allowed in the current trace. StartTrace sets it to 2 MiB and
    /// ReadPackage subtracts from it.
    /// </summary>
    private int _packetBudget;
    private string _reportDirectory;
    private bool _saving;
    private bool _enabled;
    private bool _initialized;
    private bool _shutdown;
    private bool _legacyWarning;
    private bool _transitioning;
    private bool _faulted;

    /// <summary>
    /// False while a report is being built or written, so Record ignores events that arrive during
    /// those steps.
    /// </summary>
    internal bool Recording => _recording != null && !_saving && !_transitioning;
    internal bool Enabled => _enabled;
    internal bool CanObserve => _enabled && !_shutdown && !_saving && !_transitioning && !_faulted &&
                        _unsaved == null && _observer != null;
    internal PassiveTrace Observer => _observer;

    /// <summary>
    /// Idempotent. Until it has run, SetEnabled returns early, so nothing can switch on.
    /// </summary>
    internal void Initialize()
    {
        if (_initialized || _shutdown) return;

        _reportDirectory = Path.Combine(Paths.ConfigPath, "FeedLikeGrandma", "diagnostics");
        Instance = this;
        _initialized = true;
    }

    /// <summary>
    /// Off always stops and disposes, which saves any active recording. On only acts on the
    /// off-to-on edge, so retrying an unsaved report needs Off then On.
    /// </summary>
    internal void SetEnabled(bool enabled)
    {
        if (!_initialized || _shutdown) return;

        if (!enabled)
        {
            _enabled = false;
            StopAndDispose("OrbDiagnostics switched Off");
            return;
        }

        if (_enabled) return;

        // The check runs on every enable attempt, but the warning is logged only once.
        if (Chainloader.PluginInfos.ContainsKey(LegacyPluginGuid))
        {
            if (!_legacyWarning)
            {
                _legacyWarning = true;
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "Built-in Orb client diagnostics disabled because the standalone OrbDiagnostics DLL is installed. " +
                    "Remove that DLL and restart to use [Debug] OrbDiagnostics. Its hooks are left unchanged.");
            }

            return;
        }

        _enabled = true;
        // Clearing the fault here is what makes Off then On a retry after a failed StartTrace.
        _faulted = false;
        // Save sets _unsaved to null only on success. If it fails again, the report stays pending
        // and observation stays blocked.
        if (_unsaved != null) Save(_unsaved);
    }

    internal void Tick()
    {
        if (!_enabled || _shutdown) return;
        // Any exception switches diagnostics off, so the error is logged once instead of being
        // thrown again on later calls.
        try
        {
            // A dedicated server never counts as ready, so it never observes.
            bool ready = Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated();
            // A world of 0 stands for "no world", and UpdateSession treats it like a disconnect.
            UpdateSession(ready, ready ? CurrentWorld() : 0, Time.realtimeSinceStartup);
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogError("Orb diagnostics stopped (game unchanged): " + e);
            SetEnabled(false);
        }
    }

    /// <summary>
    /// The order of checks matters: a fault first, then readiness, then a world change, the
    /// deadline, a pending save, and finally creation of a new observer.
    /// </summary>
    internal void UpdateSession(bool localPlayerReady, long world, float now)
    {
        if (!_enabled || _shutdown) return;
        // _faulted is set by PrepareObservation. Handling it here disables collection until the
        // user toggles it.
        if (_faulted)
        {
            _enabled = false;
            StopAndDispose("diagnostic observation failed; toggle Off then On to retry");
            return;
        }

        if (!localPlayerReady || world == 0)
        {
            StopAndDispose("local player unavailable/disconnected");
            return;
        }

        // The "after" snapshot is skipped because Snapshot would read the new world's player.
        if (_observer != null && _observerWorld != world) StopAndDispose("world changed", false);
        // StopTrace saves the report. If that save fails, _unsaved is set and the next check
        // disposes the observer.
        if (Recording && now >= _deadline) StopTrace("60-second limit");
        if (_unsaved != null)
        {
            StopAndDispose("report awaits saving");
            return;
        }
        // An existing observer for the same world is kept, so at most one exists at a time.
        if (_observer != null) return;

        _observerWorld = world;
        _observer = new PassiveTrace();
        _observer.Initialize();
        _observer.StartObserving();
        Notice("Orb diagnostics On: use the affected Orb normally; collection starts automatically. " +
               "Switch Off to save sooner. Reports: " + _reportDirectory);
    }

    /// <summary>
    /// Returns true only while recording for the observer's own world. With mayStart false, a
    /// caller can join a trace already running without starting a new one. For example, world 0, or
    /// a world other than _observerWorld, always returns false.
    /// </summary>
    internal bool PrepareObservation(bool mayStart, long world, float now)
    {
        if (!CanObserve || world == 0 || world != _observerWorld) return false;
        if (Recording) return true;
        if (!mayStart) return false;
        try
        {
            StartTrace(world, now);
            return Recording;
        }
        catch (Exception e)
        {
            // Only the flag is set here. The next UpdateSession sees it, switches off and disposes
            // the observer.
            _faulted = true;
            try
            {
                FeedLikeGrandmaPlugin.Log.LogError(
                    "Orb diagnostic start failed; collection stopped without changing the Orb. " +
                    "Toggle Off then On to retry: " + e);
            }
            catch
            {
                // A failed log write must not forward an exception to the game hook.
            }

            return false;
        }
    }

    /// <summary>
    /// The steps run in order: disable, stop (which saves), warn if the report stays unsaved, then
    /// set _shutdown so that every other entry point returns early.
    /// </summary>
    internal void Shutdown()
    {
        if (_shutdown) return;
        _enabled = false;
        StopAndDispose("FeedLikeGrandma shutting down");
        if (_unsaved != null)
        {
            FeedLikeGrandmaPlugin.Log.LogWarning(
                "An Orb diagnostic report could not be saved and will be lost when the game exits. " +
                "See the earlier report write error.");
        }

        _shutdown = true;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Stopping and disposing each have their own try, so a failed stop still releases the observer
    /// and resets the world.
    /// </summary>
    private void StopAndDispose(string reason, bool includeAfter = true)
    {
        try
        {
            if (Recording) StopTrace(reason, includeAfter);
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogError("Orb diagnostic stop failed: " + e);
        }

        try { _observer?.Dispose(); }
        catch (Exception e) { FeedLikeGrandmaPlugin.Log.LogError("Orb diagnostic cleanup failed: " + e); }

        _observer = null;
        _observerWorld = 0;
    }

    /// <summary>
    /// _transitioning hides Recording while the "before" snapshot is taken. _recording is assigned
    /// last, so a throw leaves no half-built report active.
    /// </summary>
    private void StartTrace(long world, float now)
    {
        _transitioning = true;
        try
        {
            DiagnosticReport report = NewReport("trace");
            report.Environment["worldUid"] = world.ToString(CultureInfo.InvariantCulture);
            report.Snapshots.Add(Snapshot("before"));
            _sequence = 0;
            _packetBudget = 2 * 1024 * 1024;
            _deadline = now + 60;
            _recording = report;
        }
        finally { _transitioning = false; }

        Notice("Orb trace started automatically (60 sec). Switch OrbDiagnostics Off to save sooner.");
    }

    /// <summary>
    /// _recording is cleared first, so events that arrive during the snapshot and the save are
    /// ignored, and a failure cannot stop the same report twice.
    /// </summary>
    private void StopTrace(string reason, bool includeAfter = true)
    {
        DiagnosticReport report = _recording;
        if (report == null) return;

        _recording = null;
        _transitioning = true;
        try
        {
            if (includeAfter)
            {
                try { report.Snapshots.Add(Snapshot("after")); }
                catch (Exception e) { report.Coverage.Add("after snapshot failed: " + e.GetType().Name); }
            }
            else report.Coverage.Add("after snapshot omitted: the current player belongs to a different world");

            report.FinishedUtc = DateTime.UtcNow.ToString("O");
            report.StopReason = reason;
            Save(report);
        }
        finally { _transitioning = false; }
    }

    /// <summary>
    /// _unsaved is set before the write, so a throw leaves the report pending for SetEnabled to
    /// retry. _saving blocks Recording and CanObserve while the write runs.
    /// </summary>
    private void Save(DiagnosticReport report)
    {
        _saving = true;
        _unsaved = report;
        try
        {
            string path = report.Save(_reportDirectory);
            _unsaved = null;
            Notice("Orb diagnostics saved (.txt + .json): " + path);
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogError(
                "Report write failed; retained in memory and new collection paused. " +
                "Check the path/space or move old reports out of the reports folder, then toggle " +
                "OrbDiagnostics Off -> On once to retry: " + e);
            Notice("Orb report not saved; collection paused. See LogOutput.log. Fix the save problem or move old reports, then switch OrbDiagnostics Off and On to retry.");
        }
        finally { _saving = false; }
    }

    private DiagnosticReport NewReport(string kind)
    {
        DiagnosticReport report = new DiagnosticReport { Kind = kind };
        report.Environment["diagnosticVersion"] = "builtin/2-config-only";
        report.Environment["flgVersion"] = "1.2.3";
        report.Environment["localTime"] = DateTimeOffset.Now.ToString("O");
        report.Environment["gameAssembly"] = typeof(Player).Assembly.FullName;
        report.Environment["gameMvid.identificationOnly"] =
            typeof(Player).Assembly.ManifestModule.ModuleVersionId.ToString();
        // Plugins are added in ordinal key order, so the order of the environment entries does not
        // depend on load order.
        foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            report.Environment["plugin." + plugin.Key] = plugin.Value.Metadata.Name + " " + plugin.Value.Metadata.Version;
        _observer?.Describe(report);
        return report;
    }

    /// <summary>
    /// The world and host facts are recorded even without a local player. At most 64 candidate
    /// items are inspected, and raw values are copied within a 1Mi-char limit per value and an
    /// 8Mi-char budget per snapshot.
    /// </summary>
    private InventorySnapshot Snapshot(string label)
    {
        InventorySnapshot snapshot = new InventorySnapshot { Label = label };
        Player player = Player.m_localPlayer;
        snapshot.Facts["localPlayerPresent"] = (player != null).ToString();
        snapshot.Facts["worldUid"] = CurrentWorld().ToString(CultureInfo.InvariantCulture);
        snapshot.Facts["isServerOrHost"] = (ZNet.instance != null && ZNet.instance.IsServer()).ToString();
        _observer?.ReadRuntimeState(snapshot.Facts);
        if (player == null) return snapshot;

        List<ItemDrop.ItemData> inventory = player.GetInventory().GetAllItems();
        snapshot.Facts["inventoryItemCount"] = inventory.Count.ToString(CultureInfo.InvariantCulture);
        int rawBudget = 8 * 1024 * 1024;
        foreach (ItemDrop.ItemData item in inventory)
        {
            if (!IsCandidate(item)) continue;
            if (snapshot.Items.Count >= 64)
            {
                snapshot.Facts["itemLimit"] = "64 reached; remaining Orbs uninspected";
                break;
            }

            Dictionary<string, string> data = CopyFlgData(item);
            ItemSnapshot itemSnapshot = new ItemSnapshot
            {
                Label = "slot " + (item.m_gridPos.x + 1) + "," + (item.m_gridPos.y + 1) + " [" + ItemRef(item) + "]",
                Facts = OrbDataReader.Read(data)
            };
            itemSnapshot.Facts["runtimeItemRef"] = ItemRef(item);
            itemSnapshot.Facts["slot"] = (item.m_gridPos.x + 1) + "," + (item.m_gridPos.y + 1);
            itemSnapshot.Facts["prefab"] = item.m_dropPrefab != null ? item.m_dropPrefab.name : "<null>";
            itemSnapshot.Facts["sharedName"] = item.m_shared?.m_name ?? "<null>";
            itemSnapshot.Facts["stack"] = Convert.ToString(item.m_stack, CultureInfo.InvariantCulture);
            itemSnapshot.Facts["variant"] = Convert.ToString(item.m_variant, CultureInfo.InvariantCulture);
            // These are string comparisons, so the same number written in a different format reads
            // as False.
            if (itemSnapshot.Facts.TryGetValue("pending.worldUid", out string pendingWorld))
                itemSnapshot.Facts["pending.worldMatchesCurrentClientWorld"] =
                    (pendingWorld == snapshot.Facts["worldUid"]).ToString();
            if (itemSnapshot.Facts.TryGetValue("pending.previous.stack", out string previousStack))
                itemSnapshot.Facts["pending.currentStackMatchesPrevious"] =
                    (previousStack == itemSnapshot.Facts["stack"]).ToString();
            if (itemSnapshot.Facts.TryGetValue("pending.previous.variant", out string previousVariant))
                itemSnapshot.Facts["pending.currentVariantMatchesPrevious"] =
                    (previousVariant == itemSnapshot.Facts["variant"]).ToString();
            foreach (KeyValuePair<string, string> value in data)
            {
                int length = value.Value?.Length ?? 0;
                // Example: with values of 1,000,000 chars, eight fit (8,000,000) and leave
                // 388,608. A ninth is omitted, but a later value of 300,000 chars still fits.
                if (length <= 1024 * 1024 && length <= rawBudget)
                {
                    itemSnapshot.RawFlgData.Add(value.Key, value.Value);
                    rawBudget -= length;
                }
                else
                {
                    itemSnapshot.Facts["rawExport." + value.Key] =
                        "omitted: per-value 1Mi chars / snapshot 8Mi chars cap";
                }
            }

            snapshot.Items.Add(itemSnapshot);
        }

        // Only orbIds that went into RawFlgData are compared, so an id dropped by the size cap is
        // not checked. Empty ids and unique ids are skipped.
        foreach (IGrouping<string, ItemSnapshot> duplicates in
                 snapshot.Items.Where(i => i.RawFlgData.ContainsKey("flg.tame.orbId"))
                     .GroupBy(i => i.RawFlgData["flg.tame.orbId"], StringComparer.Ordinal))
        {
            if (string.IsNullOrEmpty(duplicates.Key) || duplicates.Count() < 2) continue;
            foreach (ItemSnapshot item in duplicates)
                item.Facts["duplicateOrbIdInThisInventory"] =
                    "YES: " + string.Join("; ", duplicates.Select(i => i.Label));
        }

        return snapshot;
    }

    /// <summary>
    /// Returns 0 when there is no network instance or no world. The callers treat 0 as "no world".
    /// </summary>
    internal static long CurrentWorld() =>
        ZNet.instance != null && ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0;

    /// <summary>
    /// Uses the identity hash, which ignores any overridden GetHashCode and prints as 8 hex digits.
    /// It tells live instances apart within a run, but it can collide and changes between runs.
    /// </summary>
    internal static string ItemRef(ItemDrop.ItemData item) =>
        item == null ? "null" : RuntimeHelpers.GetHashCode(item).ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any one of three tests marks an item: the orb prefab name, the shared display token, or one
    /// of the three orb customData keys.
    /// </summary>
    internal static bool IsCandidate(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_dropPrefab != null && item.m_dropPrefab.name == TamingOrbSystem.PrefabName)
            return true;
        if (item.m_shared?.m_name == "$flg_taming_orb") return true;
        return item.m_customData != null && (item.m_customData.ContainsKey("flg.tame.orbId") ||
                                             item.m_customData.ContainsKey("flg.tame.pending") ||
                                             item.m_customData.ContainsKey("flg.tame.payload"));
    }

    /// <summary>
    /// Only these four keys are copied, into an ordinal dictionary. A missing key is simply absent,
    /// never null.
    /// </summary>
    private static Dictionary<string, string> CopyFlgData(ItemDrop.ItemData item)
    {
        Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal);
        if (item.m_customData == null) return data;
        foreach (string key in new[] { "flg.tame.orbId", "flg.tame.payload", "flg.tame.pending",
                                       "flg.tame.creaturemanager" })
            if (item.m_customData.TryGetValue(key, out string value)) data.Add(key, value);
        return data;
    }

    /// <summary>
    /// At most 600 events are kept per trace, and later ones only raise DroppedEvents. Because
    /// _sequence is incremented only for kept entries, Call numbers have no gaps. If populate
    /// throws, the exception's type name is stored and the entry is still added.
    /// </summary>
    internal void Record(string name, string phase, Action<Dictionary<string, string>> populate)
    {
        if (!Recording) return;
        if (_recording.Events.Count >= 600)
        {
            _recording.DroppedEvents++;
            return;
        }

        TraceEntry entry = new TraceEntry { Name = name, Phase = phase, Call = ++_sequence };
        try { populate(entry.Facts); }
        catch (Exception e) { entry.Facts["diagnosticReadError"] = e.GetType().Name; }
        _recording.Events.Add(entry);
    }

    internal void ReadPackage(ZPackage package, string method, Dictionary<string, string> facts, string prefix)
    {
        if (package == null) return;
        int size = package.Size();
        facts[prefix + "bytes"] = size.ToString(CultureInfo.InvariantCulture);
        int position = package.GetPos();
        facts[prefix + "readPosition"] = position.ToString(CultureInfo.InvariantCulture);
        // The size is checked before GetArray, so a rejected packet is never copied and costs no
        // budget. For example, 300 KiB is rejected by the per-packet cap, while eight 256 KiB
        // packets use up exactly 2 MiB, after which any non-empty packet is rejected.
        if (size > 256 * 1024 || size > _packetBudget)
        {
            facts[prefix + "capture"] = "uninspected: packet cap 256KiB / trace budget 2MiB";
            return;
        }

        byte[] bytes = package.GetArray();
        _packetBudget -= bytes.Length;
        facts[prefix + "rawBase64"] = Convert.ToBase64String(bytes);
        // Recovery replies are parsed only when the read position is 0. Otherwise only a status
        // note is stored.
        if (method == "ReceiveOrbRecoveryOnClient")
        {
            if (position == 0)
                foreach (KeyValuePair<string, string> item in OrbDataReader.ReadRecoveryReply(bytes))
                    facts[prefix + item.Key] = item.Value;
            else facts[prefix + "recovery.status"] = "uninspected: incoming read position is not zero";
        }
    }

    /// <summary>
    /// Each output has its own empty catch, so a notice never throws into its caller and a failed
    /// log write does not stop the on-screen message.
    /// </summary>
    private void Notice(string message)
    {
        try { FeedLikeGrandmaPlugin.Log.LogInfo(message); } catch { }
        try
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }
        catch { }
    }
}
