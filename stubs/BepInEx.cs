// Stand-in for BepInEx 6 (IL2CPP), HarmonyX's additions to Harmony and Il2CppInterop: just what the plug-in calls,
// in plain .NET. Lib.Harmony does the real patching.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID => guid;
        public string Name => name;
        public string Version => version;
    }

    public static class Paths
    {
        public static string ProcessName => Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        public static string ConfigPath => Path.GetFullPath("BepInEx/config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to standard output as BepInEx's console does.</summary>
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { public T Value; }

    /// <summary>Reads `Key = value` lines under `[Section]` headers; a setting that is not in the file keeps its default.</summary>
    public class ConfigFile(string path)
    {
        private readonly string[] _lines = File.Exists(path) ? File.ReadAllLines(path) : [];

        /// <summary>
        /// Unlike BepInEx, this stub never writes the cfg back with defaults, ignores the
        /// description, and parses the value again on every call.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (var line in _lines)
            {
                var text = line.Trim();
                if (text.StartsWith('[')) current = text.Trim('[', ']');
                else if (current == section && text.Split('=', 2) is [var k, var v] && k.Trim() == key)
                    return new() { Value = (T)Convert.ChangeType(v.Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }
            return new() { Value = defaultValue };
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The components that plug-ins added; the server's frame loop calls their Update.</summary>
        public static readonly List<MonoBehaviour> Components = [];

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new(info.Name);
            Config = new(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public abstract void Load();

        public virtual bool Unload() => false;

        public T AddComponent<T>() where T : MonoBehaviour
        {
            // Unlike BepInEx, which registers the type with IL2CPP and attaches it to a
            // GameObject, this only constructs and lists it.
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Components.Add(component);
            return component;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}
