// Plain stand-in for the game's network objects (assembly_valheim, publicized): the session
// (ZNet) with its peers, RPC links and packages, the prefab scene, object views and their ZDO data.
// A link is an in-memory pair of RPC endpoints inside one process; a sent package is delivered on
// the receiver's next frame. Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that does not change between runs (the game keys ZDO values by it).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>One end of a connection: named handlers, and a queue of packages from the other end.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly Queue<KeyValuePair<string, byte[]>> inbox = new Queue<KeyValuePair<string, byte[]>>();
    internal ZRpc m_remote;

    public static void Link(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc();
        b = new ZRpc { m_remote = a };
        a.m_remote = b;
    }

    public void Register(string method, Action<ZRpc, ZPackage> handler) => handlers[method] = handler;
    public void Invoke(string method, ZPackage package) => m_remote?.inbox.Enqueue(new KeyValuePair<string, byte[]>(method, package.GetArray()));

    /// <summary>Delivers the queued packages to their handlers; one without a handler is dropped.</summary>
    public void Update()
    {
        while (inbox.Count > 0 && m_remote != null)
        {
            var message = inbox.Dequeue();
            if (handlers.TryGetValue(message.Key, out var handler)) handler(this, new ZPackage(message.Value));
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNet m_remoteNet;
    public bool m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    /// <summary>The transport's part: links this client to a server and starts the handshake.</summary>
    public void Connect(ZNet server)
    {
        ZRpc.Link(out var clientRpc, out var serverRpc);
        var toServer = new ZNetPeer { m_rpc = clientRpc, m_remoteNet = server };
        OnNewConnection(toServer);
        server.OnNewConnection(new ZNetPeer { m_rpc = serverRpc, m_remoteNet = this });
        clientRpc.Invoke("PeerInfo", new ZPackage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (IsServer()) peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>The last handshake step on the server: the client is now in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer != null) peer.m_ready = true;
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    /// <summary>Closes the connection; the other side loses its peer too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        var remoteRpc = peer.m_rpc.m_remote;
        // What was sent before the close still arrives.
        remoteRpc?.Update();
        peer.m_rpc.m_remote = null;
        if (peer.m_remoteNet != null && remoteRpc != null)
        {
            var remotePeer = peer.m_remoteNet.GetPeer(remoteRpc);
            remoteRpc.m_remote = null;
            if (remotePeer != null) peer.m_remoteNet.Disconnect(remotePeer);
        }
    }

    private void Update()
    {
        foreach (var peer in m_peers.ToArray()) peer.m_rpc.Update();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        foreach (var prefab in m_prefabs) if (prefab != null && prefab.name == name) return prefab;
        return null;
    }
}

public class ZDO
{
    /// <summary>
    /// One map holds every type here, so a Set of another type under the same hash replaces the
    /// value and the typed getter then gives the default; the game keeps a separate store per type.
    /// </summary>
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    /// <summary>Rises on every write, as the game's data revision does.</summary>
    public uint DataRevision;

    private void Write(int hash, object value) { values[hash] = value; DataRevision++; }
    public void Set(int hash, int value) => Write(hash, value);
    public void Set(int hash, float value) => Write(hash, value);
    public void Set(int hash, string value) => Write(hash, value);
    public void Set(int hash, bool value) => Write(hash, value);
    public void Set(int hash, Vector3 value) => Write(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    /// <summary>
    /// Ownership is a plain field defaulting to true here, whereas the game derives it from the
    /// owner recorded in the ZDO.
    /// </summary>
    public bool m_isOwner = true;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_isOwner;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_target = "target".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "TrinketItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_leftItemVariant = "LeftItemVariant".GetStableHashCode();
    public static readonly int s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode();
}
