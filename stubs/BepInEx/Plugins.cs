// Stand-in for the mod loader (BepInEx): plugin attributes, the plugin base class and loading plugins.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        // Set by the loader from the game's folder; the working folder until then.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Done here, not in Awake, so a plugin's own Awake already has both.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace StandIn
{
    using BepInEx;
    using BepInEx.Bootstrap;

    // What the loader does at game start, for the example and the tests.
    public static class Loader
    {
        public static void Load(string dir, bool menu, params Assembly[] plugins)
        {
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            // A game start begins with no plugins and an empty menu, even when a test loads twice.
            Chainloader.PluginInfos.Clear();
            ModMenu.MenuApi.Rows.Clear();
            var types = plugins.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Where(t => t != typeof(ModMenu.MenuPlugin)).ToList();
            // The menu goes first, so a plugin's soft dependency on it is there in its Awake.
            if (menu) types.Insert(0, typeof(ModMenu.MenuPlugin));
            foreach (var type in types)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo();
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                // One plugin failing to start leaves the others loaded, as the loader does.
                try { go.AddComponent(type); }
                catch (Exception e) { new ManualLogSource("BepInEx").LogError($"{meta.Name} failed to load: {e}"); }
            }
        }
    }
}
