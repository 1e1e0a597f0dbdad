using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;

// The stand-ins hold global state (the scene, Harmony's patches), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the example as a player would, in a fresh working folder, on example/world.txt.</summary>
static class Game {
  internal static Host Start(params string[] lines) => StartWith(null, lines);
  /// <summary>With a config file written before the start, as an edited one is read at the next start.</summary>
  internal static Host StartWith(string config, params string[] lines) {
    var folder = Path.Combine(Path.GetTempPath(), "craftingtabs-tests");
    Directory.SetCurrentDirectory(Path.GetTempPath());
    if (Directory.Exists(folder)) Directory.Delete(folder, true);
    Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
    if (config != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "telledex.PerfectCraftTable.cfg"), config);
    Directory.SetCurrentDirectory(folder);
    var host = new Host();
    host.RunFile(Path.Combine(AppContext.BaseDirectory, "world.txt"));
    host.Run(lines);
    return host;
  }
  internal static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + "\n"));
  /// <summary>The world position (x, y) of the first line of a tree.</summary>
  internal static (float x, float y) At(string tree) {
    var match = Regex.Match(tree.Split('\n')[0], @" at ([-\d.]+),([-\d.]+) ");
    return (float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
  }
  internal static string[] Tooltips(string tree) => Regex.Matches(tree, "tooltip=\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();
}
