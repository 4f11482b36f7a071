/*
 * Runs a two-step handshake over two custom RPCs that every peer registers. On the server, the
 * version RPC compares a client-supplied string with an expected value and adds passing
 * connections to VerifiedRpcs. The server's verification RPC reads a message type and, for type 1,
 * checks a hash payload, then answers with a type-2 package or an ErrorVersion status. On a
 * client, the same RPC's type 1 message applies deserialized server settings, hashes a folder
 * under the game root and sends the hashes back, while type 2 sets the active flag. Peer and uid
 * lookups go through reflection on ZRoutedRpc and ZNet.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;
using UnityEngine;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ReflectionHelpers;

// ReSharper disable StringLiteralTypo

// ReSharper disable InconsistentNaming

// ReSharper disable CheckNamespace

// ReSharper disable RedundantArgumentDefaultValue

// ReSharper disable Unity.IncorrectScriptableObjectInstantiation

namespace Syvarix
{
    public class Syvarix_Method
    {
        /// <summary>
        /// Connections that passed the version string check; the RPC_PeerInfo prefix lets only
        /// these through on the server, and a server-side Disconnect removes them.
        /// </summary>
        internal static List<ZRpc> VerifiedRpcs = new List<ZRpc>();
        /// <summary>
        /// Every rpc that reaches the verification handler is appended here, and entries are only
        /// removed by the server-side Disconnect prefix.
        /// </summary>
        internal static List<ZRpc> PendingRpcs = new List<ZRpc>();

        /// <summary>
        /// Being async void lets it match the Action&lt;ZRpc, ZPackage&gt; handler signature, so
        /// the RPC dispatcher gets control back at the first incomplete await and never observes
        /// completion or exceptions.
        /// </summary>
        internal static async void RegisterPeerAsync(ZRpc rpc, ZPackage pkg)
        {
            PendingRpcs.Add(item: rpc);
            // One RPC name serves both directions: the server verifies what the client sent, and
            // the client answers server requests.
            if (ZNet.instance.IsServer())
            {
                await AsyncRpcHandlers.AdminVerification.CheckAdminAsync(rpc: rpc, pkg: pkg);
                return;
            }
            await AsyncRpcHandlers.ConfigSync.SyncConfigAsync(rpc: rpc, pkg: pkg);
        }

        /// <summary>
        /// The server enforces the version match, while a client only logs the result and never
        /// disconnects.
        /// </summary>
        internal static void HandleVersionRpc(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance.IsServer())
            {
                RpcHandlers.CheckClientVersion(rpc: rpc, pkg: pkg);
                return;
            }

            RpcHandlers.LogClientVersion(pkg: pkg);
        }

        /// <summary>
        /// Returns (0, null) while ZRoutedRpc is not yet created, and maps a null reflection result
        /// to 0 or null respectively.
        /// </summary>
        internal static (long uid, ZNetPeer peer) GetServerPeerInfo()
        {
            if (ZRoutedRpc.instance != null)
            {
                object routedRpc = ZRoutedRpc.instance;
                // The server peer's uid is passed as the single argument of the second reflected
                // call.
                object[] args = new object[] { ZNet.instance.GetServerPeer().m_uid };
                object uid = ReflectionAccess.InvokeMethod(routedRpc, KeyDecoder.CodePointText.Decode(-1688878984 ^ -1688878812), null);
                object peer = ReflectionAccess.InvokeMethod(routedRpc, KeyDecoder.CodePointText.Decode(unchecked(-(790744425)) ^ -790744087), args);
                // The unboxing cast only succeeds if the reflected call returned a boxed long, and
                // any other type throws InvalidCastException.
                long result = uid != null ? (long)uid : 0L;
                ZNetPeer serverPeer = peer != null ? (ZNetPeer)peer : null;
                return (result, serverPeer);
            }

            Debug.LogError(message: KeyDecoder.CodePointText.Decode(-13017048 ^ -13016648));
            return (0L, null);
        }

        /// <summary>
        /// Resolves the ZNetPeer that owns a connection by calling a ZNet method through
        /// reflection; the `as` cast turns a result of any other type into null.
        /// </summary>
        internal static ZNetPeer FindPeerByRpc(ZRpc rpc)
        {
            if (ZRoutedRpc.instance != null)
            {
                object net = ZNet.instance;
                object[] args = new object[] { rpc };
                ZNetPeer peer = ReflectionAccess.InvokeMethod(net, KeyDecoder.CodePointText.Decode(unchecked(1852634021 - -1302277218) ^ -1140055687), args) as ZNetPeer;
                if (peer != null)
                {
                    return peer;
                }

                return null;
            }

            Debug.LogError(message: KeyDecoder.CodePointText.Decode(1375330173 ^ 1375330029));
            return null;
        }

        internal class RpcHandlers
        {
            /// <summary>
            /// Reads one string from the package; on a mismatch it replies with the ErrorVersion
            /// status and leaves the rpc out of VerifiedRpcs, so the later RPC_PeerInfo is blocked.
            /// </summary>
            internal static void CheckClientVersion(ZRpc rpc, ZPackage pkg)
            {
                var token = pkg.ReadString();
                ZLog.Log(o: KeyDecoder.CodePointText.Decode(997900376 ^ 997900780) + token + KeyDecoder.CodePointText.Decode(-1257327602 ^ -1257327266));
                if (token != KeyDecoder.CodePointText.Decode(1951233405 ^ 1951233891))
                {
                    ZLog.LogWarning(o: KeyDecoder.CodePointText.Decode(-1798870240 ^ -1798870770));
                    rpc.Invoke(KeyDecoder.CodePointText.Decode(-562939843 ^ -562939325), new object[]
                    {
                        (int)ZNet.ConnectionStatus.ErrorVersion
                    });
                    return;
                }

                ZLog.Log(o: KeyDecoder.CodePointText.Decode(-703019858 ^ -703019486));
                // Being in this list is what lets the connection pass the VerifyClient prefix; a
                // repeated matching message adds another entry.
                VerifiedRpcs.Add(item: rpc);
            }

            /// <summary>
            /// The client-side counterpart only logs whether the received string matches, without
            /// replying.
            /// </summary>
            internal static void LogClientVersion(ZPackage pkg)
            {
                var token = pkg.ReadString();
                ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(1097671897 - -1683931070) ^ -1513363901) + token + KeyDecoder.CodePointText.Decode(218685632 ^ 218686428));
                if (token != KeyDecoder.CodePointText.Decode(unchecked(-70649003 - -361712185) ^ 291063696))
                {
                    ZLog.LogWarning(o: KeyDecoder.CodePointText.Decode(997900376 ^ 997901080));
                    return;
                }

                ZLog.Log(o: KeyDecoder.CodePointText.Decode(-1885857723 ^ -1885856819));
            }
        }

        internal class AsyncRpcHandlers
        {
            internal class AdminVerification
            {
                /// <summary>
                /// Reads the leading int as a message type: 2 is ignored on the server, 1 carries
                /// the client's hash data, and any other value is only logged.
                /// </summary>
                internal static async Task CheckAdminAsync(ZRpc rpc, ZPackage pkg)
                {
                    switch (pkg.ReadInt())
                    {
                        case 2:
                            break;
                        case 1:
                            // If no peer can be resolved, nothing is sent back, so the connection
                            // stays unverified without being told why.
                            ZNetPeer peer = FindPeerByRpc(rpc: rpc);
                            if (peer == null)
                            {
                                break;
                            }

                            // Admins, matched by socket host name, skip the hash check and get no
                            // type-2 reply.
                            if (ZNet.instance.IsAdmin(hostname: peer.m_socket.GetHostName()))
                            {
                                ZLog.Log(o: KeyDecoder.CodePointText.Decode(2047089204 >> 3 ^ 255887194) + peer.m_playerName + KeyDecoder.CodePointText.Decode(unchecked(-119209611 + 1161588489) ^ 1042379968));
                                break;
                            }

                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(~-978067629 ^ 978068330));
                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(-1967758178 >> 1 ^ -983878061) + peer.m_playerName + KeyDecoder.CodePointText.Decode(972883871 ^ -898196858 ^ -208955073));
                            // StartupStage is incremented on every non-admin type 1 message that
                            // reaches this point.
                            ZLog.Log(o: string.Format(KeyDecoder.CodePointText.Decode(2047089204 >> 3 ^ 255887216), Syvarix.StartupStage++, ConfigStorage.ConfigLoader.Settings.Values[KeyDecoder.CodePointText.Decode(1368221658 >> 1 ^ 684111755)]));
                            // Everything left in pkg after the type int is handed to the verifier.
                            if (await Syvarix_Xh.HashVerifier.VerifyPackageAsync(pkg))
                            {
                                ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(1852634021 - -1302277218) ^ -1140054923));
                                ZLog.Log(o: KeyDecoder.CodePointText.Decode(-1688878984 ^ -1688877828));
                                bool isValid = true;
                                // The reply carries the int 2 then a bool, which the client's
                                // SyncConfigAsync reads in that order into IsActive.
                                var package = new ZPackage();
                                package.Write(2);
                                package.Write(isValid);
                                rpc.Invoke(Syvarix.VerificationRpcName, new object[]
                                {
                                    package
                                });
                                break;
                            }

                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(-1637070375 + 457727982) ^ -1179341493));
                            ZLog.LogWarning(o: KeyDecoder.CodePointText.Decode(unchecked(-1537651933 - -114316501) ^ -1423336616));
                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(1207272540 ^ 1207273370));
                            ZLog.Log(o: "");
                            rpc.Invoke(KeyDecoder.CodePointText.Decode(-1126215335 ^ -1126214873), new object[]
                            {
                                (int)ZNet.ConnectionStatus.ErrorVersion
                            });
                            break;
                        default:
                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(-22422909 >> 4 ^ -1402524));
                            break;
                    }
                }
            }

            internal class ConfigSync
            {
                /// <summary>
                /// ApplyServerSettings must run before BuildConfigPackageAsync, because the hashed
                /// folder comes from the ReservedTag value it sets.
                /// </summary>
                internal static async Task SyncConfigAsync(ZRpc rpc, ZPackage pkg)
                {
                    switch (pkg.ReadInt())
                    {
                        case 2:
                            Syvarix.IsActive = pkg.ReadBool();
                            break;
                        case 1:
                            ApplyServerSettings(nPackage: pkg);
                            ZPackage nPackage = await BuildConfigPackageAsync(packageType: 1);
                            rpc.Invoke(Syvarix.VerificationRpcName, new object[]
                            {
                                nPackage
                            });
                            break;
                        default:
                            ZLog.Log(o: KeyDecoder.CodePointText.Decode(unchecked(1771507934 - -909761786) ^ -1613698796));
                            break;
                    }
                }

                /// <summary>
                /// The byte array must deserialize to a ConcurrentDictionary&lt;string, string&gt;,
                /// otherwise the cast throws. A missing key throws KeyNotFoundException, and
                /// Convert.ToSingle parses the stored string with the current culture.
                /// </summary>
                internal static void ApplyServerSettings(ZPackage nPackage)
                {
                    byte[] array = nPackage.ReadByteArray();
                    ConcurrentDictionary<string, string> concurrentDictionary;
                    using (MemoryStream memoryStream = new MemoryStream(buffer: array))
                    {
                        // The binder restricts which types the formatter may instantiate while
                        // reading the server's bytes.
                        var binaryFormatter = new BinaryFormatter { Binder = new SettingsBinder() };
                        concurrentDictionary = (ConcurrentDictionary<string, string>)binaryFormatter.Deserialize(serializationStream: memoryStream);
                    }

                    if (array != null)
                    {
                        Syvarix.ActionInterval = Convert.ToSingle(value: concurrentDictionary[KeyDecoder.CodePointText.Decode(1828941750 ^ 1828940752)]);
                        Syvarix.ReservedTag = Convert.ToString(value: concurrentDictionary[KeyDecoder.CodePointText.Decode(-1231547810 ^ -1231546746)]);
                        Syvarix.ReservedLabel = Convert.ToString(value: concurrentDictionary[KeyDecoder.CodePointText.Decode(1150811529 ^ 1150810471)]);
                    }
                }

                /// <summary>
                /// Hashing runs on a thread-pool thread via Task.Run, and the result is written as
                /// the int type followed by the serialized hash bytes.
                /// </summary>
                internal static async Task<ZPackage> BuildConfigPackageAsync(int packageType)
                {
                    // Leading slashes are trimmed so Path.Combine does not treat ReservedTag as
                    // rooted, for example "/mods/x" becomes GameRootPath joined with "mods/x".
                    byte[] array = await Task.Run(() => Syvarix_CUtils.SerializeHashes(Syvarix_Xh.FileHasher.HashFolderVerbose(Path.Combine(Paths.GameRootPath, Syvarix.ReservedTag.TrimStart('/', '\\')))));
                    var package = new ZPackage();
                    package.Write(packageType);
                    package.Write(array);
                    return package;
                }

                /// <summary>
                /// Resolves each type named in the stream and throws SerializationException for
                /// unresolvable or disallowed types, which aborts Deserialize.
                /// </summary>
                private sealed class SettingsBinder : SerializationBinder
                {
                    public override Type BindToType(string assemblyName, string typeName)
                    {
                        Type type = Type.GetType(typeName + ", " + assemblyName);
                        if (type == null || !IsAllowed(type))
                        {
                            throw new SerializationException("Unexpected type in server settings: " + typeName);
                        }

                        return type;
                    }

                    /// <summary>
                    /// Allows string, primitives, arrays of allowed element types, and generic
                    /// types from the two collection namespaces whose type arguments are all
                    /// string. For example, ConcurrentDictionary&lt;string, string&gt; and int[]
                    /// pass, while List&lt;int&gt; and any non-generic class fail.
                    /// </summary>
                    private static bool IsAllowed(Type type)
                    {
                        if (type.IsArray)
                        {
                            return IsAllowed(type.GetElementType());
                        }

                        if (type == typeof(string) || type.IsPrimitive)
                        {
                            return true;
                        }

                        if (!type.IsGenericType)
                        {
                            return false;
                        }

                        if (type.Namespace != "System.Collections.Generic" && type.Namespace != "System.Collections.Concurrent")
                        {
                            return false;
                        }

                        foreach (Type argument in type.GetGenericArguments())
                        {
                            if (argument != typeof(string))
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
            }
        }
    }
}
