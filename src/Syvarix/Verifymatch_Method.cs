/*
 * Runs both sides of a peer verification handshake over two RPCs. On the server, a type 1 request
 * carries a client's serialized file hashes. Non-admin clients whose hashes pass the comparison
 * are added to VerifiedPeers and sent a type 2 reply; clients that fail get an Error invoke with
 * the version-error status. On the client, a type 1 request carries serialized config values,
 * which are stored and answered with a type 1 package of local file hashes, and a type 2 request
 * sets the sync flag from the server's result. VerifiedPeers is shared with the ZNet patches,
 * which reject peer info from connections not in it and prune it on disconnect.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace Syvarix
{

    public class Verifymatch_Method
    {
        /// <summary>
        /// Server-side list of connections allowed past the peer info check. Admins and clients
        /// whose hashes match are added, with a duplicate check, and a connection is removed when
        /// its peer disconnects.
        /// </summary>
        internal static List<ZRpc> VerifiedPeers = new List<ZRpc>();
        /// <summary>
        /// Every request that reaches HandleVerifyRequest is appended here without a duplicate
        /// check; the disconnect patch removes all matching entries.
        /// </summary>
        internal static List<ZRpc> PendingVerifyRpcs = new List<ZRpc>();

        /// <summary>
        /// Handler for the result RPC. Each side reads exactly one string from the package: the
        /// server reads the token the client reports, and the client reads the server's token.
        /// </summary>
        internal static void OnVerifyRpc(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance.IsServer())
            {
                PeerMessageHandlers.ValidateClientToken(rpc, pkg);
                return;
            }
            PeerMessageHandlers.ReceiveServerToken(pkg);
        }

        /// <summary>
        /// Declared async void so it matches the RPC callback signature, and the caller gets
        /// control back at the first incomplete await. Both branches read an int message type
        /// first.
        /// </summary>
        internal static async void HandleVerifyRequest(ZRpc rpc, ZPackage pkg)
        {
            PendingVerifyRpcs.Add(rpc);
            if (ZNet.instance.IsServer())
            {
                await VerificationFlow.AdminCheck.RunAdminCheck(rpc, pkg);
            }
            else
            {
                await VerificationFlow.ConfigSync.SendConfigAsync(rpc, pkg);
            }

        }

        /// <summary>
        /// Uses Harmony Traverse to read ZRoutedRpc's private m_id field and to call its private
        /// GetPeer with the server peer's uid. A null id becomes 0, and the result is (0, null)
        /// when no routed RPC instance exists.
        /// </summary>
        internal static (long, ZNetPeer) GetServerPeerInfo()
        {
            if (ZRoutedRpc.instance != null)
            {
                object[] args = new object[] { ZNet.instance.GetServerPeer().m_uid };
                object id = Traverse.Create(ZRoutedRpc.instance).Field("m_id").GetValue();
                object peer = Traverse.Create(ZRoutedRpc.instance).Method("GetPeer", args).GetValue();
                return (id != null ? (long)id : 0L, peer as ZNetPeer);
            }
            UnityEngine.Debug.LogError("ZRoutedRpc instance is not available");
            return (0L, null);
        }

        /// <summary>
        /// Calls ZNet's non-public GetPeer(ZRpc) through Traverse. The ZRoutedRpc null check only
        /// guards this lookup, and a miss or a result of another type gives null.
        /// </summary>
        internal static ZNetPeer FindPeerByRpc(ZRpc rpc)
        {
            if (ZRoutedRpc.instance != null)
            {
                return Traverse.Create(ZNet.instance).Method("GetPeer", new object[] { rpc }).GetValue() as ZNetPeer;
            }
            UnityEngine.Debug.LogError("ZRoutedRpc instance is not available, cannot look up peer");
            return null;
        }

        internal class PeerMessageHandlers
        {
            /// <summary>
            /// Any token other than the exact success string makes the server send Error with the
            /// version-error status. A success is only logged and does not add the connection to
            /// VerifiedPeers.
            /// </summary>
            internal static void ValidateClientToken(ZRpc rpc, ZPackage pkg)
            {
                string token = pkg.ReadString();
                ZLog.Log("Message received: " + token);
                if (token != "Verification Success")
                {
                    ZLog.LogWarning("Client failed verification. Trying to disonnect");
                    rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                    return;
                }
                ZLog.Log("Client reported verification success");
            }

            /// <summary>
            /// Client side: the outcome is only logged, and a mismatched token changes no state.
            /// </summary>
            internal static void ReceiveServerToken(ZPackage pkg)
            {
                string token = pkg.ReadString();
                ZLog.Log("Message received: " + token);
                if (token != "Server Verification Success")
                {
                    ZLog.LogWarning("Server was not able to verify us for unknown reasons (WOW WHAT THE FUCK?)");
                    return;
                }
                ZLog.Log("Server verified us! Giving ourselves a hug.");
            }
        }

        internal class VerificationFlow
        {
            internal class AdminCheck
            {
                /// <summary>
                /// Message type 1 is the client's hash payload, type 2 is accepted and ignored, and
                /// any other value is only logged. If no peer is found for the rpc, handling ends
                /// with no reply.
                /// </summary>
                internal static async Task RunAdminCheck(ZRpc rpc, ZPackage pkg)
                {
                    int type = pkg.ReadInt();
                    switch (type)
                    {
                        case 1:
                            // type 1 means they send us their data and hash, we will attempt to verify it
                            // first get ZNetPeer object to see who they are
                            ZNetPeer peer = FindPeerByRpc(rpc);
                            if (peer == null) break;
                            // Admin status is checked by socket host name. Admins are added to the
                            // verified list without a hash comparison and get no type 2 reply.
                            if (ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
                            {
                                ZLog.Log("Client [" + peer.m_playerName + "] is listed as a admin! Admins aren't verified, sorry!");
                                if (!VerifiedPeers.Contains(rpc))
                                {
                                    VerifiedPeers.Add(rpc);
                                }
                                break;
                            }
                            ZLog.Log("Verification started");
                            ZLog.Log("Client [" + peer.m_playerName + "] is not an admin and will be verified");
                            // The post-increment logs the current count and then advances it, so a
                            // counter at 0 logs 0 and becomes 1.
                            ZLog.Log(string.Format("Verification #{0}, initial value: {1}", Verifymatch.VerificationNumber++, ConfigFileCache.CacheContainer.ConfigCache.CacheEntries["Initial"]));
                            // The rest of pkg after the type int goes to the comparer, so the
                            // client must write its hash data directly after the type.
                            if (await Verifymatch_Xh.HashComparer.CheckHashesAsync(pkg))
                            {
                                ZLog.Log("Client has been verified as legit!");
                                if (!VerifiedPeers.Contains(rpc))
                                {
                                    VerifiedPeers.Add(rpc);
                                }
                                ZLog.Log("Sending verification result to client");
                                bool isVersionVerified = true;

                                // The reply layout is int 2 followed by a bool, which matches the
                                // type 2 case in SendConfigAsync that reads the bool into
                                // IsClientSyncActive.
                                ZPackage verificationPackage = new ZPackage();
                                verificationPackage.Write(2);
                                verificationPackage.Write(isVersionVerified);
                                rpc.Invoke(Verifymatch.VerifyRequestRpc, new object[] { verificationPackage });
                                break;
                            }
                            ZLog.Log("Server has failed to verify client");
                            ZLog.LogWarning("Client failed verification. Trying to disonnect");
                            ZLog.Log("Client disconnected visibly.");
                            ZLog.Log("");

                            // The rpc is not added to VerifiedPeers, so the VerifyClient patch
                            // would also reject this connection's peer info.
                            rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                            break;
                        case 2:
                            break;
                        default:
                            ZLog.Log("Unknown case for ProcessVerificationOnServer");
                            break;
                    }
                }
            }

            internal class ConfigSync
            {
                /// <summary>
                /// Client-side dispatcher: type 1 carries config bytes from the server, and type 2
                /// carries the server's verification result.
                /// </summary>
                internal static async Task SendConfigAsync(ZRpc rpc, ZPackage pkg)
                {
                    int type = pkg.ReadInt();
                    switch (type)
                    {
                        case 1:
                            // type 1 means we asked for their data, now we have it
                            ApplyReceivedConfig(pkg);
                            // The config must be applied before hashing, because FilePattern,
                            // which selects the folder to hash, comes from that payload.
                            ZPackage package = await BuildConfigPackageAsync(1);
                            rpc.Invoke(Verifymatch.VerifyRequestRpc, new object[] { package });
                            break;
                        case 2:
                            // type 2 means they told us the results of our verification
                            Verifymatch.IsClientSyncActive = pkg.ReadBool();
                            break;
                        default:
                            ZLog.Log("Unknown case for ProcessVerificationOnClient");
                            break;
                    }
                }

                /// <summary>
                /// Reads a byte array holding a binary-serialized
                /// ConcurrentDictionary&lt;string,string&gt;, and a null array leaves every setting
                /// unchanged. The keys Initial, PathName and RepoLink must be present, or the
                /// dictionary indexer throws KeyNotFoundException.
                /// </summary>
                internal static void ApplyReceivedConfig(ZPackage pkg)
                {
                    var bytes = pkg.ReadByteArray();
                    if (bytes == null)
                    {
                        return;
                    }

                    ConcurrentDictionary<string, string> deserializedDictionary;
                    using (var memoryStream = new MemoryStream(bytes))
                    {
                        var binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Binder = new ConfigTypeBinder();
                        deserializedDictionary = (ConcurrentDictionary<string, string>)binaryFormatter.Deserialize(memoryStream);
                    }

                    // Initial is parsed as a float into ResendInterval; the server applies the
                    // same key to ElapsedSinceSync instead.
                    Verifymatch.ResendInterval = Convert.ToSingle(deserializedDictionary["Initial"]);
                    Verifymatch.FilePattern = deserializedDictionary["PathName"];
                    Verifymatch.PathBreakpoint = deserializedDictionary["RepoLink"];
                }

                /// <summary>
                /// Hashing runs on a thread-pool task. Leading slashes are trimmed from FilePattern
                /// because Path.Combine returns a rooted second path unchanged; with the trim, a
                /// pattern of "/mods" resolves to the game root joined with "mods". The package
                /// holds the int messageType followed by the byte array.
                /// </summary>
                internal static async Task<ZPackage> BuildConfigPackageAsync(int messageType)
                {
                    var hashBytes = await Task.Run(() =>
                    {
                        return Verifymatch_CUtils.SerializeHashDictionary(Verifymatch_Xh.FileHashCollector.CollectHashesLogged(Path.Combine(BepInEx.Paths.GameRootPath, Verifymatch.FilePattern.TrimStart('/', '\\'))));
                    });
                    ZPackage package = new ZPackage();
                    package.Write(messageType);
                    package.Write(hashBytes);
                    return package;
                }

                /// <summary>
                /// Lets deserialization resolve only the dictionary, its key/value pair and pair
                /// array types, string, int, and core-library generic EqualityComparer types. Any
                /// other type name throws SerializationException, which aborts the Deserialize
                /// call.
                /// </summary>
                private sealed class ConfigTypeBinder : SerializationBinder
                {
                    public override Type BindToType(string assemblyName, string typeName)
                    {
                        // With throwOnError false, an unknown name gives null, which fails every
                        // check and reaches the throw.
                        Type type = Type.GetType(typeName + ", " + assemblyName, false);
                        if (type == typeof(ConcurrentDictionary<string, string>)
                            || type == typeof(KeyValuePair<string, string>)
                            || type == typeof(KeyValuePair<string, string>[])
                            || type == typeof(string)
                            || type == typeof(int)
                            || (type != null && type.Assembly == typeof(object).Assembly
                                && type.FullName != null
                                && type.FullName.StartsWith("System.Collections.Generic.")
                                && type.Name.Contains("EqualityComparer")))
                        {
                            return type;
                        }
                        throw new SerializationException("Unexpected type in config data: " + typeName);
                    }
                }
            }
        }

    }
}
