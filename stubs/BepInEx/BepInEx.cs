/*
 * Stand-in for BepInEx 5, the mod loader; it logs to the console.
 */
using System;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped in this stub; BepInEx keeps all three as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name); }
        protected Logging.ManualLogSource Logger { get; private set; }
    }

    public static class Paths { public static string GameRootPath { get { return Environment.CurrentDirectory; } } }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + sourceName + "] " + data); }
    }
}
