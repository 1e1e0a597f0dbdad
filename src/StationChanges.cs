/*
 * Moves a few recipes to other crafting stations and reorders part of the recipe list shown at a
 * station. MoveRecipes runs after ObjectDB loads or copies its data and before the player's
 * available recipes are gathered. It records each recipe's first station in a shared map, which
 * Restore uses to undo the moves. A postfix on UpdateRecipeList reorders category-1 rows in place,
 * sorting craftable and unavailable rows separately.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftingTabs {
  internal static class StationChanges {
    /// <summary>
    /// Maps each moved recipe to the station it had before its first move. Later runs never
    /// overwrite an entry, so Restore returns the original station.
    /// </summary>
    private static readonly Dictionary<Recipe, CraftingStation> moved = new Dictionary<Recipe, CraftingStation>();

    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    private class Recipes { private static void Prefix() { MoveRecipes(); } }
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private class Database { private static void Postfix() { MoveRecipes(); } }
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private class DatabaseCopy { private static void Postfix() { MoveRecipes(); } }
    internal static void MoveRecipes() {
      ObjectDB db = ObjectDB.instance; if (!db) return;
      CraftingStation cauldron = null, artisan = null;
      // Stations are found from the recipes that already use them; if several match, the last one
      // wins.
      foreach (Recipe r in db.m_recipes) {
        if (!r || !r.m_craftingStation) continue;
        CraftingStation s = r.m_craftingStation;
        if (Categories.StationMode(s.name) == 1) cauldron = s;
        if (s.name.ToLowerInvariant().Contains("artisanstation")) artisan = s;
      }
      foreach (Recipe r in db.m_recipes) {
        if (!r || !r.m_item) continue;
        CraftingStation target = null;
        string result = r.m_item.name;
        if (result == "OatMilk" && cauldron) target = cauldron;
        if (artisan) {
          if (result == "BombSiege" || result == "Catapult_ammo")
            if (r.m_craftingStation && r.m_craftingStation.name.ToLowerInvariant().Contains("workbench")) target = artisan;
        }
        // Recipes already at their target are skipped, which makes repeated calls harmless.
        if (!target || r.m_craftingStation == target) continue;
        if (!moved.ContainsKey(r)) moved.Add(r, r.m_craftingStation);
        r.m_craftingStation = target;
      }
    }
    internal static void Restore() {
      // Destroyed recipes are skipped, and the map is cleared either way.
      foreach (KeyValuePair<Recipe, CraftingStation> entry in moved)
        if (entry.Key) entry.Key.m_craftingStation = entry.Value;
      moved.Clear();
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    private class DisplayOrder {
      private static void Postfix(InventoryGui __instance) { SortDisplayed(__instance); }
    }
    private sealed class WeaponRow {
      internal object Pair;
      internal RectTransform Element;
      internal int ClassOrder;
      internal string Name;
      internal int OriginalIndex;
    }
    private static void SortDisplayed(InventoryGui gui) {
      if (Plugin.StationMode() != 0 || Localization.instance == null) return;
      IList pairs = Plugin.Field<IList>(gui, "m_availableRecipes");
      if (pairs.Count < 2) return;
      Type type = pairs[0].GetType();
      var getRecipe = AccessTools.Property(type, "Recipe");
      var getElement = AccessTools.Property(type, "InterfaceElement");
      var getCanCraft = AccessTools.Property(type, "CanCraft");
      if (getRecipe == null || getElement == null || getCanCraft == null) return;
      string stationPrefab = Player.m_localPlayer.GetCurrentCraftingStation().name;
      var craftable = new List<WeaponRow>();
      var unavailable = new List<WeaponRow>();
      for (int i = 0; i < pairs.Count; i++) {
        object pair = pairs[i];
        Recipe r = (Recipe)getRecipe.GetValue(pair, null);
        if (!r || !r.m_item) continue;
        ItemDrop.ItemData.SharedData item = r.m_item.m_itemData.m_shared;
        string itemType = item.m_itemType.ToString();
        string skill = item.m_skillType.ToString();
        // Only rows that Categories.Classify puts in category 1 take part; every other row keeps
        // its position.
        if (Categories.Classify(r.m_item.name, itemType, skill, item.m_buildPieces != null, stationPrefab) != 1) continue;
        GameObject gameObject = (GameObject)getElement.GetValue(pair, null);
        // If any element is missing or is not a RectTransform, the whole sort is abandoned and the
        // list is left untouched.
        if (!gameObject || !(gameObject.transform is RectTransform)) return;
        var row = new WeaponRow {
          Pair = pair,
          Element = (RectTransform)gameObject.transform,
          ClassOrder = Categories.WeaponOrder(itemType, skill),
          Name = Localization.instance.Localize(item.m_name),
          OriginalIndex = i
        };
        (((bool)getCanCraft.GetValue(pair, null)) ? craftable : unavailable).Add(row);
      }
      float spacing = Plugin.Field<float>(gui, "m_recipeListSpace");
      SortWeaponRows(pairs, craftable, spacing);
      SortWeaponRows(pairs, unavailable, spacing);
    }
    private static void SortWeaponRows(IList pairs, List<WeaponRow> rows, float spacing) {
      if (rows.Count < 2) return;
      // Slot indexes are captured before sorting. They are ascending because rows were added in
      // list order, and the sorted rows are dealt back into exactly these slots.
      var originalIndexes = rows.ConvertAll(delegate(WeaponRow row) { return row.OriginalIndex; });
      // List.Sort is not stable, so the original index breaks ties after weapon order and the
      // culture-aware, case-insensitive name.
      rows.Sort(delegate(WeaponRow a, WeaponRow b) {
        int diff = a.ClassOrder.CompareTo(b.ClassOrder);
        if (diff != 0) return diff;
        diff = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
        return diff != 0 ? diff : a.OriginalIndex.CompareTo(b.OriginalIndex);
      });
      // Example: with slots [2,5,7] and sorted rows from indexes 5, 7 and 2, row 5 goes to slot 2
      // at y = -2 × spacing, row 7 to slot 5 and row 2 to slot 7. X is kept, and rows already in
      // place are skipped.
      for (int p = 0; p < rows.Count; p++) {
        int slot = originalIndexes[p];
        if (slot == rows[p].OriginalIndex) continue;
        pairs[slot] = rows[p].Pair;
        Vector2 position = rows[p].Element.anchoredPosition;
        rows[p].Element.anchoredPosition = new Vector2(position.x, -slot * spacing);
      }
    }
  }
}
