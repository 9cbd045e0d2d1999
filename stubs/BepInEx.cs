// Stand-in for the BepInEx mod loader: the plug-in attributes, the base class with its config file and
// logger. The config file is BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped in this stub; BepInEx keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here, so no dependency is checked; BepInEx records it and loads the
        /// plug-in only after that dependency.
        /// </summary>
        public BepInDependency(string dependencyGuid) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A section runs from its [Section] line to the next one, or to the end of the file.
            int start = _lines.FindIndex(l => l.Trim() == "[" + section + "]"), end = start + 1;
            while (start >= 0 && end < _lines.Count && !_lines[end].TrimStart().StartsWith("[")) end++;
            for (int i = start + 1; start >= 0 && i < end; i++)
            {
                string[] pair = _lines[i].Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            // A missing key is written with its default, so the file lists every setting for a user to edit.
            var added = new List<string> { "# " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" };
            if (start < 0) added.InsertRange(0, new[] { "[" + section + "]", "" });
            _lines.InsertRange(start < 0 ? _lines.Count : end, added);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Read-only here; in BepInEx a ConfigEntry's Value can be set, which by default also saves
        /// the file.
        /// </summary>
        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + " : " + _sourceName + "] " + data);
    }
}
