// Stand-in for the BepInEx 5 mod loader (BepInEx): the plugin attribute, the plugin base class, paths, logging
// and the .cfg settings file, written from what the plugin calls. The loader itself is not rebuilt.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The game's folder, which holds BepInEx/; the host sets it.
        /// </summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}
