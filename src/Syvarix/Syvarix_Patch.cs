/*
 * Harmony prefixes on ZNet tie the handshake into the connection lifecycle. On a dedicated server,
 * Awake loads settings into static fields and starts logging. OnNewConnection registers both RPC
 * handlers on each peer and sends the opening messages, RPC_PeerInfo is blocked on the server
 * until the connection is in VerifiedRpcs, and Disconnect clears the peer from both lists.
 */
using System;
using HarmonyLib;

// ReSharper disable CheckNamespace

namespace Syvarix
{
    public class Syvarix_Patch
    {
        [HarmonyPatch(typeof(ZNet), methodName: "Awake")]
        public static class EnableOnDedicatedServer
        {
            /// <summary>
            /// Runs before ZNet.Awake and only on dedicated servers, so listen hosts and clients
            /// keep the values they receive over the network.
            /// </summary>
            public static void Prefix(ref ZNet __instance)
            {
                if (__instance.IsDedicated())
                {
                    ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(-(-1173564462)) ^ 1173563600));
                    // Load must precede the reads below; a missing key throws, and the Convert
                    // calls throw on unparseable text.
                    ConfigStorage.ConfigLoader.Settings.Load();
                    Syvarix.ReservedTag = Convert.ToString(value: ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(779541371 ^ 779542435)]);
                    Syvarix.ReservedLabel = Convert.ToString(value: ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(2047089204 >> 3 ^ 255887272)]);
                    Syvarix.ElapsedSeconds = Convert.ToSingle(value: ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(179524339 ^ 562280541 ^ 724627144)]);
                    Syvarix.LoggingEnabled = Convert.ToBoolean(value: ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(-1384020843 ^ -1384021595)]);
                    Syvarix.LogInterval = Convert.ToSingle(value: ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(unchecked(-70649003 - -361712185) ^ 291061960)]);
                    Syvarix_Xh.HashVerifier.SyncFromServer(string.Format(KeyDecoder.CodePointText.Decode(unchecked(-(2043064790)) ^ -2043065480), ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(265432363 ^ 265431159)]));
                    Syvarix_Log.StartLogging();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), methodName: "OnNewConnection")]
        public static class RegisterAndCheckVersion
        {
            /// <summary>
            /// Each handler is registered before its send, so a reply arriving from the other side
            /// already finds a handler on this peer's rpc.
            /// </summary>
            public static void Prefix(ZNetPeer peer, ref ZNet __instance)
            {
                var text = Syvarix.DecodedTitle;
                peer.m_rpc.Register<ZPackage>(text, new Action<ZRpc, ZPackage>(Syvarix_Method.HandleVersionRpc));
                if (text != null)
                {
                    Syvarix_startUp.SendEmptyRpc(text, peer);
                }

                var text2 = Syvarix.VerificationRpcName;
                peer.m_rpc.Register<ZPackage>(text2, new Action<ZRpc, ZPackage>(Syvarix_Method.RegisterPeerAsync));
                if (text2 != null)
                {
                    // The value 1 sent here selects the type 1 branch of the receiving side's
                    // verification handler.
                    Syvarix_startUp.SendStatusRpc(text2, peer, 1);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), methodName: "RPC_PeerInfo")]
        public static class VerifyClient
        {
            /// <summary>
            /// Returning false skips the original RPC_PeerInfo, so an unverified client never
            /// completes the join; clients and verified connections pass through unchanged.
            /// </summary>
            public static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
            {
                if (!__instance.IsServer() || Syvarix_Method.VerifiedRpcs.Contains(item: rpc))
                {
                    return true;
                }

                ZLog.LogWarning(o: KeyDecoder.CodePointText.Decode(unchecked(-(-736603910)) ^ 736602740));
                rpc.Invoke(KeyDecoder.CodePointText.Decode(-1261450167 ^ -1261449673), new object[]
                {
                    (int)ZNet.ConnectionStatus.ErrorVersion
                });
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), methodName: "Disconnect")]
        public static class RemoveDisconnectedPeerFromVerified
        {
            /// <summary>
            /// Remove drops only the first matching VerifiedRpcs entry, while RemoveAll clears
            /// every PendingRpcs entry for this connection.
            /// </summary>
            public static void Prefix(ZNetPeer peer, ref ZNet __instance)
            {
                if (__instance.IsServer())
                {
                    ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(-1515885533 - 1635682133) ^ 1143398666));
                    Syvarix_Method.VerifiedRpcs.Remove(item: peer.m_rpc);
                    Syvarix_Method.PendingRpcs.RemoveAll(match: rpc => rpc == peer.m_rpc);
                }
            }
        }
    }
}
