/*
 * Skins the crafting search field with a sprite found among loaded assets and offers helpers that
 * build top-left anchored UI pieces. CraftSearchSkin polls every frame: it drops its references
 * when the inventory GUI is gone, looks the field up by name at most once per second, and calls
 * Field only when the field or the sprite has changed. CatalogCell passes the clicked mouse button
 * to whatever delegate its owner assigns.
 */
namespace CraftingTabs {
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class NativeSkin {
  static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
  internal static Sprite Find(string name) {
    Sprite hit;
    // Unity's truthiness check makes a destroyed cached sprite fall through to a fresh scan.
    if (sprites.TryGetValue(name, out hit) && hit) return hit;
    // Scans every loaded sprite, scene or not; misses are not cached, so each failed lookup
    // repeats the full scan.
    foreach (var found in Resources.FindObjectsOfTypeAll<Sprite>()) if (found.name == name) { sprites[name] = found; return found; }
    return null;
  }

  internal static void Field(TMP_InputField input, Sprite sprite) {
    if (!input || !sprite) return;
    var image = input.GetComponent<UnityEngine.UI.Image>();
    if (image) {
      image.sprite = sprite;
      // Clearing overrideSprite and the transition stops state swaps or tints from covering the
      // new sprite.
      image.overrideSprite = null;
      image.type = UnityEngine.UI.Image.Type.Sliced;
      image.color = Color.white;
    }
    input.transition = Selectable.Transition.None;
    var placeholder = input.placeholder as TMP_Text;
    if (placeholder) {
      Loc.Set(placeholder, "filter");
      placeholder.color = new Color(.55f, .55f, .55f, 1);
      placeholder.fontStyle = FontStyles.Italic;
    }
  }

  internal static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h) {
    var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
    rect.SetParent(parent, false);
    // Anchors and pivot at the top-left make y count downward: y 20 puts the top edge 20 units
    // below the parent's top.
    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
    rect.anchoredPosition = new Vector2(x, -y);
    rect.sizeDelta = new Vector2(w, h);
    return rect;
  }
  internal static UnityEngine.UI.Image Image(RectTransform rect, Sprite sprite, Color color) {
    var image = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
    // Sliced only when the sprite defines a border; null or borderless sprites draw Simple.
    image.sprite = sprite; image.color = color; image.type = sprite && sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
    return image;
  }
  internal static TMP_Text Text(Transform parent, TMP_Text template, string value, float x, float y, float w, float h, float size) {
    var rect = Rect("Label", parent, x, y, w, h);
    var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
    text.font = template.font; text.fontSharedMaterial = template.fontSharedMaterial; text.fontSize = size; text.text = value; text.color = Color.white;
    // Labels ignore raycasts so clicks reach the elements beneath them.
    text.alignment = TextAlignmentOptions.Center; text.raycastTarget = false; text.richText = false; text.textWrappingMode = TextWrappingModes.NoWrap;
    return text;
  }
}

/// <summary>
/// The high order runs this LateUpdate after default-order scripts in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public class CraftSearchSkin : MonoBehaviour {
  Sprite field;
  TMP_InputField input;
  TMP_InputField styledInput;
  Sprite styledSprite;
  float retry;

  void LateUpdate() {
    if (!InventoryGui.instance) { input = null; styledInput = null; styledSprite = null; return; }
    if (!input && Time.unscaledTime >= retry) {
      retry = Time.unscaledTime + 1f;
      foreach (var item in InventoryGui.instance.GetComponentsInChildren<TMP_InputField>(true)) if (item.name == "PerfectCraftTableSearch") { input = item; break; }
    }
    if (!field && input) field = NativeSkin.Find("text_field");
    // If the sprite is not found yet, Field returns early but null is still recorded, so a later
    // find differs and triggers restyling.
    if (input && (input != styledInput || field != styledSprite)) { NativeSkin.Field(input, field); styledInput = input; styledSprite = field; }
  }
}

public class CatalogCell : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler {
  internal System.Action<UnityEngine.EventSystems.PointerEventData.InputButton> Click;
  /// <summary>
  /// Clicks are ignored while no handler is assigned.
  /// </summary>
  public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data) { if (Click != null) Click(data.button); }
}
}
