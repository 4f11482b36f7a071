using System;
using System.IO;
using System.Timers;
using BepInEx;
using JetBrains.Annotations;


namespace Syvarix
{
    public class Verifymatch_Log
    {
        [CanBeNull]
        internal static Timer LogTimer;

        public static void StartLogging()
        {
            if (Verifymatch.LoggingEnabled)
            {
                // The interval is passed in milliseconds, and the timer fires on a thread-pool
                // thread rather than on Unity's main thread.
                LogTimer = new Timer(Verifymatch.LogInterval);
                LogTimer.Elapsed += OnLogTimerElapsed;
                LogTimer.Start();
                return;
            }
            // When logging is disabled, the file is still written once here instead of on a timer.
            CreateLogFile();
            AppendLogLine("Conditional logging");
        }

        internal static void OnLogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick rewrites the header first, so the file only ever holds the latest status
            // line.
            CreateLogFile();
            AppendLogLine("Conditional interval");
        }

        internal static void CreateLogFile()
        {
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "log.txt"), "<Game status>\n");
        }

        internal static void AppendLogLine(string message)
        {
            string path = Path.Combine(Paths.ConfigPath, "log.txt");
            string text = DateTime.Now.ToString() + " " + message + "\n";
            File.AppendAllText(path, text);
        }
    }
}
