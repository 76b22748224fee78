// Stand-in for the BepInEx loader (BepInEx, BepInEx.Logging, BepInEx.Configuration, BepInEx.Bootstrap):
// the plug-in base class, its logger, the attributes and the folder paths. Not the loader: the start
// (example/) and the tests do its part by creating the plug-in's component.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute { public BepInProcess(string name) { } }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
        public string Location { get; set; }
    }

    /// <summary>The loader's folders. Root defaults to a folder under the temp directory; set it first to move them.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "UltraSlopGame", "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string GameRootPath => Path.GetDirectoryName(BepInExRootPath);
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>A named log; every line goes to the console and to Lines, where the start and the tests read it.</summary>
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string path, bool saveOnInit) { ConfigFilePath = path; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The plug-ins the loader has loaded, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
