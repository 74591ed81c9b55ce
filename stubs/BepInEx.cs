// Stand-in for the mod loader BepInEx, which is not served as a package: the plug-in attributes, the
// base plug-in with its Logger and Config, the config file (read back from "[Section]" and
// "Key = Value" lines, missing entries written with their description) and a console log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    /// <summary>
    /// Version is accepted but dropped here; BepInEx's attribute keeps it as a Version property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    public string GUID { get; }
    public string Name { get; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute
  {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    /// The loader starts a plug-in after those it depends on; here the host loads them in that order.
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
  }

  public static class Paths
  {
    /// The loader's config folder: BepInEx/config under the game's folder, here the working folder.
    public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Configuration
{
  public sealed class ConfigFile
  {
    private sealed class Line { public string Section, Key, Value, Description; }
    private readonly List<Line> lines = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
      ConfigFilePath = configPath;
      if (File.Exists(configPath))
      {
        string section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
          var text = raw.Trim();
          if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2).Trim();
          else if (!text.StartsWith("#") && text.Contains("="))
          {
            int eq = text.IndexOf('=');
            lines.Add(new Line { Section = section, Key = text.Substring(0, eq).Trim(), Value = text.Substring(eq + 1).Trim() });
          }
        }
      }
      else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Each call builds a new entry, so binding the same section and key twice gives two entries
    /// whose values are not linked. BepInEx instead hands back the entry already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
      var line = lines.FirstOrDefault(l => l.Section == section && l.Key == key);
      if (line == null)
      {
        lines.Add(new Line { Section = section, Key = key, Value = Text(defaultValue), Description = configDescription.Description });
        Save();
      }
      else
      {
        line.Description = configDescription.Description;
        try { entry.Value = (T)Convert.ChangeType(line.Value, typeof(T), CultureInfo.InvariantCulture); }
        catch (FormatException) { line.Value = Text(defaultValue); Save(); }
      }
      return entry;
    }

    private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    private void Save()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      var text = new List<string>();
      foreach (var section in lines.Select(l => l.Section).Distinct())
      {
        text.Add("[" + section + "]");
        foreach (var line in lines.Where(l => l.Section == section))
        {
          text.Add("");
          if (line.Description != null) text.Add("## " + line.Description);
          text.Add(line.Key + " = " + line.Value);
        }
        text.Add("");
      }
      File.WriteAllLines(ConfigFilePath, text);
    }
  }

  public sealed class ConfigEntry<T>
  {
    private T value;
    internal ConfigEntry(ConfigDescription description) => Description = description;
    public ConfigDescription Description { get; }

    /// <summary>
    /// Setting Value here neither raises SettingChanged nor writes the file. BepInEx saves the
    /// config on each change by default.
    /// </summary>
    public T Value
    {
      get => value;
      set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
  }

  public sealed class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
  }

  /// Keeps a value within MinValue..MaxValue.
  public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) =>
      MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
  }
}

namespace BepInEx.Logging
{
  /// Writes each message as one line on the console, tagged with its level and source.
  public sealed class ManualLogSource
  {
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) =>
      Console.WriteLine($"[{level,-7}:{SourceName,10}] " + Convert.ToString(data, CultureInfo.InvariantCulture).Replace(Environment.NewLine, " ").Replace('\n', ' '));
  }
}
