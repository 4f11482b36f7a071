/*
 * Harmony prefixes on ZNet wire the verification handshake into connection handling. On a
 * dedicated server, Awake loads the config cache into Verifymatch settings and starts logging.
 * Each new connection registers both verification RPCs and sends the opening messages. Peer info
 * from unverified connections is rejected with a version error, and a disconnect prunes the peer's
 * rpc from the verified and pending lists.
 */
using HarmonyLib;
using System;

namespace Syvarix
{
    public class Verifymatch_Patch
    {
        [HarmonyPatch(typeof(ZNet), "Awake")]
        public static class EnableOnDedicatedServer
        {
            public static void Prefix(ref ZNet __instance)
            {
                // Only dedicated servers load the cache. The Increment entry is parsed as a bool
                // into LoggingEnabled, and incrementValue is parsed as a float into LogInterval.
                if (__instance.IsDedicated())
                {
                    ZLog.Log("Loading Verifymatch");
                    ConfigFileCache.CacheContainer.ConfigCache.LoadCache();
                    Verifymatch.PathBreakpoint = Convert.ToString(ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["RepoLink"]);
                    Verifymatch.FilePattern = Convert.ToString(ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["PathName"]);
                    Verifymatch.ElapsedSinceSync = Convert.ToSingle(ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["Initial"]);
                    Verifymatch.LoggingEnabled = Convert.ToBoolean(ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["Increment"]);
                    Verifymatch.LogInterval = Convert.ToSingle(ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["incrementValue"]);


                    Verifymatch_Log.StartLogging();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        public static class RegisterAndCheckVersion
        {
            public static void Prefix(ZNetPeer peer, ref ZNet __instance)
            {
                string SERVERTOCLIENT = Verifymatch.VerificationResultRpc;

                // The handler is registered before the initial send so that a reply on this
                // connection finds it.
                peer.m_rpc.Register<ZPackage>(SERVERTOCLIENT, Verifymatch_Method.OnVerifyRpc);
                if (SERVERTOCLIENT != null)
                {
                    Verifymatch_startUp.SendAck(SERVERTOCLIENT, peer);
                }

                string CLIENTTOSERVER = Verifymatch.VerifyRequestRpc;

                peer.m_rpc.Register<ZPackage>(CLIENTTOSERVER, Verifymatch_Method.HandleVerifyRequest);
                if (CLIENTTOSERVER != null)
                {
                    Verifymatch_startUp.SendServerSettings(CLIENTTOSERVER, peer, 1);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        public static class VerifyClient
        {
            /// <summary>
            /// Returning false skips ZNet's own peer info handling, so an unverified client never
            /// completes the join. Clients and verified connections run the original method.
            /// </summary>
            public static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
            {
                if (__instance.IsServer() && !Verifymatch_Method.VerifiedPeers.Contains(rpc))
                {
                    ZLog.LogWarning("Client failed verification. Trying to disonnect");
                    rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                    return false;
                }
                // Valid, do nothing
                return true;
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        public static class RemoveDisconnectedPeerFromVerified
        {
            /// <summary>
            /// Runs before the original Disconnect, while peer.m_rpc is still reachable. Without
            /// this, ZRpc references from closed connections would stay in both lists.
            /// </summary>
            public static void Prefix(ZNetPeer peer, ref ZNet __instance)
            {
                if (__instance.IsServer())
                {
                    ZLog.Log("Removing stale peer RPC from verified list");
                    Verifymatch_Method.VerifiedPeers.Remove(peer.m_rpc);
                    Verifymatch_Method.PendingVerifyRpcs.RemoveAll(rpc => rpc == peer.m_rpc);
                }
            }
        }
    }
}
