// Stands in for the BepInEx loader: the plug-in attribute and base class, paths, the loaded
// plug-in list and logging, written from what the plug-in and the host call. It is not the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder, which the host names.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plug-in as the loader does: on an object kept for the session, where its Awake runs.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var plugin = new GameObject("BepInEx_Manager").AddComponent<T>();
            MarkLoaded(typeof(T).GetCustomAttribute<BepInPlugin>().GUID);
            return plugin;
        }

        /// <summary>Records a plug-in as loaded, also one that this host does not have.</summary>
        public static void MarkLoaded(string guid) => PluginInfos[guid] = new PluginInfo();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The loader ships its own Harmony build, which has UnpatchSelf; no registry serves it, and the
    /// served Lib.Harmony lacks it, so this hands on to Lib.Harmony's UnpatchAll for this id.
    /// </summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
