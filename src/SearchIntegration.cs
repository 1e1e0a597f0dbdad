/*
 * Binds the search field's configuration, checks its reflection targets at startup, and hooks
 * InventoryGui so a controller is attached whenever the inventory wakes, is shown, or rebuilds its
 * crafting panel. Hiding the owning inventory clears the query. Chat.HasFocus is widened to report
 * focus while the search field captures input, so the game treats typing there as text entry.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftingTabs {
  internal static class SearchIntegration {
    internal static ConfigEntry<float> Width, Height, OffsetX, OffsetY;
    private static ManualLogSource log;

    internal static void Initialize(ConfigFile config, ManualLogSource logger) {
      log = logger;
      // Width accepts values from 80 to 240. Height applies only to the layout used away from
      // crafting stations.
      Width = config.Bind("Search", "Width", 150f, new ConfigDescription("Search width in UI units.", new AcceptableValueRange<float>(80f, 240f)));
      Height = config.Bind("Search", "HandCraftHeight", 28f, "Search height outside crafting stations.");
      OffsetX = config.Bind("Search", "OffsetX", 0f, "Horizontal adjustment.");
      OffsetY = config.Bind("Search", "OffsetY", 0f, "Vertical adjustment.");
      // Throws MissingMemberException when UpdateCraftingPanel or m_craftTimer cannot be found,
      // failing initialization before any UI is built.
      Search.SearchController.ValidateBindings();
    }
    internal static void AttachExisting() { if (InventoryGui.instance) Search.SearchController.Attach(InventoryGui.instance); }
    internal static void Report(Exception error) { log?.LogError(error); }
    /// <summary>
    /// DestroyImmediate runs the controller's OnDestroy right away, releasing Current and
    /// scheduling its field for destruction.
    /// </summary>
    internal static void Cleanup() { if (Search.SearchController.Current) UnityEngine.Object.DestroyImmediate(Search.SearchController.Current); }
  }
}

namespace CraftingTabs.Search {
  [HarmonyPatch(typeof(InventoryGui), "Awake")]
  internal static class InventoryAwakePatch { private static void Postfix(InventoryGui __instance) => Search.SearchController.Attach(__instance); }
  [HarmonyPatch(typeof(InventoryGui), "Show", typeof(Container), typeof(int))]
  internal static class InventoryShowPatch { private static void Prefix(InventoryGui __instance) => Search.SearchController.Attach(__instance); }
  [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool))]
  internal static class CraftingPanelPatch { private static void Prefix(InventoryGui __instance) => Search.SearchController.Attach(__instance); }
  [HarmonyPatch(typeof(InventoryGui), "Hide")]
  internal static class InventoryHidePatch { private static void Prefix(InventoryGui __instance) { var controller = Search.SearchController.Current; if (controller != null && controller.Owns(__instance)) controller.Clear(); } }

  [HarmonyPatch(typeof(Chat), "HasFocus")]
  internal static class ChatFocusPatch { private static void Postfix(ref bool __result) => __result = __result || Search.SearchController.BlockGameInput; }
}
