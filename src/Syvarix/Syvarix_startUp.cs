/*
 * Builds ZPackage payloads and sends them over a peer's RPC channel: a marker string, a
 * server-only dictionary of settings, and hashes of a folder under the game root.
 * SendServerSettings and SendAssetsAsync both write the integer tt before a byte array, so the
 * receiver reads an int and then the bytes. ResetAssetSync clears Syvarix.IsActive and resends the
 * folder hashes to the server peer, but only when an asset RPC name has been stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

using BepInEx;
using HarmonyLib;

using UnityEngine;

using Debug = UnityEngine.Debug;
using System.Reflection.Emit;
using ReflectionHelpers;

namespace Syvarix
{
    public class Syvarix_startUp
    {
        internal static void SendEmptyRpc(string rpc, ZNetPeer peer) {
            ZLog.Log("调用命令");
            ZPackage rpcdata = new ZPackage();
            // The package holds only this string, and it is sent as the single RPC argument.
            rpcdata.Write("R0509");
            peer.m_rpc.Invoke(rpc, new object[] { rpcdata });
        }
        internal static void SendServerSettings(string rpc, ZNetPeer peer, int tt) {
            // Only the server sends; on a client the method does nothing.
            if (ZNet.instance.IsServer()) {
                ConcurrentDictionary<string, string> keyValues = new ConcurrentDictionary<string, string>();
                // A null ReservedTag is stored as an empty string, so the entry always holds a
                // string.
                keyValues.TryAdd(KeyDecoder.CodePointText.Decode(1240), Syvarix.ReservedTag ?? string.Empty);
                keyValues.TryAdd(KeyDecoder.CodePointText.Decode(1126), String.Format(KeyDecoder.CodePointText.Decode(1362), TextResources.TextStore.Table.Entries[KeyDecoder.CodePointText.Decode(1126)]));
                keyValues.TryAdd(KeyDecoder.CodePointText.Decode(1262), String.Format(KeyDecoder.CodePointText.Decode(1362), TextResources.TextStore.Table.Entries[KeyDecoder.CodePointText.Decode(1262)]));
                byte[] serializedData;
                using (var memoryStream = new MemoryStream()) {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    // The receiver must deserialize the bytes with BinaryFormatter into the same
                    // dictionary type.
                    binaryFormatter.Serialize(memoryStream, keyValues);
                    serializedData = memoryStream.ToArray();
                }
                ZPackage kvData = new ZPackage();
                kvData.Write(tt);
                kvData.Write(serializedData);
                peer.m_rpc.Invoke(rpc, new object[] { kvData });
            }
        }
        internal static void ResetAssetSync() {
            // Item2 of the returned tuple is the target peer; when it is null nothing changes, and
            // IsActive stays as it was.
            var player = Syvarix_Method.GetServerPeerInfo().Item2;
            if (player != null) {
                Syvarix.IsActive = false;
                if (Syvarix.AssetRpcName != null) {
                    SendAssetsAsync(Syvarix.AssetRpcName, player, 1);
                }
            }
        }
        internal static bool IsGameFlagSet() {
            // Reads a private bool instance field of Game.instance; a missing field logs and
            // yields false.
            return ReflectionAccess.GetFieldValue<bool>(Game.instance, KeyDecoder.CodePointText.Decode(1670));
        }
        internal static async void SendAssetsAsync(string rpc, ZNetPeer peer, int tt) {
            // Hashing runs on a thread-pool thread so the caller is not blocked; the package is
            // built and sent after the await.
            byte[] hashBytes = await Task.Run(() => {
                Debug.Log("发送");
                // Leading slashes are trimmed so Path.Combine joins ReservedTag under the game
                // root; for example, "/x" would otherwise be rooted and replace the root.
                return Syvarix_CUtils.SerializeHashes(Syvarix_Xh.FileHasher.HashFolderVerbose(Path.Combine(BepInEx.Paths.GameRootPath, Syvarix.ReservedTag.TrimStart('/', '\\'))));
            });
            ZPackage kvData = new ZPackage();
            kvData.Write(tt);
            kvData.Write(hashBytes);
            peer.m_rpc.Invoke(rpc, new object[] { kvData });
        }
    }
}
