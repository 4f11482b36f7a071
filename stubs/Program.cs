// Stand-in host for the game and the BepInEx loader: it loads the plugins from a game root, runs
// a dedicated server or a client over loopback, and drives the frame loop. It plays their part
// so that the plugin's code runs; it is no rebuild of either.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace GameHost
{
    /// <summary>Runs posted work on the frame loop, as the engine does.</summary>
    public sealed class FrameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => m_posted.Enqueue((d, state));

        /// <summary>Runs the work posted before this call; an exception is logged and the loop
        /// goes on.</summary>
        public void RunPosted()
        {
            for (int count = m_posted.Count; count > 0 && m_posted.TryDequeue(out var work); count--)
            {
                try
                {
                    work.Item1(work.Item2);
                }
                catch (Exception e)
                {
                    ZLog.LogError(e);
                }
            }
        }
    }

    public sealed class Host
    {
        public readonly FrameSynchronizationContext Context = new FrameSynchronizationContext();
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Sets Paths as the loader does from the game root.</summary>
        public static void SetPaths(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Paths.ConfigPath = Path.Combine(Paths.GameRootPath, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        /// <summary>Creates each BepInPlugin class in the plugin folder's dlls and calls its Awake.</summary>
        public void LoadPlugins()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(type => type != null).ToArray();
                }
                // Each plugin class is created and awakened in file order. The BepInEx chainloader
                // also orders plugins by BepInDependency and skips those whose dependencies,
                // processes or incompatibilities do not fit; this stub checks none of that.
                foreach (Type type in types.Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract))
                {
                    if (type.GetCustomAttribute<BepInPlugin>() is not BepInPlugin info) continue;
                    var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                    plugin.Logger = new ManualLogSource(info.Name);
                    Call(plugin, "Awake");
                    Plugins.Add(plugin);
                    ZLog.Log($"Loaded plugin {info.Name} {info.Version}");
                }
            }
        }

        /// <summary>One frame: posted work, then received RPCs, then the plugins' Update.</summary>
        public void Frame(float deltaTime)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.deltaTime = deltaTime;
            Context.RunPosted();
            try
            {
                ZNet.instance.Update();
                // Only Update is called each frame. Unity also calls Start, LateUpdate and
                // FixedUpdate, which plugins never get here.
                foreach (BaseUnityPlugin plugin in Plugins) Call(plugin, "Update");
            }
            catch (Exception e)
            {
                ZLog.LogError(e);
            }
            Input.PressedThisFrame.Clear();
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        private static void Call(BaseUnityPlugin plugin, string method)
        {
            try
            {
                plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(plugin, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "server" && args[1] != "client"))
            {
                Console.Error.WriteLine("usage: GameHost.exe GAMEROOT server PORT | GAMEROOT client HOST:PORT [NAME]");
                return 2;
            }
            Host.SetPaths(args[0]);
            var host = new Host();
            SynchronizationContext.SetSynchronizationContext(host.Context);
            host.LoadPlugins();

            var znet = new ZNet { m_isServer = args[1] == "server" };
            if (znet.m_isServer)
            {
                znet.m_port = int.Parse(args[2]);
            }
            else
            {
                int colon = args[2].LastIndexOf(':');
                znet.m_serverHost = args[2].Substring(0, colon);
                znet.m_port = int.Parse(args[2].Substring(colon + 1));
                if (args.Length > 3) znet.m_playerName = args[3];
            }
            try
            {
                znet.Awake();
            }
            catch (Exception e)
            {
                ZLog.LogError(e);
                return 1;
            }

            var commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.In.ReadLine()) != null;) commands.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!znet.m_ended && (znet.m_isServer || znet.GetServerPeer() != null))
            {
                Thread.Sleep(20);
                float deltaTime = (float)clock.Elapsed.TotalSeconds;
                clock.Restart();
                host.Frame(deltaTime);
                while (commands.TryDequeue(out string command)) Command(znet, command);
            }
            return 0;
        }

        private static void Command(ZNet znet, string command)
        {
            ZNetPeer server = znet.GetServerPeer();
            switch (command)
            {
                case "join" when server != null:
                    var pkg = new ZPackage();
                    pkg.Write(znet.m_playerName);
                    server.m_rpc.Invoke("PeerInfo", pkg);
                    break;
                case "f3" when server != null:
                    Input.PressedThisFrame.Add(KeyCode.F3);
                    break;
                case "quit":
                    if (server != null) znet.Disconnect(server);
                    znet.m_ended = true;
                    break;
                default:
                    ZLog.Log(znet.m_isServer ? "commands: quit" : "commands: join, f3, quit");
                    break;
            }
        }
    }
}
