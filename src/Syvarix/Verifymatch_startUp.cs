/*
 * Builds and sends RPC messages to a peer: a plain acknowledgment string, a settings dictionary
 * that only the server sends, and a client's file hashes collected under the game root. Settings
 * and hashes share one payload layout, an int message type followed by a byte array. A resend
 * looks up the server peer and clears the client sync flag before sending hashes again.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace Syvarix;

public class Verifymatch_startUp
{
    internal static void SendAck(string rpc, ZNetPeer peer)
    {
        ZLog.Log("Verifymatch  【The public can access mods used by the server】【公开服务器所使用的mod】");
        var zpackage = new ZPackage();
        // The reply text depends on whether this instance is the server.
        zpackage.Write(ZNet.instance.IsServer() ? "Server Verification Success" : "Verification Success");
        peer.m_rpc.Invoke(rpc, [zpackage]);
    }

    internal static void SendServerSettings(string rpc, ZNetPeer peer, int messageType)
    {
        // On a client the method does nothing and no RPC is invoked.
        if (ZNet.instance.IsServer())
        {
            var dictionary = new ConcurrentDictionary<string, string>();
            // A null pattern is sent as an empty string, so the key is always present.
            dictionary.TryAdd("PathName", Verifymatch.FilePattern ?? "");
            dictionary.TryAdd("Initial", $"{ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["Initial"]}");
            dictionary.TryAdd("RepoLink", $"{ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["RepoLink"]}");
            byte[] dataBuffer;
            using (var memoryStream = new MemoryStream())
            {
                var binaryFormatter = new BinaryFormatter();
                // Serializing into memory first lets the dictionary go out as one byte array after
                // the message type.
                binaryFormatter.Serialize(memoryStream, dictionary);
                dataBuffer = memoryStream.ToArray();
            }

            var zpackage = new ZPackage();
            zpackage.Write(messageType);
            zpackage.Write(dataBuffer);
            peer.m_rpc.Invoke(rpc, [zpackage]);
        }
    }

    internal static void ResendVerification()
    {
        var serverPeer = Verifymatch_Method.GetServerPeerInfo().Item2;
        if (serverPeer != null)
        {
            // The flag is cleared only when a server peer exists; otherwise nothing changes.
            Verifymatch.IsClientSyncActive = false;
            if (Verifymatch.VerifyRequestRpc != null) SendFileHashes(Verifymatch.VerifyRequestRpc, serverPeer, 1);
        }
    }

    internal static bool IsGameInstanceReady()
    {
        return ReflectionHelpers.ReflectionAccess.GetFieldValue<bool>(Game.instance, "m_playerProfile");
    }

    /// <summary>
    /// Because this is async void, callers cannot await it, and the RPC fires after hashing
    /// finishes.
    /// </summary>
    internal static async void SendFileHashes(string rpc, ZNetPeer peer, int messageType)
    {
        var dataBuffer = await Task.Run(() =>
        {
            Debug.Log("Attempting to read file: ");
            // Leading slashes are trimmed so Path.Combine keeps the root. For example,
            // "/BepInEx/plugins" becomes GameRootPath/BepInEx/plugins instead of replacing the
            // root.
            var filePath = Path.Combine(Paths.GameRootPath, Verifymatch.FilePattern.TrimStart('/', '\\'));
            return Verifymatch_CUtils.SerializeHashDictionary(Verifymatch_Xh.FileHashCollector.CollectHashesLogged(filePath));
        });
        var zpackage = new ZPackage();
        zpackage.Write(messageType);
        zpackage.Write(dataBuffer);
        peer.m_rpc.Invoke(rpc, [zpackage]);
    }
}
