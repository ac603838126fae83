// Stand-in for the mod loader's plug-in loading (BepInEx.Bootstrap.Chainloader). The example host
// calls LoadPlugin with the plug-in's type: each plug-in gets a GameObject named
// after it and is added to it as a component, which makes the engine stand-in send Awake at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads one plug-in type; a GUID that is already loaded returns the loaded instance.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
                throw new ArgumentException(pluginType.FullName + " is not a BaseUnityPlugin with [BepInPlugin].", nameof(pluginType));
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded))
            {
                Log.LogWarning("Plugin " + metadata.GUID + " is already loaded.");
                return loaded.Instance;
            }

            Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            try
            {
                var host = new GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                info.Instance = (BaseUnityPlugin)host.AddComponent(pluginType);
                return info.Instance;
            }
            catch
            {
                PluginInfos.Remove(metadata.GUID);
                throw;
            }
        }
    }
}
