// Stands in for the game's network and world registry: a dedicated server that clients join over TCP
// on this machine, named messages between peers, prefabs and network views. Written from what the
// plug-in, ServerSync's ConfigSync and the host call. It is not the game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorConnectFailed, ErrorDisconnected }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus;
    // Set by the host before the object wakes: single player by default, else a dedicated server
    // listening on a port of this machine, or a client joining host:port as a player id.
    public bool m_dedicated;
    public int m_listenPort;
    public string m_connectTo;
    public string m_playerId = "player";
    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>What the network threads received, handled in Update on the main thread.</summary>
    private readonly ConcurrentQueue<Action> m_incoming = new ConcurrentQueue<Action>();
    private TcpListener m_listener;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_connectionStatus = IsServer() ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        if (m_dedicated)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_listenPort);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }
        else if (!IsServer())
            Connect();
    }

    private void Update()
    {
        while (m_incoming.TryDequeue(out var action))
            action();
    }

    public bool IsServer() => m_connectTo == null;
    public bool IsDedicated() => m_dedicated;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>A peer is ready: on the server once the client's player id has arrived.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers)
            peer.m_rpc.Close();
        m_peers.Clear();
        m_connectionStatus = ConnectionStatus.None;
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                var client = m_listener.AcceptTcpClient();
                m_incoming.Enqueue(() =>
                {
                    var peer = new ZNetPeer(client);
                    peer.m_rpc.Register("PeerInfo", (rpc, package) =>
                    {
                        peer.m_playerId = package.ReadString();
                        rpc.Invoke("PeerInfo", new ZPackage());
                        OnNewConnection(peer);
                    });
                    Listen(peer);
                });
            }
        }
        catch (SocketException)
        {
            // The listener stopped.
        }
    }

    private void Connect()
    {
        string[] address = m_connectTo.Split(':');
        try
        {
            var peer = new ZNetPeer(new TcpClient(address[0], int.Parse(address[1])));
            peer.m_rpc.Register("PeerInfo", (_, _) => m_connectionStatus = ConnectionStatus.Connected);
            OnNewConnection(peer);
            Listen(peer);
            var info = new ZPackage();
            info.Write(m_playerId);
            peer.m_rpc.Invoke("PeerInfo", info);
        }
        catch (SocketException)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
        }
    }

    private void Listen(ZNetPeer peer) => peer.m_rpc.Listen(m_incoming, () =>
    {
        m_peers.Remove(peer);
        if (!IsServer() && m_connectionStatus != ConnectionStatus.None)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    });
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public string m_playerId;
    internal ZNetPeer(TcpClient client) => m_rpc = new ZRpc(client);
}

/// <summary>Named messages over one connection: each is a name and a package.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_writer;

    internal ZRpc(TcpClient client)
    {
        m_client = client;
        m_writer = new BinaryWriter(client.GetStream());
    }

    public void Register(string name, Action<ZRpc, ZPackage> handler) => m_handlers[name] = handler;

    public void Invoke(string name, ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            m_writer.Write(name);
            m_writer.Write(data.Length);
            m_writer.Write(data);
            m_writer.Flush();
        }
        catch (IOException)
        {
            // The peer has gone; its reader reports that.
        }
    }

    internal void Close() => m_client.Close();

    /// <summary>Reads messages on a thread of its own and queues each, then closed, for the main thread.</summary>
    internal void Listen(ConcurrentQueue<Action> queue, Action closed) => new Thread(() =>
    {
        try
        {
            var reader = new BinaryReader(m_client.GetStream());
            while (true)
            {
                string name = reader.ReadString();
                var package = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                queue.Enqueue(() => { if (m_handlers.TryGetValue(name, out var handler)) handler(this, package); });
            }
        }
        catch (Exception error) when (error is IOException || error is ObjectDisposedException)
        {
            queue.Enqueue(closed);
        }
    }) { IsBackground = true }.Start();
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data = null)
    {
        m_stream.Write(data ?? Array.Empty<byte>());
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>The world's content, set by the host before the object wakes.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            m_namedPrefabs[StableHash(prefab.name)] = prefab;
    }

    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(prefab => prefab.name).ToList();
    public GameObject GetPrefab(string name) => GetPrefab(StableHash(name));
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>The same number for the same name in every process.</summary>
    internal static int StableHash(string text) => text.Aggregate(17, (hash, letter) => hash * 31 + letter);
}

/// <summary>A network view: it gets its object when it wakes, owned by this machine.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO(ZNetScene.StableHash(gameObject.name.Replace("(Clone)", "")));
    public bool IsValid() => this && m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid();
}

public class ZDO(int prefab)
{
    /// <summary>The stable hash of the prefab's name.</summary>
    public int GetPrefab() => prefab;
}
