/*
 * Extends the repair button on the crafting screen so that one press repairs every worn item it
 * can, and restyles that button. A postfix on OnRepairPressed calls the game's private repair
 * methods through reflection in a bounded loop, then refreshes the panels. A postfix on
 * UpdateRepair either hides the repair controls at two kinds of station or attaches a RepairIcon,
 * which swaps the button's hammer image and tooltip and restores them when destroyed.
 * TabClickSound borrows a loaded game button's click clip and plays it quietly through its own
 * AudioSource.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftingTabs {
  internal static class RepairAll {
    /// <summary>
    /// Private InventoryGui methods are resolved once through reflection. Each Invoke below passes
    /// the InventoryGui instance, and UpdateCraftingPanel takes one bool argument.
    /// </summary>
    private static readonly MethodInfo HaveRepairableItems = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
    private static readonly MethodInfo RepairOneItem = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
    private static readonly MethodInfo UpdateRepair = AccessTools.Method(typeof(InventoryGui), "UpdateRepair");
    private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    [HarmonyPatch(typeof(InventoryGui), "OnRepairPressed")]
    private class Click {
      private static void Postfix(InventoryGui __instance) {
        Player player = Player.m_localPlayer;
        if (!player) return;
        var inventory = player.GetInventory();
        var worn = new System.Collections.Generic.List<ItemDrop.ItemData>();
        // The loop runs at most once per inventory item, so it ends even if the game keeps
        // reporting repairable items; for example, 12 items allow up to 12 repairs.
        for (int attempts = inventory.GetAllItems().Count, i = 0; i < attempts; i++) {
          if (!(bool)HaveRepairableItems.Invoke(__instance, null)) break;
          worn.Clear();
          inventory.GetWornItems(worn);
          // Worn items are counted before and after each repair. If the count did not drop,
          // RepairOneItem made no progress and the loop stops.
          int wornCount = worn.Count;
          RepairOneItem.Invoke(__instance, null);
          worn.Clear();
          inventory.GetWornItems(worn);
          if (worn.Count >= wornCount) break;
        }
        UpdateRepair.Invoke(__instance, null);
        UpdateCraftingPanel.Invoke(__instance, new object[] { false });
      }
    }
    [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
    private class Style {
      private static void Postfix(InventoryGui __instance) {
        var station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (station) {
          string prefab = station.name.ToLowerInvariant();
          if (prefab.Contains("upgradestation") || prefab.Contains("dvergrforge")) {
            // At these stations the repair button and both repair panels are hidden, and the icon
            // is not applied.
            Plugin.Field<Button>(__instance, "m_repairButton").gameObject.SetActive(false);
            Plugin.Field<Transform>(__instance, "m_repairPanel").gameObject.SetActive(false);
            Plugin.Field<Transform>(__instance, "m_repairPanelSelection").gameObject.SetActive(false);
            return;
          }
        }
        // The RepairIcon lives on the InventoryGui object and is added only once, so later updates
        // reuse it and keep the sprite it captured first.
        var icon = __instance.GetComponent<RepairIcon>();
        if (!icon) icon = __instance.gameObject.AddComponent<RepairIcon>();
        icon.Apply(__instance);
      }
    }
  }
  public class RepairIcon : MonoBehaviour {
    private Image image;
    private Sprite original;
    private Color color;
    private UITooltip tip;
    private string tipText;
    internal void Apply(InventoryGui gui) {
      Button button = Plugin.Field<Button>(gui, "m_repairButton");
      if (!button) return;
      // Caches the first child Image, other than the button's target graphic, whose sprite is
      // named repair2 or contains hammer. Its sprite and colour are saved only then, so OnDestroy
      // restores the pre-change look.
      if (!image) foreach (Image candidate in button.GetComponentsInChildren<Image>(true))
        if (candidate != button.targetGraphic && candidate.sprite && (candidate.sprite.name == "repair2" || candidate.sprite.name.ToLowerInvariant().Contains("hammer"))) {
          image = candidate; original = image.sprite; color = image.color; break;
        }
      if (image) {
        image.sprite = StationIcons.Get(0);
        // Enabled buttons show the icon untinted; disabled ones tint it black at 62% alpha.
        image.color = button.interactable ? Color.white : new Color(0, 0, 0, .62f);
      }
      UITooltip tooltip = button.GetComponent<UITooltip>();
      // The tooltip's text is saved only the first time it is seen, before Loc.Tip sets the
      // repair_all text.
      if (tooltip && !tip) { tip = tooltip; tipText = tooltip.m_text; }
      if (tooltip) Loc.Tip(tooltip, "repair_all", "Repair All");
    }
    private void OnDestroy() {
      // Puts back the sprite, colour and tooltip captured on the first Apply.
      if (image) { image.sprite = original; image.color = color; }
      // DestroyImmediate removes the LocalizedTip at once rather than at frame end, and then the
      // saved text is put back.
      if (tip) { DestroyImmediate(tip.GetComponent<LocalizedTip>()); tip.m_text = tipText; }
    }
  }
  /// Uses the current game's own button sound, so an update cannot leave this addon without its audio atlas.
  public sealed class TabClickSound : MonoBehaviour {
    private AudioSource clickSource;
    private AudioClip clickClip;
    private void PrepareClickSound() {
      if (clickClip) return;
      ButtonSfx[] candidates = Resources.FindObjectsOfTypeAll<ButtonSfx>();
      ButtonSfx source = null;
      int priority = -1;
      foreach (ButtonSfx candidate in candidates) {
        if (!candidate || !candidate.m_sfxPrefab) continue;
        string name = candidate.name;
        // Builds a lowercased path from the button up through every parent, so the scoring can
        // match the name of any ancestor.
        for (Transform parent = candidate.transform.parent; parent; parent = parent.parent) name += "/" + parent.name;
        name = name.ToLowerInvariant();
        int candidatePriority = name.Contains("save") ? 100 : name.Contains("compendium") ? 90 :
          (name.Contains("inventory") || name.Contains("menu")) ? 50 : 1;
        if (candidatePriority > priority) { priority = candidatePriority; source = candidate; }
      }
      if (!source) { Debug.LogWarning("Wheel sound: no native ButtonSfx prefab loaded"); return; }
      GameObject prefab = source.m_sfxPrefab;
      var sourceAudio = prefab.GetComponentInChildren<AudioSource>(true);
      float volume = sourceAudio ? sourceAudio.volume : 1f;
      // The vanilla hover script pairs each clip with its own volume range.
      foreach (ZSFX effect in prefab.GetComponentsInChildren<ZSFX>(true)) {
        if (effect.m_audioClips == null) continue;
        foreach (AudioClip candidate in effect.m_audioClips)
          if (candidate) { clickClip = candidate; volume *= (effect.m_minVol + effect.m_maxVol) * .5f; break; }
        if (clickClip) break;
      }
      if (!clickClip && sourceAudio) clickClip = sourceAudio.clip;
      if (!clickClip) { Debug.LogWarning("Wheel sound: native button clip missing"); return; }
      clickSource = gameObject.AddComponent<AudioSource>();
      // The source is fully 2D and ignores Doppler and reverb zones, so it sounds the same
      // wherever the camera is.
      clickSource.playOnAwake = false; clickSource.loop = false; clickSource.spatialBlend = 0;
      clickSource.dopplerLevel = 0; clickSource.reverbZoneMix = 0; clickSource.pitch = .94f;
      clickSource.volume = Mathf.Clamp01(volume) * .30f;
      if (sourceAudio && sourceAudio.outputAudioMixerGroup) clickSource.outputAudioMixerGroup = sourceAudio.outputAudioMixerGroup;
      else if (AudioMan.instance) clickSource.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
      Debug.Log("Wheel UI sound: " + prefab.name + " / " + clickClip.name + "; volume=30% of native");
    }
    internal void Play() {
      // Preparation is lazy, and while no clip has been found each Play call repeats the search.
      if (!clickClip || !clickSource) PrepareClickSound();
      if (clickSource && clickClip) clickSource.PlayOneShot(clickClip);
    }
    private void OnDestroy() { if (clickSource) Destroy(clickSource); }
  }
}
