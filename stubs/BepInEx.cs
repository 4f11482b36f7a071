// Stand-in for the BepInEx mod loader: only the members that the plugin calls. The loading
// itself (Paths set from the game root, plugins created, Awake and Update called) is the host's
// part, in Program.cs.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = Version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Logging.ManualLogSource Logger { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}
