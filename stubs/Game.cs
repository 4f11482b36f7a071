// Stand-in for the game's networking classes that the plugin calls or patches: ZLog, ZPackage,
// ZRpc, ZNetPeer, ZNet, ZRoutedRpc and Game. It plays a dedicated server or a client over
// loopback TCP; it is no rebuild of the game. ZSocket is its own: the game's sockets are not.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);

    public static void LogWarning(object o) => Console.WriteLine("Warning: " + o);

    public static void LogError(object o) => Console.Error.WriteLine("Error: " + o);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>A TCP connection that sends and receives length-prefixed frames.</summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_hostName;
    private volatile bool m_connected = true;

    internal readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        m_hostName = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        new Thread(ReadFrames) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;

    public bool IsConnected() => m_connected;

    public void Send(byte[] frame)
    {
        lock (m_stream)
        {
            try
            {
                m_stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                m_stream.Write(frame, 0, frame.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                m_connected = false;
            }
        }
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }

    private void ReadFrames()
    {
        try
        {
            byte[] length = new byte[4];
            while (ReadExactly(length))
            {
                byte[] frame = new byte[BitConverter.ToInt32(length, 0)];
                if (!ReadExactly(frame)) break;
                m_received.Enqueue(frame);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        m_connected = false;
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = m_stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        }
        return true;
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(ZSocket socket) => m_socket = socket;

    /// <summary>T is ZPackage or int.</summary>
    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = pkg => f(this, (T)(typeof(T) == typeof(int) ? pkg.ReadInt() : (object)new ZPackage(pkg.ReadByteArray())));
    }

    /// <summary>Sends the method name and its ZPackage and int arguments as one frame.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var frame = new ZPackage();
        // The method name is sent as a plain string in this stub, whereas the game's ZRpc sends a
        // hash of the name.
        frame.Write(method);
        foreach (object parameter in parameters)
        {
            if (parameter is ZPackage pkg) frame.Write(pkg.GetArray());
            else frame.Write((int)parameter);
        }
        m_socket.Send(frame.GetArray());
    }

    /// <summary>Calls the handlers of the frames received since the last call; a name with no
    /// handler is skipped.</summary>
    public void Update()
    {
        while (m_socket.m_received.TryDequeue(out byte[] data))
        {
            var frame = new ZPackage(data);
            if (m_functions.TryGetValue(frame.ReadString(), out Action<ZPackage> function)) function(frame);
        }
    }
}

public class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZSocket socket, long uid)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        ErrorVersion = 3
    }

    public static ZNet instance;

    internal bool m_isServer;
    internal string m_serverHost;
    internal int m_port;
    internal string m_playerName = "Player";
    internal bool m_ended;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private TcpListener m_listener;
    private long m_nextUid = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(DateTime.Now.Ticks);
        if (m_isServer)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            m_port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            ZLog.Log("Dedicated server listening on port " + m_port);
            new Thread(() =>
            {
                try
                {
                    while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient());
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }
        else
        {
            var client = new TcpClient();
            client.Connect(m_serverHost, m_port);
            ZLog.Log("Connected to " + m_serverHost + ":" + m_port);
            AddPeer(client, 0);
        }
    }

    /// <summary>One frame: new connections, received RPCs, closed connections.</summary>
    public void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client)) AddPeer(client, m_nextUid++);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (m_peers.Contains(peer) && !peer.m_socket.IsConnected()) Disconnect(peer);
        }
    }

    private void AddPeer(TcpClient client, long uid)
    {
        var peer = new ZNetPeer(new ZSocket(client), uid);
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!m_isServer) peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_playerName = pkg.ReadString();
        if (m_isServer)
        {
            ZLog.Log("Player " + peer.m_playerName + " joined from " + peer.m_socket.GetHostName());
            var answer = new ZPackage();
            answer.Write("Server");
            rpc.Invoke("PeerInfo", answer);
            return;
        }
        ZLog.Log("Joined the server");
        Game.instance.m_playerProfile = true;
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        ZLog.Log("Connection failed: " + (ConnectionStatus)error);
        Disconnect(GetPeer(rpc));
        m_ended = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        ZLog.Log("Disconnecting " + peer.m_socket.GetHostName() + " (uid " + peer.m_uid + ")");
        m_peers.Remove(peer);
        peer.m_socket.Close();
    }

    public bool IsServer() => m_isServer;

    /// <summary>
    /// Every server counts as dedicated in this stub. In the game, a client that hosts a world is a
    /// server but not a dedicated one, so that case never occurs here.
    /// </summary>
    public bool IsDedicated() => m_isServer;

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>Whether the hostname is a line of adminlist.txt in the game root.</summary>
    public bool IsAdmin(string hostname)
    {
        // This stub reads adminlist.txt from the game root and matches the hostname it is given.
        // The game keeps its admin list in its save data folder.
        string path = Path.Combine(BepInEx.Paths.GameRootPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostname);
    }

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly long m_id;

    public ZRoutedRpc(long id) => m_id = id;

    private ZNetPeer GetPeer(long uid) => ZNet.instance.m_peers.Find(peer => peer.m_uid == uid);
}

public class Game : MonoBehaviour
{
    public static Game instance = new Game();

    /// <summary>True once the player has joined: the game instance is ready.</summary>
    internal bool m_playerProfile;
}
