// Stand-in for the game's server: its objects (ZDO) and their manager, the network state, and
// a world generator whose one rule puts Ashlands south of z = -4000.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    public ZDOID m_uid;
    private int prefab;
    private Vector3 position;
    private long owner;

    public int GetPrefab() { return prefab; }
    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 pos) { position = pos; }
    public long GetOwner() { return owner; }
    public void SetOwner(long uid) { owner = uid; }

    // Patched methods are kept out of their callers, where a patch would not reach them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab) { this.prefab = prefab; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(BinaryReader reader)
    {
        prefab = reader.ReadInt32();
        position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        owner = reader.ReadInt64();
    }

    // Writes one object as a peer sends it or a saved world holds it, for Deserialize to read.
    public static void Write(BinaryWriter writer, int prefab, Vector3 position, long owner)
    {
        writer.Write(prefab);
        writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
        writer.Write(owner);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint nextID;

    public ZDOMan(long session) { sessionID = session; instance = this; }

    public static long GetSessionID() { return sessionID; }
    public int Count { get { return m_objectsByID.Count; } }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        m_objectsByID.TryGetValue(id, out zdo);
        return zdo;
    }

    // Only the owner may remove an object.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.GetOwner() == sessionID) m_objectsByID.Remove(zdo.m_uid);
    }

    // An object spawned on this server is registered, then given its prefab.
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextID) };
        zdo.SetPosition(position);
        zdo.SetOwner(sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetPrefab(prefab);
        return zdo;
    }

    // An object from a peer is registered under the peer's id, then read.
    public ZDO Receive(ZDOID id, BinaryReader reader)
    {
        ZDO zdo = new ZDO { m_uid = id };
        m_objectsByID[id] = zdo;
        zdo.Deserialize(reader);
        return zdo;
    }

    // A saved world is a run of ids, each followed by its object, to the end of the stream.
    public void LoadChunks(BinaryReader reader)
    {
        while (reader.BaseStream.Position < reader.BaseStream.Length)
            Receive(new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), reader);
    }
}

public class World
{
    public string m_name;
    public World(string name) { m_name = name; }
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool server;
    private readonly World world;

    public ZNet(bool isServer, World loaded) { server = isServer; world = loaded; instance = this; }

    public bool IsServer() { return server; }
    public World GetWorld() { return world; }
    public string GetWorldName() { return world.m_name; }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return point.z < -4000f ? Heightmap.Biome.AshLands : Heightmap.Biome.Meadows;
    }
}

public class Heightmap
{
    public enum Biome { Meadows = 1, AshLands = 32 }
}
