/*
 * Keeps the number of Fire and HouseFire world objects in the Ashlands biome bounded on the
 * hosting server. Harmony postfixes on ZDO prefab assignment, ZDO deserialization and chunk
 * loading feed matching objects into one static table keyed by ZDOID. Each entry is stamped with a
 * real-time creation time and an increasing sequence number. A repeating Unity invoke runs a pass
 * that first drops stale entries, then destroys fires that are too old, over the biome or sector
 * quota, or inside a cell already holding a kept fire. The table, counters and sequence are static
 * and reset whenever saved chunks load.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[BepInPlugin(PluginGuid, "Ashlands Fire & Particle Fix", "1.1.1")]
public sealed class AshlandsFireGuard : BaseUnityPlugin
{
    public const string PluginGuid = "local.lanrelia.ashlandsfireguard";
    internal const int HouseFireHash = 1730843282;
    internal const int FireHash = -837447586;
    /// <summary>
    /// Incremented by each pass that gets past the empty-table and scope checks; zeroed on world
    /// load.
    /// </summary>
    internal static int SweepCount;

    /// <summary>
    /// Per-fire bookkeeping; Record is kept so a pass can tell whether the manager still holds this
    /// exact object under Id.
    /// </summary>
    private sealed class Entry
    {
        public ZDO Record;
        public ZDOID Id;
        public float Created;
        public long Sequence;
        /// <summary>
        /// Set once a pass destroys the record, so later passes skip it while the manager may still
        /// return the same object.
        /// </summary>
        public bool PendingDelete;
    }

    /// <summary>
    /// Shared by every patch and pass; entries leave only when found stale, or when the table is
    /// cleared on load or destroy.
    /// </summary>
    private static readonly Dictionary<ZDOID, Entry> tracked = new Dictionary<ZDOID, Entry>();
    private static AshlandsFireGuard current;
    private static ManualLogSource log;
    /// <summary>
    /// Only grows between loads, so a higher value always means a later Track call.
    /// </summary>
    private static long sequence;
    private Harmony patches;
    private ConfigEntry<bool> guardEnabled;
    private ConfigEntry<int> interval, perSector, total, lifetime;
    private ConfigEntry<bool> deduplicate, startupCleanup, logSummary;
    private ConfigEntry<int> cellSize;
    /// <summary>
    /// Ordinal set: names match case-sensitively after trimming; blank items are dropped, and an
    /// empty set means no world filter.
    /// </summary>
    private HashSet<string> allowedWorlds;

    private void Awake()
    {
        current = this;
        log = Logger;
        guardEnabled = Config.Bind("General", "Enabled", true, "Enable the server-side wildfire guard. Restart the host after changing settings.");
        interval = Config.Bind("Cleanup", "CheckIntervalSeconds", 60,
            new ConfigDescription("Seconds between cleanup passes. Counts can exceed limits between passes.", new AcceptableValueRange<int>(1, 3600)));
        perSector = Config.Bind("Limits", "MaxFiresPerSector", 8,
            new ConfigDescription("Maximum retained Fire/HouseFire objects per 64x64m sector at each pass.", new AcceptableValueRange<int>(1, 10000)));
        total = Config.Bind("Limits", "MaxFiresInAshlands", 128,
            new ConfigDescription("Maximum retained Fire/HouseFire objects across the entire Ashlands biome at each pass.", new AcceptableValueRange<int>(1, 100000)));
        lifetime = Config.Bind("Cleanup", "MaxLifetimeSeconds", 60,
            new ConfigDescription("Remove tracked fires at or beyond this age. Zero disables age-based removal. Actual removal may wait one cleanup interval; age resets on world load.", new AcceptableValueRange<int>(0, 86400)));
        deduplicate = Config.Bind("Limits", "SuppressOverlappingFires", true, "Retain at most one wildfire in each spatial cell.");
        cellSize = Config.Bind("Limits", "CellSizeMeters", 2, new ConfigDescription("Width, height and depth of the deduplication cells.", new AcceptableValueRange<int>(1, 16)));
        startupCleanup = Config.Bind("Cleanup", "CleanupOnWorldLoad", true, "Run a quota/overlap pass once after loading the saved world. Saved fires start with age zero; the lifetime rule still waits for the configured age.");
        logSummary = Config.Bind("General", "LogCleanupSummary", true, "Log one aggregate line when a pass removes fires.");
        string worlds = Config.Bind("General", "AllowedWorldNames", "", "Optional comma-separated world names, case-sensitive. Empty means all worlds. Restart the host after changing this setting.").Value;
        allowedWorlds = new HashSet<string>(StringComparer.Ordinal);
        foreach (string name in worlds.Split(','))
            if (!string.IsNullOrWhiteSpace(name)) allowedWorlds.Add(name.Trim());

        patches = new Harmony(PluginGuid);
        // Applies every HarmonyPatch class in this assembly, including the three nested ones
        // below.
        patches.PatchAll(typeof(AshlandsFireGuard).Assembly);
        Schedule();
        Logger.LogInfo(guardEnabled.Value
            ? "Wildfire guard ready: Ashlands only; cleanup interval " + interval.Value + "s; limits " +
              perSector.Value + "/sector and " + total.Value + "/biome; age threshold " +
              lifetime.Value + "s."
            : "Wildfire guard disabled by configuration.");
    }

    private void Schedule()
    {
        // Cancelling first keeps a second Schedule call from stacking another repeating invoke.
        CancelInvoke("PeriodicCheck");
        if (guardEnabled.Value) InvokeRepeating("PeriodicCheck", interval.Value, interval.Value);
    }

    private void OnDestroy()
    {
        CancelInvoke("PeriodicCheck");
        if (patches != null) patches.UnpatchSelf();
        tracked.Clear();
        if (ReferenceEquals(current, this)) current = null;
    }

    private static bool ScopeAllowsServer()
    {
        // Disabled guard, no plugin instance or a non-server peer stops tracking and passes
        // entirely.
        if (current == null || !current.guardEnabled.Value) return false;
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer()) return false;
        // With a filter set, a null world counts as not allowed.
        return current.allowedWorlds.Count == 0 || (net.GetWorld() != null &&
            current.allowedWorlds.Contains(net.GetWorldName()));
    }

    internal static bool IsTarget(int prefab, Vector3 position)
    {
        if (prefab != HouseFireHash && prefab != FireHash) return false;
        // Non-finite coordinates are rejected before they reach the biome lookup.
        if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z) ||
            float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)) return false;
        // Valheim's Ashlands biome flag is 32 (0x20).
        return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands;
    }

    internal static void Track(ZDO record)
    {
        if (record == null) return;
        int prefab = record.GetPrefab();
        if (prefab != HouseFireHash && prefab != FireHash) return;
        if (!ScopeAllowsServer() || !IsTarget(prefab, record.GetPosition())) return;
        Entry entry;
        // The same object seen again (for example after another deserialize) keeps its original
        // age and sequence.
        if (tracked.TryGetValue(record.m_uid, out entry) && ReferenceEquals(entry.Record, record)) return;
        // A different object under a known id replaces the entry, restarting its age and giving it
        // a new sequence.
        tracked[record.m_uid] = new Entry {
            Record = record, Id = record.m_uid, Created = Time.realtimeSinceStartup, Sequence = ++sequence
        };
    }

    internal static void Check(ZDOMan manager)
    {
        // An empty table skips the pass before SweepCount is incremented.
        if (tracked.Count == 0 || !ScopeAllowsServer()) return;
        float now = Time.realtimeSinceStartup;
        SweepCount++;
        List<Entry> retained = new List<Entry>();
        List<ZDOID> stale = new List<ZDOID>();
        foreach (KeyValuePair<ZDOID, Entry> pair in tracked)
        {
            Entry e = pair.Value;
            // Stale means the manager no longer returns this exact object, or it is no longer a
            // fire in Ashlands.
            if (!ReferenceEquals(manager.GetZDO(e.Id), e.Record) || !IsTarget(e.Record.GetPrefab(), e.Record.GetPosition())) stale.Add(pair.Key);
            else if (!e.PendingDelete) retained.Add(e);
        }
        // Removal is deferred because the dictionary cannot change while it is being enumerated.
        foreach (ZDOID id in stale) tracked.Remove(id);

        // Newest first: quotas are filled by the most recent fires, so the oldest ones are
        // destroyed once a limit is reached.
        retained.Sort(delegate(Entry a, Entry b) { return b.Sequence.CompareTo(a.Sequence); });
        Dictionary<string, int> sectors = new Dictionary<string, int>();
        HashSet<string> cells = new HashSet<string>();
        int keep = 0, removed = 0;
        foreach (Entry e in retained)
        {
            Vector3 p = e.Record.GetPosition();
            // Sectors are 64 m squares centred on multiples of 64; x = 40 gives floor(72/64) = 1
            // and x = -40 gives floor(-8/64) = -1.
            string sector = Math.Floor((p.x + 32f) / 64f) + ":" + Math.Floor((p.z + 32f) / 64f);
            // With cell size 2, position (3.5, 10, -0.5) falls in cell 1:5:-1; height counts here
            // but not for sectors.
            string cell = Math.Floor(p.x / current.cellSize.Value) + ":" + Math.Floor(p.y / current.cellSize.Value) + ":" + Math.Floor(p.z / current.cellSize.Value);
            int inSector; sectors.TryGetValue(sector, out inSector);
            // With a 60 s lifetime, a fire created at 100 s is expired from 160 s onward; lifetime
            // 0 never expires.
            bool expired = current.lifetime.Value > 0 && now - e.Created >= current.lifetime.Value;
            bool overlaps = current.deduplicate.Value && cells.Contains(cell);
            // Only kept fires count toward keep, sector totals and occupied cells, so destroyed
            // fires never use up quota.
            if (expired || keep >= current.total.Value || inSector >= current.perSector.Value || overlaps)
            {
                // Ownership is taken before DestroyZDO on this server's session.
                e.Record.SetOwner(ZDOMan.GetSessionID());
                manager.DestroyZDO(e.Record);
                e.PendingDelete = true;
                removed++;
            }
            else
            {
                // The sector count uses the value read before the test; a missing key reads as
                // zero.
                keep++; sectors[sector] = inSector + 1; cells.Add(cell);
            }
        }
        if (removed > 0 && current.logSummary.Value)
            log.LogInfo("Ashlands wildfire cleanup: removed " + removed + "; retained " + keep + ".");
    }

    private void PeriodicCheck()
    {
        // Skips the manager lookup when nothing is tracked.
        if (tracked.Count == 0) return;
        ZDOMan manager = ZDOMan.instance;
        if (manager != null) Check(manager);
    }

    [HarmonyPatch(typeof(ZDO), "SetPrefab")]
    private static class PrefabPatch { private static void Postfix(ZDO __instance) { Track(__instance); } }
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    private static class ReceivePatch { private static void Postfix(ZDO __instance) { Track(__instance); } }

    [HarmonyPatch(typeof(ZDOMan), "LoadChunks")]
    private static class LoadPatch
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of ZDOMan's private m_objectsByID
        /// field.
        /// </summary>
        private static void Postfix(ZDOMan __instance, Dictionary<ZDOID, ZDO> ___m_objectsByID)
        {
            // Resetting here discards entries from a previous world and makes saved fires start
            // with age zero.
            tracked.Clear();
            SweepCount = 0;
            sequence = 0L;
            if (!ScopeAllowsServer()) return;
            foreach (ZDO zdo in ___m_objectsByID.Values)
                if (zdo.GetPrefab() == HouseFireHash || zdo.GetPrefab() == FireHash) Track(zdo);
            log.LogInfo("Saved Ashlands wildfires tracked: " + tracked.Count);
            // The optional pass runs right away, before the first interval elapses.
            if (current.startupCleanup.Value) Check(__instance);
            // Restarting the timer puts the next periodic pass a full interval after the load.
            current.Schedule();
        }
    }
}
