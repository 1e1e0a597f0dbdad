/*
 * Sorts catalog entries into numbered groups from prefab name, item type, skill, station and stat
 * values, and tracks which groups the user has picked. CatalogRules.Category and the station-aware
 * Categories.Classify both apply ordered rules where the first match wins, so moving a check
 * changes results. CategorySelection keeps the picked groups in one bit mask that clicks, saves
 * and membership tests share, with index 0 standing for every group at once.
 */
namespace CraftingTabs {
internal static class CatalogRules {
  internal static string Identity(string name, string description, string type, string icon) {
    // The unit separator keeps field boundaries distinct: with a space join, "a b" plus "c" and
    // "a" plus "b c" would give the same key.
    return string.Join("\u001f", new[] { name, description, type, icon });
  }

  internal static bool Matches(string name, string prefab, string query) {
    // Every space-separated term must appear, ignoring case, in either the name or the prefab; an
    // empty or all-space query has no terms and so matches everything.
    foreach (var term in query.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)) if (name.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) < 0 && prefab.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) < 0) return false;
    return true;
  }

  internal static int Category(string prefab, string type, string skill, bool build, float health, float stamina, float eitr, bool unnamed) {
    var p = prefab.ToLowerInvariant();
    // Unnamed or test-looking prefabs return 10 before any other rule is tried.
    if (unnamed || p.Contains("_test") || p.StartsWith("test") || p.Contains("cheat") || p.StartsWith("dev")) return 10;
    if (type == "Trophy") return 8;
    if (p.StartsWith("mead") || p.StartsWith("barleywine")) return 6;
    if (health > 0f || stamina > 0f || eitr > 0f || type == "Consumable") return 5;
    // With an empty station every station test in Classify fails, so only prefab, type, skill and
    // the build flag decide; results 3 and 4 then trade places below.
    int c = Categories.Classify(prefab, type, skill, build, "");
    if (c == 1) return 1;
    if (c == 2) return 2;
    if (c == 3) return 4;
    if (c == 4) return 3;
    // Entries no rule caught get 7 when typed Material, otherwise 9.
    return type == "Material" ? 7 : 9;
  }
}

internal sealed class CategorySelection {
  int mask;
  internal int Snapshot { get { return mask; } }
  /// <summary>
  /// Bit i-1 stands for index i, so with count 4 the full mask is 7 (indices 1 to 3); higher bits
  /// are dropped, and a fully set mask collapses to 0, the all state.
  /// </summary>
  internal void Restore(int saved, int count) { int all = (1 << count - 1) - 1; mask = saved & all; if (mask == all) Reset(); }
  internal bool All { get { return mask == 0; } }
  internal void Reset() { mask = 0; }
  /// <summary>
  /// Index 0 counts as selected only while no single group is; negative indices never are.
  /// </summary>
  internal bool Contains(int index) { return index == 0 ? All : index > 0 && (mask & 1 << index - 1) != 0; }
  internal void Click(int index, bool shift, int count) {
    // Index 0, a negative index, or a list holding only the all entry clears the selection;
    // indices past the end are ignored.
    if (index <= 0 || count <= 1) { Reset(); return; }
    if (index >= count) return;
    int bit = 1 << index - 1;
    // Shift toggles the group in or out, a plain click selects it alone; toggling index 3 on with
    // count 4 and mask 3 gives 7, which resets to the all state.
    mask = shift ? mask ^ bit : bit;
    if (mask == (1 << count - 1) - 1) Reset();
  }
}

public static class Categories {
  public static int StationMode(string station) {
    var s = station.ToLowerInvariant();
    // These station names return -1 before any other check.
    if (s.Contains("upgradestation") || s.Contains("dvergrforge")) return -1;
    if (s.Contains("artisan")) return -1;
    if (s.Contains("stonecutter")) return 4;
    // Tested before the plain cauldron rule because "meadcauldron" also contains "cauldron".
    if (s.Contains("meadcauldron")) return 2;
    if (s.Contains("preptable")) return 3;
    return s.Contains("cauldron") ? 1 : 0;
  }

  public static int Food(float health, float stamina, float eitr) {
    // Any eitr wins; otherwise health and stamina within 0.001 of each other give 3, so 20 and 20
    // return 3 while 25 and 10 return 0.
    if (eitr > 0f) return 2;
    if (health <= 0f && stamina <= 0f) return -1;
    if (System.Math.Abs(health - stamina) < .001f) return 3;
    return health > stamina ? 0 : 1;
  }

  public static int Mead(string prefab) {
    // Dropping "(Clone)" and spaces lets instance names hit the same exact and prefix rules as
    // prefab names.
    var p = prefab.Replace("(Clone)", "").Trim().ToLowerInvariant();
    if (p == "barleywinebase" || p == "barleywine" || p == "meadbasepoisonresist" || p == "meadpoisonresist" || p == "meadbasefrostresist" || p == "meadfrostresist") return 1;
    if (p.StartsWith("meadbasehealth") || p.StartsWith("meadhealth") || p.StartsWith("meadbasestamina") || p.StartsWith("meadstamina") || p.StartsWith("meadbaseeitr") || p.StartsWith("meadeitr")) return 0;
    return 2;
  }

  public static int Prep(string prefab, int food) {
    var p = prefab.Replace("(Clone)", "").Trim().ToLowerInvariant();
    if (p == "roastedcrustpieuncooked") return 1;
    if (p == "ovenpancakeuncooked") return 2;
    if (p.StartsWith("fishingbait")) return 4;
    if (p.StartsWith("feast") && p != "feaster") return 3;
    // Food values 0 to 2 pass through; -1 and the balanced 3 both become -1.
    return food < 0 || food >= 3 ? -1 : food;
  }

  public static int WeaponOrder(string type, string skill) {
    // Shields get 10 whatever their skill; unlisted skills fall to 20.
    if (type == "Shield") return 10;
    switch (skill) {
      case "Swords": return 0;
      case "Knives": return 1;
      case "Axes": return 2;
      case "Clubs": return 3;
      case "Polearms": return 4;
      case "Spears": return 5;
      case "Bows": return 6;
      case "Crossbows": return 7;
      case "Unarmed": return 8;
      case "ElementalMagic": return 11;
      case "BloodMagic": return 12;
    }
    return 20;
  }

  public static int Classify(string prefab, string type, string skill, bool buildTool, string station) {
    var p = prefab.Replace("(Clone)", "").Trim().ToLowerInvariant();
    var s = station.ToLowerInvariant();
    if ((s.Contains("blackforge") || s.Contains("magetable")) && p.EndsWith("uncooked")) return 5;
    if (p == "scythe" || p == "knifebutcher" || p == "grapplinghook" || p == "shovel" || p == "bomblava" || p == "bombdynamite" || p == "demister" || p == "axestone" || p == "axeflint") return 3;
    if (p.StartsWith("tankard") || p.StartsWith("snowball") || p == "bombsmoke") return 5;
    bool axe = skill == "Axes" || p.StartsWith("axe") || p.StartsWith("battleaxe") || p.StartsWith("thaxe");
    // "blackforge" also contains "forge", so this test must stay ahead of the next, which would
    // otherwise send black forge one-handed axes to 3.
    if (axe && s.Contains("blackforge")) return 1;
    if (axe && type == "OneHandedWeapon" && s.Contains("forge")) return 3;
    if (type == "Ammo" || type == "AmmoNonEquipable") return 4;
    if (type == "Tool" || skill == "Pickaxes" || buildTool) return 3;
    if (type == "Helmet" || type == "Chest" || type == "Legs" || type == "Hands" || type == "Shoulder" || type == "Utility" || type == "Trinket") return 2;
    if (axe || type == "OneHandedWeapon" || type == "TwoHandedWeapon" || type == "TwoHandedWeaponLeft" || type == "Bow" || type == "Shield" || type == "Attach_Atgeir") return 1;
    // Anything no rule matched falls to 5.
    return 5;
  }
}
}
