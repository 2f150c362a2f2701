/*
 * Drives the AshlandsFireGuard plug-in through the stub host and checks what it leaves behind.
 * Load writes the settings file, builds the server, object manager and world generator, captures
 * the console, and then adds the plug-in, which reads that file as it is constructed. Each test
 * then puts fires in the world by spawning them, loading a saved stream or receiving them from a
 * peer. It moves the clock with Time.Advance so that timed work runs, and asserts on
 * manager.Count, on particular ids and on the captured log.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

// One class, so the tests run one after another: the plug-in's state and Harmony's patches are
// process-wide. Each test loads the plug-in as the loader does and destroys it at its end.
public sealed class GuardTests : IDisposable
{
    private const int HouseFire = 1730843282, Fire = -837447586;
    /// <summary>
    /// Tests append further lines after this text; a key written before any new header falls into
    /// the [Cleanup] section, as CleanupOnWorldLoad does.
    /// </summary>
    private const string NoAge = "[Cleanup]\nMaxLifetimeSeconds = 0\n";
    private readonly StringWriter output = new StringWriter();
    private ZDOMan manager;
    private AshlandsFireGuard plugin;

    /// <summary>
    /// The file must exist and the console must be redirected before AddComponent, because the
    /// plug-in reads its settings when it is constructed and logs from Awake. The path matches the
    /// one the stub's BaseUnityPlugin combines.
    /// </summary>
    private void Load(string settings, bool server = true, string world = "Main")
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + AshlandsFireGuard.PluginGuid + ".cfg", settings);
        new ZNet(server, new World(world));
        manager = new ZDOMan(1);
        new WorldGenerator();
        Console.SetOut(output);
        plugin = new GameObject().AddComponent<AshlandsFireGuard>();
    }

    /// <summary>
    /// Objects spawned this way are owned by session 1, the manager's own session, so DestroyZDO is
    /// able to remove them.
    /// </summary>
    private ZDO Spawn(float x, float z, int prefab = HouseFire)
    {
        return manager.CreateNewZDO(new Vector3(x, 0f, z), prefab);
    }

    /// <summary>
    /// Each entry is an id with user 0 and ID 100, 101 and so on, followed by a Fire. A
    /// non-negative x places it at z = -5000, which the stub generator treats as Ashlands; a
    /// negative x places it at z = 0, outside Ashlands.
    /// </summary>
    private void LoadWorld(params float[] xs)
    {
        MemoryStream save = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(save);
        for (int i = 0; i < xs.Length; i++)
        {
            writer.Write(0L); writer.Write((uint)(100 + i));
            ZDO.Write(writer, Fire, new Vector3(xs[i], 0f, xs[i] < 0f ? 0f : -5000f), 0L);
        }
        save.Position = 0;
        manager.LoadChunks(new BinaryReader(save));
    }

    /// <summary>
    /// Destroying the plug-in runs its OnDestroy, so its timers and patches do not carry over into
    /// the next test. This is skipped when the test has already destroyed the plug-in and cleared
    /// the field.
    /// </summary>
    public void Dispose()
    {
        if (plugin != null) UnityEngine.Object.Destroy(plugin);
    }

    [Fact]
    public void LoadReadsSettings()
    {
        Load("[Cleanup]\nCheckIntervalSeconds = 30\n[Limits]\nMaxFiresPerSector = 3\n");
        // The 30 and the 3 come from the file; 128 and 60 are whatever the plug-in uses when a key
        // is absent.
        Assert.Contains("cleanup interval 30s; limits 3/sector and 128/biome; age threshold 60s.", output.ToString());
    }

    [Fact]
    public void DisabledGuardRemovesNothing()
    {
        Load("[General]\nEnabled = false\n");
        for (int i = 0; i < 10; i++) Spawn(3f * i, -5000f);
        Time.Advance(120f);
        Assert.Contains("Wildfire guard disabled by configuration.", output.ToString());
        Assert.Equal(10, manager.Count);
    }

    [Fact]
    public void SpawnedFiresPastQuotaAreRemoved()
    {
        // The three fires sit 3 m apart in one sector, so a quota of 2 removes only the first one
        // spawned.
        Load(NoAge + "[Limits]\nMaxFiresPerSector = 2\n[General]\nLogCleanupSummary = false\n");
        ZDO oldest = Spawn(0f, -5000f);
        Spawn(3f, -5000f); Spawn(6f, -5000f);
        Time.Advance(60f);
        Assert.Null(manager.GetZDO(oldest.m_uid));
        Assert.Equal(2, manager.Count);
        Assert.DoesNotContain("cleanup:", output.ToString());
    }

    [Fact]
    public void ReceivedFireIsRemovedPastLifetime()
    {
        // The fire is received from peer 2 rather than spawned, and is gone once 60 s have passed
        // against a 30 s lifetime.
        Load("[Cleanup]\nMaxLifetimeSeconds = 30\n");
        MemoryStream sent = new MemoryStream();
        ZDO.Write(new BinaryWriter(sent), Fire, new Vector3(0f, 0f, -5000f), 2L);
        sent.Position = 0;
        manager.Receive(new ZDOID(2L, 1), new BinaryReader(sent));
        Time.Advance(60f);
        Assert.Equal(0, manager.Count);
    }

    [Fact]
    public void WorldLoadTracksSavedFiresAndRemovesOverlap()
    {
        Load(NoAge);
        // Two fires in one 2 m cell, one apart, one outside Ashlands.
        LoadWorld(0f, 0.5f, 10f, -10f);
        Assert.Contains("Saved Ashlands wildfires tracked: 3", output.ToString());
        Assert.Contains("removed 1; retained 2.", output.ToString());
        Assert.Equal(3, manager.Count);
    }

    [Fact]
    public void WorldLoadWithoutCleanupWaitsForRestartedTimer()
    {
        Load(NoAge + "CleanupOnWorldLoad = false\n");
        Time.Advance(30f);
        // The load happens at t = 30. At t = 70 both fires remain, and by t = 90 the pass has
        // removed one of the overlapping pair.
        LoadWorld(0f, 0.5f);
        // The timer restarts at the load, so the pass first runs 60 s after it.
        Time.Advance(40f);
        Assert.Equal(2, manager.Count);
        Time.Advance(20f);
        Assert.Equal(1, manager.Count);
    }

    [Fact]
    public void PeriodicPassKeepsNewestWithinSectorAndBiomeQuotas()
    {
        // Age is off, so only the quotas remove.
        Load(NoAge + "[Limits]\nMaxFiresPerSector = 2\nMaxFiresInAshlands = 3\n");
        // Spawn order sets age. The fires at 0, 3 and 6 share a sector, so the oldest of them goes
        // and four remain. The biome quota of 3 then removes the oldest overall, the fire at 200,
        // which gives removed 2 and retained 3.
        ZDO overBiome = Spawn(200f, -5000f);
        ZDO kept = Spawn(400f, -5000f);
        ZDO overSector = Spawn(0f, -5000f);
        Spawn(3f, -5000f); Spawn(6f, -5000f);
        Time.Advance(60f);
        Assert.Null(manager.GetZDO(overBiome.m_uid));
        Assert.Null(manager.GetZDO(overSector.m_uid));
        Assert.NotNull(manager.GetZDO(kept.m_uid));
        Assert.Contains("Ashlands wildfire cleanup: removed 2; retained 3.", output.ToString());
    }

    [Fact]
    public void UnloadStopsTheGuard()
    {
        Load("[Limits]\nMaxFiresPerSector = 1\n");
        Spawn(0f, -5000f);
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
        Spawn(3f, -5000f);
        Time.Advance(120f);
        // Had any pass run, the quota of 1 would have removed one of these two fires.
        Assert.Equal(2, manager.Count);
        Assert.False(Harmony.HasAnyPatches(AshlandsFireGuard.PluginGuid));
    }

    [Fact]
    public void NonTargetsAreNeverRemoved()
    {
        Load("[Cleanup]\nMaxLifetimeSeconds = 1\n");
        // Of the four fires, only the last one lies in Ashlands, has the Fire prefab and has a
        // finite position; the 1 s lifetime removes it, and the other three remain.
        Spawn(0f, 0f, Fire);
        Spawn(0f, -5000f, 12345);
        Spawn(float.NaN, -5000f, Fire);
        Spawn(10f, -5000f, Fire);
        Time.Advance(60f);
        Assert.Equal(3, manager.Count);
    }

    [Theory]
    [InlineData(false, "Main", "", 1)]
    [InlineData(true, "Other", "Main, Dedicated", 1)]
    [InlineData(true, "Main", "Dedicated, Main", 0)]
    public void OnlyTheServerOfAnAllowedWorldActs(bool server, string world, string allowed, int left)
    {
        // The second row shows that a world missing from the list is left alone. The third row
        // shows that a name after ", " still matches. The client row uses an empty list, so it
        // proves nothing about an empty list on a server.
        Load("[General]\nAllowedWorldNames = " + allowed + "\n[Cleanup]\nMaxLifetimeSeconds = 1\n", server, world);
        Spawn(0f, -5000f);
        Time.Advance(60f);
        Assert.Equal(left, manager.Count);
    }
}
