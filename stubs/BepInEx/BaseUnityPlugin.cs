// Stand-in for BepInEx 5's plugin base class and attribute, written for this project.
// As in BepInEx, the constructor reads the plugin's attribute and opens its config file
// (config/GUID.cfg) and log source, so both are there by Awake.
using System;
using System.IO;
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
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
            Info = meta;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
