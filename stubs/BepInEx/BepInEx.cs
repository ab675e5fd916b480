// Stand-in for the BepInEx plug-in loader's API: the plug-in attribute, the plug-in base class and its logger,
// which writes to the console. The host example plays the loader's part.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        [NonSerialized] Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger => logger ??= new Logging.ManualLogSource(GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // The plug-in only names this namespace in a using line.
    internal static class ConfigurationNamespace { }
}
