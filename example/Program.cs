// Does the host's part: a game server with a named world, the loader loading the plug-in, a saved
// world, spawned and received fires, and the engine's clock. Everything else printed is the plug-in's.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    private const int HouseFire = 1730843282, Fire = -837447586;
    private const long Peer = 2;

    public static void Main()
    {
        new ZNet(true, new World("Dedicated"));
        ZDOMan manager = new ZDOMan(1);
        new WorldGenerator();
        AshlandsFireGuard plugin = new GameObject().AddComponent<AshlandsFireGuard>();

        // A saved world with four fires in Ashlands, two of them in one 2 m cell, and one outside.
        MemoryStream save = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(save);
        float[] xs = { 0f, 0.5f, 100f, 200f, 0f };
        float[] zs = { -5001f, -5000.5f, -5000f, -5000f, 500f };
        for (int i = 0; i < xs.Length; i++)
        {
            writer.Write(0L); writer.Write((uint)(100 + i));
            ZDO.Write(writer, Fire, new Vector3(xs[i], 0f, zs[i]), 0L);
        }
        save.Position = 0;
        manager.LoadChunks(new BinaryReader(save));

        Time.Advance(10f);
        // Ten HouseFires in one 64 m sector, 3 m apart, and one fire outside Ashlands.
        for (int i = 0; i < 10; i++) manager.CreateNewZDO(new Vector3(1000f + 3f * i, 0f, -6000f), HouseFire);
        manager.CreateNewZDO(new Vector3(0f, 0f, 0f), Fire);
        MemoryStream sent = new MemoryStream();
        ZDO.Write(new BinaryWriter(sent), Fire, new Vector3(2000f, 0f, -6000f), Peer);
        sent.Position = 0;
        manager.Receive(new ZDOID(Peer, 1), new BinaryReader(sent));

        Time.Advance(60f);
        Console.WriteLine("Fires left in the world: " + manager.Count);
        UnityEngine.Object.Destroy(plugin);
    }
}
