using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Syvarix
{
    /// <summary>
    /// The GUID, name and version constants below are what BepInEx reads to identify and load this
    /// plugin.
    /// </summary>
    [BepInPlugin(Verifymatch.PluginGUID, Verifymatch.PluginName, Verifymatch.PluginVersion)]
    public class Verifymatch : BaseUnityPlugin
    {
        internal const string PluginGUID = "ZenreVan.Syvarix";
        internal const string PluginName = "Syvarix";
        internal const string PluginVersion = "0.0.7";

        /// <summary>
        /// Patches are registered under the plugin GUID, so they can be told apart from other mods'
        /// patches.
        /// </summary>
        internal readonly Harmony HarmonyInstance = new Harmony(Verifymatch.PluginGUID);

        internal static bool LoggingEnabled;
        internal static float LogInterval;

        internal static ZPackage SyncPackage = new ZPackage();
        internal static bool IsClientSyncActive = false;
        internal static float ResendInterval;

        [CanBeNull]
        internal static string PathBreakpoint;
        [CanBeNull]
        internal static string FilePattern;

        internal static int VerificationNumber;
        internal static float ElapsedSinceSync;

        [CanBeNull]
        internal static string VerifyRequestRpc;

        [CanBeNull]
        internal static string VerificationResultRpc;

        public void Awake()
        {
            VerificationNumber = 1;
            ElapsedSinceSync = 0f;
            VerifyRequestRpc = "Piece";
            VerificationResultRpc = "PlayerBase";

            base.Logger.LogInfo("Verifymatch Awake");
            HarmonyInstance.PatchAll();
        }

        public void Update()
        {
            // Resending only happens on a client that is still syncing and has a routed RPC
            // instance; a server never resends.
            if (IsClientSyncActive && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                if (Verifymatch_startUp.IsGameInstanceReady())
                {
                    // Readiness clears the flag, but this frame still counts time and may resend
                    // once more.
                    IsClientSyncActive = false;
                }
                // With ResendInterval at 5 and frames of 0.02 seconds, a resend goes out after 250
                // frames and the counter restarts.
                ElapsedSinceSync += Time.deltaTime;
                if (ElapsedSinceSync >= ResendInterval)
                {
                    Verifymatch_startUp.ResendVerification();
                    ElapsedSinceSync = 0f;
                }
            }
            // F3 forces an immediate resend under the same client conditions, without resetting
            // the interval counter.
            if (IsClientSyncActive && Input.GetKeyDown(KeyCode.F3) && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                Verifymatch_startUp.ResendVerification();
            }
        }
    }
}
