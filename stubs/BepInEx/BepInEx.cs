// Stand-in for the BepInEx mod loader's plug-in side: the plug-in attribute, BaseUnityPlugin with
// its Config (BepInEx/config/<GUID>.cfg under the working folder) and Logger, which prints; and
// HarmonyX's UnpatchSelf, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
  public string GUID { get; } public string Name { get; } public Version Version { get; }
  public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
}

public abstract class BaseUnityPlugin : MonoBehaviour {
  protected ConfigFile Config { get; }
  protected ManualLogSource Logger { get; }
  protected BaseUnityPlugin() {
    var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs its BepInPlugin attribute");
    Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
    Logger = new ManualLogSource(info.Name);
  }
}
}

namespace BepInEx.Logging {
public sealed class ManualLogSource {
  readonly string source;
  public ManualLogSource(string sourceName) => source = sourceName;
  /// <summary>
  /// This stub prints straight to the console; BepInEx passes log events to its registered
  /// listeners instead.
  /// </summary>
  void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
  public void LogInfo(object data) => Log("Info", data);
  public void LogError(object data) => Log("Error", data);
}
}

namespace BepInEx.Configuration {
public abstract class AcceptableValueBase { internal abstract object Clamp(object value); internal abstract string Describe(); }
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
  public T MinValue { get; } public T MaxValue { get; }
  /// <summary>
  /// This stub accepts any pair of bounds; BepInEx's constructor throws when minValue is not lower
  /// than maxValue.
  /// </summary>
  public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
  internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  internal override string Describe() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
}

public sealed class ConfigDescription {
  public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
  public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
}

public abstract class ConfigEntryBase {
  public string Section { get; internal set; } public string Key { get; internal set; }
  public ConfigDescription Description { get; internal set; }
  public object DefaultValue { get; internal set; }
  public abstract object BoxedValue { get; set; }
}
public sealed class ConfigEntry<T> : ConfigEntryBase {
  T value;
  /// <summary>
  /// Setting Value here raises no SettingChanged event, unlike BepInEx.
  /// </summary>
  public T Value { get => value; set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
  public override object BoxedValue { get => value; set => Value = (T)value; }
}

/// <summary>Reads the file once; each Bind takes the value found there (or the default) and writes the file back.</summary>
public sealed class ConfigFile {
  readonly string path;
  readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
  readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
  public ConfigFile(string configPath) {
    path = configPath;
    if (!File.Exists(path)) return;
    string section = "";
    foreach (var raw in File.ReadAllLines(path)) {
      var line = raw.Trim();
      if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
      else if (!line.StartsWith("#") && line.Contains("=")) { int at = line.IndexOf('='); read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim(); }
    }
  }
  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
  /// <summary>
  /// Binding the same section and key twice creates a second entry here, which is also saved twice.
  /// BepInEx returns the existing entry instead.
  /// </summary>
  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
    var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription ?? new ConfigDescription("") };
    entry.Value = defaultValue;
    if (read.TryGetValue((section, key), out var text))
      try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
    entries.Add(entry);
    Save();
    return entry;
  }
  static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture).Replace("True", "true").Replace("False", "false");
  void Save() {
    var file = new StringBuilder();
    foreach (var section in entries.GroupBy(e => e.Section)) {
      file.Append('[').Append(section.Key).Append("]\n");
      foreach (var e in section) {
        file.Append("\n## ").Append(e.Description.Description).Append("\n# Setting type: ").Append(e.BoxedValue.GetType().Name)
            .Append("\n# Default value: ").Append(Text(e.DefaultValue)).Append('\n');
        if (e.Description.AcceptableValues != null) file.Append(e.Description.AcceptableValues.Describe()).Append('\n');
        file.Append(e.Key).Append(" = ").Append(Text(e.BoxedValue)).Append('\n');
      }
      file.Append('\n');
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllText(path, file.ToString());
  }
}
}

namespace HarmonyLib {
public static class HarmonyXExtensions {
  /// <summary>HarmonyX's UnpatchSelf: removes every patch this instance's id made.</summary>
  public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}
