// Stand-in for the game's network layer: ZPackage, a loopback ZSocket pair, ZRpc, ZNetPeer and ZNet.
// One process plays every peer; while an rpc handles a message, ZNet.instance is that rpc's ZNet.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { Write(v3.x); Write(v3.y); Write(v3.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    // RPC arguments, written and read by their types (as the game's rpc serialisation does).
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("Unsupported rpc argument " + value?.GetType());
        }
    }

    internal T Read<T>()
    {
        // This stub reads only these seven types, which are also the only types WriteObject
        // writes. The game's rpc serialisation also handles others, such as ZDOID, Quaternion and
        // string arrays.
        object value = typeof(T) == typeof(int) ? ReadInt() : typeof(T) == typeof(long) ? ReadLong()
            : typeof(T) == typeof(float) ? ReadSingle() : typeof(T) == typeof(bool) ? ReadBool()
            : typeof(T) == typeof(string) ? ReadString() : typeof(T) == typeof(ZPackage) ? ReadPackage()
            : typeof(T) == typeof(Vector3) ? ReadVector3()
            : throw new ArgumentException("Unsupported rpc argument " + typeof(T));
        return (T)value;
    }

    internal static ZPackage Of(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var parameter in parameters) pkg.WriteObject(parameter);
        return pkg;
    }
}

// One end of an in-process connection: what is sent lands in the other end's queue (as a copy);
// Flush hands the data over, and the far end, playing the other process, handles what arrived.
public partial class ZSocket
{
    private readonly string m_hostName;
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private ZSocket m_other;
    private bool m_connected = true;
    internal ZRpc m_rpc;

    private ZSocket(string remoteHostName) => m_hostName = remoteHostName;

    public static (ZSocket client, ZSocket server) CreateLoopbackPair(string clientHostName, string serverHostName)
    {
        var client = new ZSocket(serverHostName);
        var server = new ZSocket(clientHostName);
        client.m_other = server;
        server.m_other = client;
        return (client, server);
    }

    // The host name (platform id) of the other end.
    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (m_connected) m_other.m_inbox.Enqueue(pkg.GetArray());
    }

    public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;

    public void Flush()
    {
        if (m_connected) m_other.m_rpc?.Update(0f);
    }

    public void Close() => m_connected = m_other.m_connected = false;
}

public partial class ZRpc
{
    public ZSocket m_socket;
    internal ZNet m_net;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket)
    {
        m_socket = socket;
        socket.m_rpc = this;
    }

    public ZSocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, pkg.Read<T>());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var parameter in parameters) pkg.WriteObject(parameter);
        m_socket.Send(pkg);
    }

    // Handles every package that has arrived, as this rpc's ZNet.
    public void Update(float dt)
    {
        for (var pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
            if (m_functions.TryGetValue(pkg.ReadInt(), out var handler))
                ZNet.RunAs(m_net, () => handler(this, pkg));
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public bool m_server;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
}

public partial class ZNet : MonoBehaviour
{
    /// <summary>
    /// In this stub, net time changes only through SetNetTime and is shared by every ZNet. In the
    /// game, the server advances it each frame and sends it to its clients.
    /// </summary>
    private static double s_netTime;
    private static long s_lastUid;
    public static ZNet instance { get; set; }

    public bool m_isServer = true;
    public bool m_isDedicated;
    /// <summary>
    /// The world uid is a fixed value in this stub, copied to the client in CreateLoopbackPair. In
    /// the game it belongs to the world being played.
    /// </summary>
    public long m_worldUID = 1234567890L;
    public long m_uid;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        m_uid = ++s_lastUid;
    }

    // A client and a server ZNet, each on its own object, joined by a loopback pair and handshaken.
    // ZNet.instance is left as it was; the host picks which side plays by setting it.
    public static (ZNet client, ZNet server) CreateLoopbackPair(string clientHostName = "client-platform-id")
    {
        var previous = instance;
        var server = new GameObject("ZNet server").AddComponent<ZNet>();
        var client = new GameObject("ZNet client").AddComponent<ZNet>();
        client.m_isServer = false;
        client.m_worldUID = server.m_worldUID;
        var (toServer, toClient) = ZSocket.CreateLoopbackPair(clientHostName, "server");
        var serverPeer = new ZNetPeer(toClient, false);
        RunAs(server, () => server.OnNewConnection(serverPeer));
        RunAs(client, () => client.OnNewConnection(new ZNetPeer(toServer, true)));
        toServer.Flush();
        toClient.Flush();
        instance = previous;
        return (client, server);
    }

    internal static void RunAs(ZNet net, Action action)
    {
        var previous = instance;
        if (net != null) instance = net;
        try { action(); }
        finally { instance = previous; }
    }

    internal static ZNet Find(long uid) => Array.Find(FindObjectsOfType<ZNet>(), net => net.m_uid == uid);

    public static long GetUID() => instance != null ? instance.m_uid : 0L;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;

    public ZRpc GetServerRPC()
    {
        if (IsServer()) return null;
        var peer = m_peers.Find(p => p.m_server);
        return peer?.m_rpc;
    }

    public void SetNetTime(double time) => s_netTime = time;
    public double GetTimeSeconds() => s_netTime;
    public DateTime GetTime() => new DateTime((long)(s_netTime * TimeSpan.TicksPerSecond));

    // Takes the peer in and exchanges peer infos: the client sends its uid, the server answers with its own.
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.m_net = this;
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer()) SendPeerInfo(peer.m_rpc);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // In this stub the peer info carries only the uid. The game's peer info also carries the
        // version and player details, none of which are read or checked here.
        m_peers.Find(peer => peer.m_rpc == rpc).m_uid = pkg.ReadLong();
        if (IsServer()) SendPeerInfo(rpc);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        rpc.Invoke("PeerInfo", pkg);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
    }

    private void Update()
    {
        foreach (var peer in m_peers.ToArray())
        {
            if (!peer.m_socket.IsConnected())
            {
                Disconnect(peer);
                continue;
            }
            peer.m_rpc.Update(Time.deltaTime);
            peer.m_socket.Flush();
        }
    }

    private void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (instance == this) instance = null;
    }
}
