// Stand-in for BepInEx (the plugin loader, not available here): plugin attributes, the base plugin
// class, the paths under the host's folder, the chainloader that loads plugin classes from the
// plugins folder, and a log source that prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.loading ?? new PluginInfo { Metadata = (BepInPlugin)GetType().GetCustomAttribute(typeof(BepInPlugin)) };
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The root here is the process's base folder, and SetGameRoot can change it; BepInEx takes
        /// the root from the game executable's folder.
        /// </summary>
        public static string GameRootPath { get; private set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        internal static PluginInfo loading;

        // Loads every plugin class from the assemblies under the plugins folder, each on its own
        // GameObject as BepInEx does; a plugin waits for the plugins it depends on that are there.
        public static void Start()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var found = new List<(Type type, BepInPlugin meta, string location)>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm;
                try { asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(file)) ?? Assembly.LoadFrom(file); }
                catch (BadImageFormatException) { continue; }
                foreach (Type t in asm.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found.Add((t, meta, file));
            }
            var log = new ManualLogSource("BepInEx");
            while (found.Count > 0)
            {
                int before = found.Count;
                foreach (var plugin in found.ToArray())
                {
                    // Dependencies are matched by GUID only here; BepInEx also checks a
                    // dependency's minimum version.
                    var needs = plugin.type.GetCustomAttributes<BepInDependency>().ToList();
                    if (needs.Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID) && found.All(f => f.meta.GUID != d.DependencyGUID))) { found.Remove(plugin); continue; }
                    if (needs.Any(d => found.Any(f => f.meta.GUID == d.DependencyGUID))) continue;
                    found.Remove(plugin);
                    var info = new PluginInfo { Metadata = plugin.meta, Location = plugin.location };
                    PluginInfos[plugin.meta.GUID] = info;
                    log.LogInfo($"Loading [{plugin.meta.Name} {plugin.meta.Version}]");
                    loading = info;
                    // Each plugin gets its own GameObject here; BepInEx 5 adds every plugin as a
                    // component of one shared manager object.
                    var go = new GameObject(plugin.meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(plugin.type);
                    loading = null;
                }
                if (found.Count == before) break;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public static event Action<LogLevel, string> Logged;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // The line goes straight to the console and to one static event; in BepInEx a source
            // raises its own LogEvent, and the registered listeners do the writing.
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(level, line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
