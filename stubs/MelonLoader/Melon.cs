/*
 * Stand-in for MelonLoader's logger, mod base class and loader. Not MelonLoader: Loader.LoadMod
 * does for one mod assembly what MelonLoader does at game start (reads the preferences file, finds
 * the MelonInfo, creates the mod with its Harmony instance, initialises it and calls it each frame).
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(string txt) { Console.WriteLine("[Msg] " + txt); }

        public static void Error(string txt) { Console.WriteLine("[Error] " + txt); }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    public static class Loader
    {
        public static MelonMod LoadMod(Assembly assembly)
        {
            MelonPreferences.Load();
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Author + "." + info.Name);
            MelonLogger.Msg(info.Name + " v" + info.Version + " by " + info.Author + " loaded.");
            mod.OnInitializeMelon();
            GameObject go = new GameObject("MelonLoader");
            go.AddComponent<MelonUpdater>().Mod = mod;
            return mod;
        }
    }

    /// <summary>
    /// Calls the mod's per-frame callback from Unity's frame.
    /// </summary>
    public class MelonUpdater : MonoBehaviour
    {
        internal MelonMod Mod;

        void Update()
        {
            Mod.OnUpdate();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get { return Path.Combine(Environment.CurrentDirectory, "UserData"); } }
    }
}
