// Stand-in for BepInEx's plug-in base: BaseUnityPlugin, its BepInPlugin/BepInDependency attributes, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// BepInEx's PluginInfo also lists Dependencies, Incompatibilities and Processes, which this
    /// stub leaves out.
    /// </summary>
    public class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>A plug-in: its Logger, its Config in BepInEx/config/GUID.cfg and its Info, set up when it is created, before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance)
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        /// <summary>valheim, or valheim_server for a dedicated server.</summary>
        public static string ProcessName { get; private set; }

        internal static void SetPaths(string gameFolder, bool dedicated) {
            var root = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
            // This stub fixes the name from the dedicated flag. BepInEx takes it from the running
            // executable's file name.
            ProcessName = dedicated ? "valheim_server" : "valheim";
        }
    }
}
