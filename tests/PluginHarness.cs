using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using GameHost;
using Xunit;

namespace Syvarix.Tests
{
    /// <summary>One game root and one loaded plugin for the whole run, as in the game: the
    /// plugin's Harmony patches and statics are one per process.</summary>
    public sealed class PluginFixture
    {
        public readonly Host Host = new Host();

        public PluginFixture()
        {
            // A fresh game root per run keeps settings and log files from earlier runs out of the
            // tests.
            Host.SetPaths(Path.Combine(Path.GetTempPath(), "syvarix-tests-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.PluginPath);
            File.Copy(typeof(Verifymatch).Assembly.Location, Path.Combine(Paths.PluginPath, "Syvarix.dll"));
            Host.LoadPlugins();
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>The other end of a connection: a second stand-in ZRpc over loopback that keeps
    /// what it receives.</summary>
    public sealed class OtherEnd
    {
        public readonly ZSocket Socket;
        public readonly ZRpc Rpc;
        public readonly ConcurrentQueue<(string Name, object Value)> Received = new ConcurrentQueue<(string, object)>();

        public OtherEnd(TcpClient client)
        {
            Socket = new ZSocket(client);
            Rpc = new ZRpc(Socket);
            foreach (string name in new[] { "PlayerBase", "Piece", "PeerInfo" })
            {
                // Each handler records its own name, because a foreach variable is new on every
                // pass.
                Rpc.Register<ZPackage>(name, (rpc, pkg) => Received.Enqueue((name, pkg)));
            }
            Rpc.Register<int>("Error", (rpc, error) => Received.Enqueue(("Error", error)));
        }

        public T Take<T>(string name)
        {
            // Take leaves the entry in the queue and returns the first match. Call Clear before
            // waiting for a second reply of the same name. When nothing matches it gives default:
            // null for a package, 0 for an int.
            foreach (var item in Received)
            {
                if (item.Name == name) return (T)item.Value;
            }
            return default(T);
        }

        public void Clear()
        {
            while (Received.TryDequeue(out _))
            {
            }
        }
    }

    [Collection("Plugin")]
    public abstract class PluginTest
    {
        protected const string Settings = "{\"PathName\": \"/mods/*.txt\", \"RepoLink\": \"mods\", \"Initial\": 5, \"Increment\": false, \"incrementValue\": 40}";

        protected readonly PluginFixture Fixture;

        protected PluginTest(PluginFixture fixture) => Fixture = fixture;

        protected static string SettingsFile => Path.Combine(Paths.ConfigPath, "3684");

        /// <summary>Frames until the condition holds, for five seconds at most.</summary>
        protected void Pump(Func<bool> done, OtherEnd other = null, float deltaTime = 0f)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(5);
                Fixture.Host.Frame(deltaTime);
                // The other end has no frame loop of its own, so its handlers run only here.
                other?.Rpc.Update();
            }
            // Checking once more after the timeout makes a stalled exchange fail instead of
            // hanging.
            Assert.True(done());
        }

        protected ZNet StartServer()
        {
            // The server reads its settings during Awake, so the file must be in place first.
            File.WriteAllText(SettingsFile, Settings);
            var server = new ZNet { m_isServer = true };
            server.Awake();
            return server;
        }

        protected (OtherEnd, ZNetPeer) Connect(ZNet server)
        {
            int peers = server.m_peers.Count;
            var other = new OtherEnd(new TcpClient(IPAddress.Loopback.ToString(), server.m_port));
            Pump(() => server.m_peers.Count > peers, other);
            // A new connection is appended, so the last peer is the one just accepted.
            return (other, server.m_peers[server.m_peers.Count - 1]);
        }

        protected (ZNet, OtherEnd) StartClient()
        {
            // Port 0 lets the system pick a free port. The client's connect completes against the
            // listen backlog, so Awake returns before the accept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new ZNet { m_serverHost = IPAddress.Loopback.ToString(), m_port = ((IPEndPoint)listener.LocalEndpoint).Port };
            client.Awake();
            var other = new OtherEnd(listener.AcceptTcpClient());
            listener.Stop();
            return (client, other);
        }
    }
}
