// Stand-in for BepInEx 5's chainloader, written for this project: loads every plugin
// assembly in BepInEx/plugins and adds each BaseUnityPlugin class that carries a
// BepInPlugin attribute to one manager object, as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Sets the paths from the game folder and loads the plugins found there.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly;
                // An assembly of that name that the process has already loaded is used as it is,
                // so its types stay the ones the rest of the process sees.
                try { assembly = Loaded(file) ?? Assembly.LoadFrom(file); }
                catch (Exception e) { Log.LogError($"Could not load {file}: {e.Message}"); continue; }

                foreach (var type in assembly.GetTypes().Where(IsPlugin))
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try { Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type)); }
                    catch (Exception e) { Log.LogError($"Error loading [{meta.Name}]: {e}"); }
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static Assembly Loaded(string file)
        {
            var name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        }

        private static bool IsPlugin(Type type) =>
            !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type)
            && Attribute.IsDefined(type, typeof(BepInPlugin));
    }
}
