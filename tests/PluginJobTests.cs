using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BepInEx;
using ConfigFileCache;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Syvarix.Tests
{
    public class PluginJobTests : PluginTest
    {
        public PluginJobTests(PluginFixture fixture) : base(fixture)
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
            Verifymatch.ConfigText = Verifymatch.SecondaryText = null;

            StartClient();
            Assert.Null(Verifymatch.SecondaryText);
            Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "log.txt")));

            StartServer();
            Assert.Equal("mods", Verifymatch.ConfigText);
            Assert.Equal("/mods/*.txt", Verifymatch.SecondaryText);
            Assert.False(Verifymatch.LoggingEnabled);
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
            }
        }

        [Fact]
        public void ServerGreetsANewConnectionAndSendsItsSettings()
        {
            var (other, _) = Connect(StartServer());
            Pump(() => other.Take<ZPackage>("Piece") != null, other);

            Assert.Equal("Server Verification Success", other.Take<ZPackage>("PlayerBase").ReadString());
            var settings = other.Take<ZPackage>("Piece");
            Assert.Equal(1, settings.ReadInt());
            var sent = (ConcurrentDictionary<string, string>)new BinaryFormatter().Deserialize(new MemoryStream(settings.ReadByteArray()));
            Assert.Equal(new Dictionary<string, string> { ["PathName"] = "/mods/*.txt", ["Initial"] = "5", ["RepoLink"] = "mods" }, sent.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value));

            var token = new ZPackage();
            token.Write("Something else");
            other.Rpc.Invoke("PlayerBase", token);
            Pump(() => other.Take<object>("Error") != null, other);
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, other.Take<int>("Error"));
        }
    }
}
