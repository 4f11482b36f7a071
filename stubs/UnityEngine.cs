// Stand-in for the Unity engine: only the members that the plugin calls. Debug writes to the
// console; Time and Input are set by the host's frame loop (Program.cs).
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public enum KeyCode
    {
        F3 = 284
    }

    public static class Input
    {
        /// <summary>Keys pressed in this frame; the frame loop fills and clears it.</summary>
        internal static readonly System.Collections.Generic.HashSet<KeyCode> PressedThisFrame = new();

        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
    }
}
