// Stand-in for BepInEx: the plug-in attributes, the plug-in base class, its logger and the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set up before Awake runs, from the plug-in's own attribute.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Finds the [BepInPlugin] classes in the DLL and adds each to a GameObject of its own. Each call loads a
        // fresh copy of the DLL, as a new start of the game does.
        public static List<BaseUnityPlugin> LoadPlugins(string path)
        {
            // Harmony finds a patch method by its module's id, so each copy is given an id of its own.
            byte[] image = File.ReadAllBytes(path);
            using (var reader = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = reader.GetMetadataReader();
                byte[] id = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
                Guid.NewGuid().TryWriteBytes(image.AsSpan(image.AsSpan().IndexOf(id), 16));
            }
            Assembly assembly = new AssemblyLoadContext(path).LoadFromStream(new MemoryStream(image));
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                    plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
