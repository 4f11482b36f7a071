using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using BepInEx;
using ConfigFileCache;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Syvarix.Tests
{
    public class VerifymatchTests : PluginTest
    {
        public VerifymatchTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void LoaderCreatesThePluginWhichPatchesZNet()
        {
            Assert.Single(Fixture.Host.Plugins.OfType<Verifymatch>());
            foreach (string method in new[] { "Awake", "OnNewConnection", "RPC_PeerInfo", "Disconnect" })
            {
                var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), method));
                Assert.Contains(Verifymatch.PluginGUID, patches.Prefixes.Select(patch => patch.owner));
            }
        }

        [Fact]
        public void DedicatedServerStartTakesItsSettingsAndWritesTheLog()
        {
            File.Delete(Path.Combine(Paths.ConfigPath, "log.txt"));
            // Plugin statics are shared by every test in the process, so they are reset here. A
            // client start must leave them null and write no log.
            Verifymatch.PathBreakpoint = Verifymatch.FilePattern = null;

            StartClient();
            Assert.Null(Verifymatch.FilePattern);
            Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "log.txt")));

            StartServer();
            Assert.Equal("mods", Verifymatch.PathBreakpoint);
            Assert.Equal("/mods/*.txt", Verifymatch.FilePattern);
            Assert.False(Verifymatch.LoggingEnabled);
            // "Increment": false and "incrementValue": 40 in Settings become these two values.
            Assert.Equal(40f, Verifymatch.LogInterval);
            Assert.Contains("Conditional logging", File.ReadAllText(Path.Combine(Paths.ConfigPath, "log.txt")));
        }

        [Fact]
        public void SettingsFileInPlaceIsLoadedAndKept()
        {
            File.WriteAllText(SettingsFile, Settings);

            CacheContainer.ConfigCache.LoadCache();

            Assert.Equal("mods", CacheContainer.ConfigCache.CacheEntries["RepoLink"]);
            Assert.Equal(5L, CacheContainer.ConfigCache.CacheEntries["Initial"]);
            Assert.Equal(Settings, File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void MissingSettingsFileIsWrittenAndAnUnreadableOneLeavesTheStoreEmpty()
        {
            File.WriteAllText(SettingsFile, Settings);
            CacheContainer.ConfigCache.LoadCache();
            File.Delete(SettingsFile);

            CacheContainer.ConfigCache.LoadCache();

            Assert.True(File.Exists(SettingsFile));
            // Loading after a deletion writes a new file. The store comes back empty rather than
            // holding the earlier load's entries.
            Assert.Empty(CacheContainer.ConfigCache.CacheEntries);
        }

        [Fact]
        public void StatusLogIsWrittenOnceOrRewrittenOnATimer()
        {
            string log = Path.Combine(Paths.ConfigPath, "log.txt");
            Verifymatch.LoggingEnabled = false;
            Verifymatch_Log.StartLogging();
            var lines = File.ReadAllLines(log);
            Assert.Equal("<Game status>", lines[0]);
            Assert.EndsWith(" Conditional logging", Assert.Single(lines.Skip(1)));

            Verifymatch.LoggingEnabled = true;
            Verifymatch.LogInterval = 20;
            Verifymatch_Log.StartLogging();
            try
            {
                Pump(() => { try { return File.ReadAllText(log).Contains("Conditional interval"); } catch (IOException) { return false; } });
            }
            finally
            {
                Verifymatch_Log.LogTimer.Dispose();
                Thread.Sleep(200); // a tick already queued may still write the file
            }
        }

        [Fact]
        public void ServerGreetsANewConnectionAndSendsItsSettings()
        {
            var (other, _) = Connect(StartServer());
            // The PlayerBase greeting is read without its own wait; the test counts on it having
            // arrived once the settings package has.
            Pump(() => other.Take<ZPackage>("Piece") != null, other);

            Assert.Equal("Server Verification Success", other.Take<ZPackage>("PlayerBase").ReadString());
            var settings = other.Take<ZPackage>("Piece");
            // Type 1 marks a settings package; Verdict uses type 2 followed by a bool.
            Assert.Equal(1, settings.ReadInt());
            var sent = (ConcurrentDictionary<string, string>)new BinaryFormatter().Deserialize(new MemoryStream(settings.ReadByteArray()));
            // Only these three keys are sent, with every value as a string ("5"). The logging keys
            // stay on the server.
            Assert.Equal(new Dictionary<string, string> { ["PathName"] = "/mods/*.txt", ["Initial"] = "5", ["RepoLink"] = "mods" }, sent.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value));

            var token = new ZPackage();
            token.Write("Something else");
            other.Rpc.Invoke("PlayerBase", token);
            // The wait uses Take<object> because Take<int> gives 0 when nothing has arrived.
            Pump(() => other.Take<object>("Error") != null, other);
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, other.Take<int>("Error"));
        }

        private static ZPackage Package(int type, byte[] data)
        {
            var pkg = new ZPackage();
            pkg.Write(type);
            pkg.Write(data);
            return pkg;
        }

        private static byte[] Serialized(object settings)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, settings);
            return stream.ToArray();
        }

        private static ZPackage Verdict()
        {
            var pkg = new ZPackage();
            pkg.Write(2);
            pkg.Write(true);
            return pkg;
        }

        [Fact]
        public void ClientAnswersTheServerSettingsWithTheHashesOfItsFiles()
        {
            string mods = Path.Combine(Paths.GameRootPath, "mods");
            Directory.CreateDirectory(Path.Combine(mods, "sub"));
            File.WriteAllText(Path.Combine(mods, "a.txt"), "a");
            File.WriteAllText(Path.Combine(mods, "sub", "b.txt"), "b");
            // c.log does not match *.txt, and sub/b.txt checks that the pattern reaches
            // subfolders. Keys are relative to "mods", with a leading slash.
            File.WriteAllText(Path.Combine(mods, "c.log"), "c");
            var (_, other) = StartClient();
            Verifymatch.ElapsedSinceSync = 0f;
            var settings = new ConcurrentDictionary<string, string> { ["PathName"] = "/mods/*.txt", ["Initial"] = "3", ["RepoLink"] = "mods" };

            other.Rpc.Invoke("Piece", Package(1, Serialized(settings)));
            Pump(() => other.Take<ZPackage>("Piece") != null, other);

            var answer = other.Take<ZPackage>("Piece");
            Assert.Equal(1, answer.ReadInt());
            var hashes = Verifymatch_CUtils.DeserializeHashDictionary(answer.ReadByteArray());
            Assert.Equal(new[] { "/a.txt", "/sub/b.txt" }, hashes.Keys.OrderBy(key => key));
            Assert.Equal(Verifymatch_Xh.FileHashCollector.ComputeFileHash(Path.Combine(mods, "a.txt")), hashes["/a.txt"]);
            // The "Initial" value of "3" becomes a resend interval of 3 seconds.
            Assert.Equal(3f, Verifymatch.ResendInterval);

            // A pattern without the leading slash must give the same hashes.
            settings["PathName"] = "mods/*.txt";
            other.Clear();
            other.Rpc.Invoke("Piece", Package(1, Serialized(settings)));
            Pump(() => other.Take<ZPackage>("Piece") != null, other);
            answer = other.Take<ZPackage>("Piece");
            Assert.Equal(1, answer.ReadInt());
            Assert.Equal(hashes, Verifymatch_CUtils.DeserializeHashDictionary(answer.ReadByteArray()));

            Verifymatch.IsClientSyncActive = false;
            other.Rpc.Invoke("Piece", Verdict());
            Pump(() => Verifymatch.IsClientSyncActive, other);
        }

        [Fact]
        public void ClientRejectsSettingsOfAnotherType()
        {
            // The settings are a List rather than a dictionary. The package is rebuilt from bytes
            // and its type read, so the call starts at the serialized data.
            var pkg = new ZPackage(Package(1, Serialized(new List<string> { "PathName" })).GetArray());
            pkg.ReadInt();

            Assert.Throws<SerializationException>(() => Verifymatch_Method.VerificationFlow.ConfigSync.ApplyReceivedConfig(pkg));
        }

        [Fact]
        public void AdminIsVerifiedWithoutACheck()
        {
            var (other, peer) = Connect(StartServer());
            string adminList = Path.Combine(Paths.GameRootPath, "adminlist.txt");
            // The stub compares the peer's hostname, here the loopback address, with each line. An
            // empty hash map is then enough for the peer to be verified.
            File.WriteAllText(adminList, IPAddress.Loopback + "\n");
            try
            {
                other.Rpc.Invoke("Piece", Package(1, Verifymatch_CUtils.SerializeHashDictionary(new ConcurrentDictionary<string, string>())));
                Pump(() => Verifymatch_Method.VerifiedPeers.Contains(peer.m_rpc), other);
            }
            finally
            {
                File.Delete(adminList);
            }
        }

        [Fact]
        public void PeerInfoFromAnUnverifiedClientIsRefusedAndFromAVerifiedOneAccepted()
        {
            var (other, peer) = Connect(StartServer());
            var peerInfo = new ZPackage();
            peerInfo.Write("Bob");

            other.Rpc.Invoke("PeerInfo", peerInfo);
            Pump(() => other.Take<object>("Error") != null, other);
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, other.Take<int>("Error"));
            // The name stays empty, so the refused PeerInfo was not applied.
            Assert.Equal("", peer.m_playerName);

            Verifymatch_Method.VerifiedPeers.Add(peer.m_rpc);
            other.Rpc.Invoke("PeerInfo", peerInfo);
            Pump(() => other.Take<ZPackage>("PeerInfo") != null, other);
            Assert.Equal("Bob", peer.m_playerName);
        }

        [Fact]
        public void ClosedConnectionLeavesTheVerifiedList()
        {
            var server = StartServer();
            var (other, peer) = Connect(server);
            Verifymatch_Method.VerifiedPeers.Add(peer.m_rpc);

            other.Socket.Close();
            // No other end is pumped, since its socket is closed; the server notices on its own.
            Pump(() => !server.m_peers.Contains(peer));

            Assert.DoesNotContain(peer.m_rpc, Verifymatch_Method.VerifiedPeers);
        }

        [Fact]
        public void ClientResendsItsHashesAfterAVerdictUntilTheGameIsReady()
        {
            var (_, other) = StartClient();
            // Game.instance is static and shared, so the flag is set here and reset at the end.
            Game.instance.m_playerProfile = false;
            Verifymatch.ResendInterval = 1f;
            Verifymatch.ElapsedSinceSync = 0f;
            Verifymatch.FilePattern = "mods/*.txt";

            other.Rpc.Invoke("Piece", Verdict());
            Pump(() => Verifymatch.IsClientSyncActive, other);
            other.Clear();
            // With a 1 s interval, one 0.6 s frame does not run it out. A second frame brings the
            // elapsed time to 1.2 s, and a resend of type 1 is expected.
            Fixture.Host.Frame(0.6f);
            Assert.True(Verifymatch.IsClientSyncActive);
            Pump(() => other.Take<ZPackage>("Piece") != null, other, 0.6f);
            Assert.Equal(1, other.Take<ZPackage>("Piece").ReadInt());

            other.Rpc.Invoke("Piece", Verdict());
            Pump(() => Verifymatch.IsClientSyncActive, other);
            other.Clear();
            // F3 forces a resend at once, because Pump's frames pass 0 s.
            Input.PressedThisFrame.Add(KeyCode.F3);
            Pump(() => other.Take<ZPackage>("Piece") != null, other);

            other.Rpc.Invoke("Piece", Verdict());
            Pump(() => Verifymatch.IsClientSyncActive, other);
            Game.instance.m_playerProfile = true;
            // One frame with the game ready must end the client sync.
            Fixture.Host.Frame(0f);
            Assert.False(Verifymatch.IsClientSyncActive);
            Game.instance.m_playerProfile = false;
        }
    }
}
