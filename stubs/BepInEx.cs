// Stand-in for BepInEx, the mod loader that hosts the plugin: plugins and their attributes, the
// Chainloader that loads them, config entries kept in memory, and logs printed to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    // Only orders the loading, which the host of the stand-in does by hand.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the plugins in the order given, each on a game object of its own, as BepInEx does
        // at the game's start.
        public static void Start(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var info = PluginInfos[metadata.GUID] = new PluginInfo();
                info.Instance = (BaseUnityPlugin) new GameObject(metadata.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new ConfigEntry<T> { Value = defaultValue };
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning: {sourceName}] {data}");
    }
}
