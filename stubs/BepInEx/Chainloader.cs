// Stand-in for BepInEx's Chainloader: loads the plug-ins of BepInEx/plugins under the game folder, as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>The plug-ins loaded in this session, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Finds every BaseUnityPlugin with [BepInPlugin] in the assemblies of Paths.PluginPath (the session sets and creates it),
        /// orders them dependencies first, and starts each on its own GameObject (Awake runs then). A missing hard dependency skips it.
        /// </summary>
        public static void Start() {
            PluginInfos.Clear();
            ConfigFile.CloseAll();
            Directory.CreateDirectory(Paths.ConfigPath);
            Log.LogInfo("Chainloader started");
            var found = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                foreach (var type in PluginTypes(path)) {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (found.ContainsKey(metadata.GUID)) {
                        Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}] because a plugin with GUID {metadata.GUID} was already found");
                        continue;
                    }
                    found[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = path };
                    types[metadata.GUID] = type;
                }
            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid) {
                if (!visiting.Add(guid)) return;
                foreach (var dependency in Dependencies(types[guid]))
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
            Log.LogInfo($"{order.Count} plugin{(order.Count == 1 ? "" : "s")} to load");
            foreach (var guid in order) {
                var info = found[guid];
                var missing = Dependencies(types[guid])
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0) {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try {
                    var host = new GameObject(info.Metadata.Name);
                    Object.DontDestroyOnLoad(host);
                    // The BaseUnityPlugin constructor takes this info from PluginInfos and sets its Instance.
                    host.AddComponent(types[guid]);
                }
                catch (Exception e) {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }

        static IEnumerable<BepInDependency> Dependencies(Type type) => type.GetCustomAttributes<BepInDependency>(true);

        /// <summary>The plug-in classes of an assembly; an assembly of that name already loaded is reused. Not an assembly: none.</summary>
        static IEnumerable<Type> PluginTypes(string path) {
            Assembly assembly;
            try {
                var name = AssemblyName.GetAssemblyName(path);
                try { assembly = Assembly.Load(name); }
                catch (IOException) { assembly = Assembly.LoadFrom(path); }
            }
            catch (BadImageFormatException) { return Array.Empty<Type>(); }
            Type[] all;
            try { all = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            return all.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin), false));
        }
    }
}
