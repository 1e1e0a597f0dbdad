/*
 * Replaces the recipe list passed to the inventory screen with a filtered copy holding only
 * recipes whose localized item name matches the active search. The caller's list is left
 * unchanged.
 */
using HarmonyLib;

namespace CraftingTabs.Search;

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList", typeof(System.Collections.Generic.List<Recipe>))]
internal static class RecipeListPatch {
  [HarmonyPriority(Priority.Last)]
  private static void Prefix(InventoryGui __instance, ref System.Collections.Generic.List<Recipe> __0) {
    var controller = SearchController.Current;
    if (controller == null || !controller.Owns(__instance) || controller.Query.IsEmpty || __0 == null) return;
    var query = controller.Query;
    __0 = __0.FindAll(recipe => {
      // Recipes without item data are dropped, not matched, so they disappear while a query is
      // active.
      if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null) return false;
      var name = recipe.m_item.m_itemData.m_shared.m_name;
      return query.Matches(Localization.instance.Localize(name));
    });
  }
}
