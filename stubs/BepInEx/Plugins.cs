// Replacement for BepInEx's plug-in loading, written from its callers in this project: the
// plug-in attribute and base class, the paths, and the Chainloader that loads plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // The host points BepInEx at a game folder.
        public static void SetGameFolder(string folder)
        {
            string root = Path.Combine(Path.GetFullPath(folder), "BepInEx");
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's loading: the plug-in classes of the given assemblies and of every DLL under
        // Paths.PluginPath, each a component on a new GameObject. A GUID already loaded is skipped.
        public static void Load(params Assembly[] assemblies)
        {
            var files = Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : new string[0];
            foreach (var assembly in assemblies.Concat(files.Select(LoadFile)).Where(a => a != null))
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    var info = new PluginInfo { Metadata = metadata };
                    PluginInfos[metadata.GUID] = info;
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                }
            }
        }

        // A file that is no assembly is passed over, as BepInEx does.
        private static Assembly LoadFile(string path)
        {
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }
    }
}
