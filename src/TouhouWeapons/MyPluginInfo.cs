/*
 * Holds constant strings for the plugin's identifier, display name and version.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL;
using ULTRAKILL.Portal;

namespace TouhouWeapons
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "TouhouWeapons";
        public const string PLUGIN_NAME = "My first plugin";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
