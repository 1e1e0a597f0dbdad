/*
 * Unit tests pin the plug-in's rules without a running game. They cover which tab mode a station
 * gets; which group a recipe, food, mead or prep item falls in; how weapons sort; how the tab
 * selection toggles and restores from a bit set; how recipe and catalog filters match; which
 * catalog tab an item takes; and how translations fall back. One test patches the resource lookup
 * with Harmony to feed the translation loader a bad line, and unpatches in a finally block.
 */
using System;
using CraftingTabs;
using CraftingTabs.Search;
using UnityEngine;
using Xunit;

namespace Tests;

public class CategoryRules {
  /// <summary>
  /// A station string may carry a (Clone) suffix and a second word. The value -1 marks stations
  /// without tabs.
  /// </summary>
  [Theory]
  [InlineData("forge_ext_upgradestation", -1)]
  [InlineData("piece_dvergrforge", -1)]
  [InlineData("piece_artisanstation", -1)]
  [InlineData("piece_stonecutter", 4)]
  [InlineData("piece_MeadCauldron $piece_meadcauldron", 2)]
  [InlineData("piece_preptable", 3)]
  [InlineData("piece_cauldron(Clone) $piece_cauldron", 1)]
  [InlineData("forge", 0)]
  public void StationModeTellsTheStationsApart(string station, int mode) => Assert.Equal(mode, Categories.StationMode(station));

  /// <summary>
  /// The group numbers line up with the workbench tabs in JobTests, 1 Weapons through 5 Misc. So
  /// the same axe is a weapon at the black forge but a tool at the forge, and the build-flagged
  /// cultivator is a tool.
  /// </summary>
  [Theory]
  [InlineData("MeatPlatterUncooked", "Material", "None", false, "blackforge(Clone)", 5)]
  [InlineData("KnifeButcher", "OneHandedWeapon", "Knives", false, "piece_workbench", 3)]
  [InlineData("Tankard(Clone)", "Misc", "None", false, "piece_workbench", 5)]
  [InlineData("AxeBlackMetal", "OneHandedWeapon", "Axes", false, "blackforge", 1)]
  [InlineData("AxeBronze", "OneHandedWeapon", "Axes", false, "forge", 3)]
  [InlineData("BattleaxeCrystal", "TwoHandedWeapon", "None", false, "forge", 1)]
  [InlineData("Catapult_ammo", "AmmoNonEquipable", "None", false, "piece_workbench", 4)]
  [InlineData("PickaxeBronze", "TwoHandedWeapon", "Pickaxes", false, "forge", 3)]
  [InlineData("Cultivator", "Misc", "None", true, "forge", 3)]
  [InlineData("CapeDeerHide", "Shoulder", "None", false, "piece_workbench", 2)]
  [InlineData("AtgeirBronze", "Attach_Atgeir", "Polearms", false, "forge", 1)]
  [InlineData("Torch", "Torch", "None", false, "piece_workbench", 5)]
  public void ClassifyPutsEachRecipeInOneGroup(string prefab, string type, string skill, bool build, string station, int group) =>
    Assert.Equal(group, Categories.Classify(prefab, type, skill, build, station));

  /// <summary>
  /// The strongest stat gives 0 health, 1 stamina or 2 eitr, one below the cauldron's tabs. A near
  /// tie such as 23 against 23.0005 gives 3, neutral, and no stats at all give -1.
  /// </summary>
  [Theory]
  [InlineData(25f, 12f, 75f, 2)]
  [InlineData(0f, 0f, 0f, -1)]
  [InlineData(23f, 23.0005f, 0f, 3)]
  [InlineData(80f, 26f, 0f, 0)]
  [InlineData(15f, 45f, 0f, 1)]
  public void FoodGroupsByItsStrongestStat(float health, float stamina, float eitr, int group) => Assert.Equal(group, Categories.Food(health, stamina, eitr));

  /// <summary>
  /// The mead groups are 0 restoration, 1 resistance and 2 effects, and a (Clone) suffix is
  /// allowed.
  /// </summary>
  [Theory]
  [InlineData("BarleyWine(Clone)", 1)]
  [InlineData("MeadHealthMajor", 0)]
  [InlineData("MeadTasty", 2)]
  public void MeadGroupsRestorationResistanceAndEffects(string prefab, int group) => Assert.Equal(group, Categories.Mead(prefab));

  /// <summary>
  /// The prep group does not copy the food group: three items with food 0 land in groups 1, 2 and
  /// 0. FeastMeadows is a feast at 3 while Feaster gets none, and ocean bait takes 4.
  /// </summary>
  [Theory]
  [InlineData("RoastedCrustPieUncooked", 0, 1)]
  [InlineData("OvenPancakeUncooked", 0, 2)]
  [InlineData("FishingBaitOcean", -1, 4)]
  [InlineData("FeastMeadows", 3, 3)]
  [InlineData("Feaster", 3, -1)]
  [InlineData("MeatPlatterUncooked", 0, 0)]
  [InlineData("BoarJerky", -1, -1)]
  public void PrepGroupsFeastsBaitsAndFood(string prefab, int food, int group) => Assert.Equal(group, Categories.Prep(prefab, food));

  /// <summary>
  /// Shields sort at 10, behind the weapons, and an unknown type and skill sort last at 20.
  /// </summary>
  [Theory]
  [InlineData("Shield", "Blocking", 10)]
  [InlineData("OneHandedWeapon", "Knives", 1)]
  [InlineData("TwoHandedWeapon", "BloodMagic", 12)]
  [InlineData("Torch", "None", 20)]
  public void WeaponOrderPutsShieldsAfterWeaponsAndUnknownsLast(string type, string skill, int order) => Assert.Equal(order, Categories.WeaponOrder(type, skill));
}

public class CategorySelectionRules {
  [Fact]
  public void ClickTogglesGroupsAndAFullSetIsAll() {
    var selection = new CategorySelection();
    Assert.True(selection.All && selection.Contains(0));
    selection.Click(1, true, 4);
    selection.Click(3, true, 4);
    Assert.True(selection.Contains(1) && selection.Contains(3) && !selection.Contains(2) && !selection.Contains(0));
    selection.Click(3, true, 4);
    Assert.False(selection.Contains(3));
    selection.Click(2, false, 4);
    Assert.True(selection.Contains(2) && !selection.Contains(1));
    selection.Click(9, true, 4);
    Assert.True(selection.Contains(2));
    selection.Click(1, true, 4);
    selection.Click(3, true, 4);
    Assert.True(selection.All);
    selection.Click(1, true, 4);
    selection.Click(0, true, 4);
    Assert.True(selection.All);
    selection.Click(1, true, 4);
    selection.Click(1, true, 1);
    Assert.True(selection.All);
  }

  [Fact]
  public void RestoreDropsBitsPastTheTabsAndCollapsesAFullSet() {
    var selection = new CategorySelection();
    selection.Restore(0b1010, 4);
    Assert.Equal(0b010, selection.Snapshot);
    selection.Restore(0b0111, 4);
    Assert.True(selection.All);
    Assert.False(selection.Contains(-1));
  }
}

public class SearchQueryRules {
  [Fact]
  public void EveryWordMustOccurInAnyOrderIgnoringCaseWidthAndTags() {
    // The full-width letters, the markup tags and ё against Е show that width, tags and those dots
    // are all ignored. A word found only inside a tag never matches.
    var query = new SearchQuery("sword ＢＲＯＮＺＥ");
    Assert.True(query.Matches("<color=yellow>Bronze</color> sword"));
    Assert.False(query.Matches("Bronze axe"));
    Assert.True(new SearchQuery("ёлка").Matches("ЕЛКА"));
    Assert.False(new SearchQuery("color").Matches("<color=red>Club</color>"));
  }

  [Fact]
  public void ABlankQueryMatchesEverything() {
    // Whitespace alone makes an empty query, which matches even a null text.
    var query = new SearchQuery(" \t ");
    Assert.True(query.IsEmpty);
    Assert.True(query.Matches(null));
  }
}

public class CatalogRuleTests {
  [Fact]
  public void IdentityKeepsFieldSplitsApart() {
    Assert.NotEqual(CatalogRules.Identity("a b", "c", "Misc", "1"), CatalogRules.Identity("a", "b c", "Misc", "1"));
    Assert.Equal(CatalogRules.Identity("a", "b", "Misc", "1"), CatalogRules.Identity("a", "b", "Misc", "1"));
  }

  [Fact]
  public void MatchesWantsEveryTermInTheNameOrThePrefab() {
    // Every term must occur in the name or the prefab, ignoring case. The word wood occurs in
    // neither, and a blank filter matches anything.
    Assert.True(CatalogRules.Matches("Bronze arrow", "ArrowBronze", "ARROW bronze"));
    Assert.False(CatalogRules.Matches("Bronze arrow", "ArrowBronze", "arrow wood"));
    Assert.True(CatalogRules.Matches("Bronze arrow", "ArrowBronze", "  "));
  }

  /// <summary>
  /// A missing name wins over the type, so an unnamed Club takes tab 10. Otherwise trophies take 8,
  /// consumables 6 with health and 5 without, weapons 1, helmets 2, ammo 3, build tools 4,
  /// materials 7 and misc 9.
  /// </summary>
  [Theory]
  [InlineData("Club", "OneHandedWeapon", false, 0f, true, 10)]
  [InlineData("TrophyBoar", "Trophy", false, 0f, false, 8)]
  [InlineData("MeadTasty", "Consumable", false, 10f, false, 6)]
  [InlineData("Raspberry", "Consumable", false, 0f, false, 5)]
  [InlineData("Club", "OneHandedWeapon", false, 0f, false, 1)]
  [InlineData("HelmetBronze", "Helmet", false, 0f, false, 2)]
  [InlineData("ArrowWood", "Ammo", false, 0f, false, 3)]
  [InlineData("Hammer", "Tool", true, 0f, false, 4)]
  [InlineData("Wood", "Material", false, 0f, false, 7)]
  [InlineData("Tankard", "Misc", false, 0f, false, 9)]
  public void CategoryPutsEachItemUnderOneTab(string prefab, string type, bool build, float health, bool unnamed, int tab) =>
    Assert.Equal(tab, CatalogRules.Category(prefab, type, "None", build, health, 0f, 0f, unnamed));
}

public class TranslationRules {
  [Fact]
  public void EveryKeyHasAnEnglishValueAndAnUnknownKeyThrows() {
    foreach (var key in TranslationData.Keys) Assert.NotNull(TranslationData.Get("English", key));
    Assert.Equal("Weapons", TranslationData.Get("English", "weapons"));
    Assert.Throws<ArgumentException>(() => TranslationData.Get("English", "nothing"));
  }

  [Fact]
  public void AnUnknownLanguageAndAnEmptyValueFallBackToEnglish() {
    // Rows is shared static state, so the Testish row copied from English is removed again in
    // finally. Language names match without regard to case, an empty value falls back to English,
    // and an unknown or null language reads English.
    var values = (string[])TranslationData.Rows["English"].Clone();
    values[Array.IndexOf(TranslationData.Keys, "all")] = "Alle";
    values[Array.IndexOf(TranslationData.Keys, "misc")] = "";
    TranslationData.Rows["Testish"] = values;
    try {
      Assert.Equal("Alle", TranslationData.Get("testish", "all"));
      Assert.Equal("Misc", TranslationData.Get("Testish", "misc"));
      Assert.Equal("All", TranslationData.Get("Klingon", "all"));
      Assert.Equal("All", TranslationData.Get(null, "all"));
    } finally { TranslationData.Rows.Remove("Testish"); }
  }

  /// <summary>Load reads only the embedded file, so the test hands it a line of the wrong length in its place.</summary>
  [Fact]
  public void ALineOfTheWrongLengthThrows() {
    var harmony = new HarmonyLib.Harmony("tests.translations");
    // GetType on the Assembly object gives its runtime class, so Harmony patches that class's
    // GetManifestResourceStream(string) rather than the abstract base method.
    var lookup = HarmonyLib.AccessTools.Method(typeof(TranslationData).Assembly.GetType(), "GetManifestResourceStream", new[] { typeof(string) });
    harmony.Patch(lookup, new HarmonyLib.HarmonyMethod(typeof(TranslationRules), nameof(ShortLine)));
    try {
      // Load is private and static and is invoked through reflection, which wraps its
      // InvalidDataException in a TargetInvocationException. The message names the bad line's
      // first field.
      var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => typeof(TranslationData).GetMethod("Load", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null));
      Assert.Equal("Invalid translation: Short", Assert.IsType<System.IO.InvalidDataException>(error.InnerException).Message);
    } finally { harmony.UnpatchAll(harmony.Id); }
  }
  /// <summary>
  /// This is a Harmony prefix, and its parameter name matches the patched method's name parameter.
  /// Returning true lets the real lookup run for any other resource. Returning false skips the
  /// lookup, with __result set to a stream holding one three-field line.
  /// </summary>
  static bool ShortLine(string name, ref System.IO.Stream __result) {
    if (name != "CraftingTabs.Translations.txt") return true;
    __result = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("Short|All|Weapons\n"));
    return false;
  }

  [Fact]
  public void LocFormatsOnlyWhenGivenArguments() {
    Engine.Frame();
    // Given arguments, Loc.Get fills the placeholders of the English added text. Without them, the
    // text comes back with {0} and {1} intact.
    Assert.Equal("Added Bronze sword x3", Loc.Get("added", "Bronze sword", 3));
    Assert.Equal("Added {0} x{1}", Loc.Get("added"));
  }
}
