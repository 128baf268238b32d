// Stand-in for the mod loader (BepInEx): the plug-in's base class, its logger and its attribute.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; } = new();
    }

    public class ManualLogSource
    {
        public void LogError(object data) => Console.WriteLine("[Error] " + data);
    }
}
