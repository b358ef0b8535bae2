// Stand-in for the mod loader's plug-in loading: the host loads plug-ins by type and they are listed in PluginInfos.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static BaseUnityPlugin Load(Type pluginType, string rootPath)
        {
            Paths.BepInExRootPath = rootPath;
            return Register(pluginType);
        }

        // Listed before Awake runs, so the plug-in and those it loads after see it.
        public static BaseUnityPlugin Register(Type pluginType)
        {
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(pluginType);
            return info.Instance;
        }
    }
}
