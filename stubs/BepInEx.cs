// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Logger, and a ManualLogSource that writes each line to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = MinimumVersion; }
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // Without a BepInPlugin attribute, this stub names the log after the class, whereas
            // BepInEx 5 throws.
            Logger = new Logging.ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>Raised for every line, so a host or test can read the log.</summary>
        public static event Action<string, string> LineWritten;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            // Lines go straight to the console here, whereas BepInEx hands each line to its log
            // listeners.
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
            LineWritten?.Invoke(level.Trim(), Convert.ToString(data));
        }
    }
}
