// Stand-in for the BepInEx IL2CPP loader, Il2CppInterop's class injector and the loader's Harmony
// extension: only the members the plug-in calls. The game folder is the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{sourceName}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory("BepInEx");
            File.AppendAllText("BepInEx/LogOutput.log", line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.GetFullPath($"BepInEx/config/{metadata.GUID}.cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        // Puts the component on a new GameObject, as the loader does.
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            if (!ClassInjector.Registered.Contains(typeof(T)))
            {
                throw new InvalidOperationException($"{typeof(T)} is not registered in Il2Cpp.");
            }
            return new UnityEngine.GameObject().AddComponent((T)Activator.CreateInstance(typeof(T), IntPtr.Zero));
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        // The loader's Harmony has UnpatchSelf; Lib.Harmony removes a owner's patches by its id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
