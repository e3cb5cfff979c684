/*
 * Stand-in for the BepInEx loader, which no registry serves: the plug-in attributes, the plug-in
 * base class, a log source whose lines a listener can read, and a Chainloader that creates each
 * [BepInPlugin] class on a GameObject after the plug-ins it hard-depends on, so that Awake runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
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

    public abstract class BaseUnityPlugin : MonoBehaviour { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source; the console listener prints them.</summary>
        public static event Action<string> Logged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Logged?.Invoke($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Logged?.Invoke($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Logged?.Invoke($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        private static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");

        /// <summary>
        /// Finds the [BepInPlugin] classes in the assemblies and adds each to the manager object once
        /// every hard dependency is loaded; a plug-in whose dependency never loads is skipped.
        /// </summary>
        public static void LoadPlugins(GameObject manager, params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    bool ready = type.GetCustomAttributes<BepInDependency>()
                        .All(d => d.Flags != BepInDependency.DependencyFlags.HardDependency || Plugins.ContainsKey(d.DependencyGUID));
                    if (!ready) continue;
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    Plugins[info.GUID] = (BaseUnityPlugin)manager.AddComponent(type);
                    pending.Remove(type);
                    progress = true;
                }
            }
            foreach (Type type in pending) Log.LogError($"Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}]: a hard dependency is missing");
        }
    }
}
