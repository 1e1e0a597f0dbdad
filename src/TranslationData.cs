/*
 * Loads an embedded table of UI strings, one language per line, and looks up a string by language
 * and key, falling back to English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace CraftingTabs {
  internal static class TranslationData {
    internal static readonly string[] Keys = (
      "all weapons equipment tools ammo misc health stamina eitr neutral food meads materials trophies dev filter catalog close " +
      "controls empty full added failed restoration resistance effects feasts baits repair_all"
    ).Split(' ');
    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Rows = Load();
    private static Dictionary<string, string[]> Load() {
      var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
      using (Stream stream = typeof(TranslationData).Assembly.GetManifestResourceStream("CraftingTabs.Translations.txt"))
      using (var reader = new StreamReader(stream, Encoding.UTF8, true)) {
        string line;
        while ((line = reader.ReadLine()) != null) {
          if (string.IsNullOrWhiteSpace(line)) continue;
          string[] parts = line.Split('|');
          // Each line must hold a language name plus one pipe-separated cell per key, in Keys
          // order; otherwise loading throws.
          if (parts.Length != Keys.Length + 1) throw new InvalidDataException("Invalid translation: " + parts[0]);
          var values = new string[Keys.Length];
          Array.Copy(parts, 1, values, 0, values.Length);
          // Language names match case-insensitively, and a repeated name makes Add throw.
          result.Add(parts[0], values);
        }
      }
      return result;
    }
    internal static string Get(string language, string key) {
      int index = Array.IndexOf(Keys, key);
      if (index < 0) throw new ArgumentException("Unknown localization key: " + key);
      string[] values;
      // A null or unknown language uses the English row, and an empty cell falls back to the
      // English cell.
      if (!Rows.TryGetValue(language ?? "English", out values)) values = Rows["English"];
      return !string.IsNullOrEmpty(values[index]) ? values[index] : Rows["English"][index];
    }
  }
}
