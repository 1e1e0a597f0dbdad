/*
 * Each frame, moves the face, backing and optional selection rects together along x. Each rect
 * sits at its stored origin plus a shared offset that eases between distance (tucked in) and -8
 * (slid out). Easing uses SmoothDamp on unscaled time, so it keeps running when game time is
 * paused. Hover is tested against the panel-space bounds of the face and backing, widened by
 * margins. RetractUntilExit, or a repair tab losing repairability, keeps the tab tucked until the
 * pointer leaves.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CraftingTabs;

/// <summary>Slides a tab outward while the pointer is near it and retracts when it leaves; a repair tab
/// stays out while its button is interactable.</summary>
public sealed class SlidingTab : MonoBehaviour {
  /// <summary>
  /// PanelMargin widens the hover zone past the tab's visible right edge, and OuterMargin widens it
  /// to the left.
  /// </summary>
  private const float PanelMargin = 16f, OuterMargin = 25f;
  private readonly Vector3[] corners = new Vector3[4];
  internal bool Pinned, IsRepair;
  private bool previouslyRepairable, suppress;
  private RectTransform face, backing, extra, clip;
  private Vector2 faceOrigin, backingOrigin, extraOrigin;
  private float distance, offset, velocity;

  /// <summary>
  /// The tab starts fully tucked at offset = distance. For example, width 60 slides it 48 units,
  /// and any width of 12 or less gives no travel.
  /// </summary>
  internal void Initialize(RectTransform f, RectTransform b, float width, RectTransform boundary = null,
      RectTransform selection = null) {
    face = f; backing = b; extra = selection; clip = boundary; SetOrigins();
    distance = Mathf.Max(0f, width - 12f); offset = distance; Apply();
  }

  /// <summary>
  /// Apply adds the offset to these origins, so this must be called again whenever layout moves the
  /// rects.
  /// </summary>
  internal void SetOrigins() {
    if (face) faceOrigin = face.anchoredPosition;
    if (backing) backingOrigin = backing.anchoredPosition;
    if (extra) extraOrigin = extra.anchoredPosition;
  }
  internal void RetractUntilExit() => suppress = true;

  private void IncludeBounds(RectTransform target, RectTransform space, ref float left, ref float bottom, ref float top) {
    if (!target || !target.gameObject.activeInHierarchy) return;
    target.GetWorldCorners(corners);
    foreach (var corner in corners) {
      var local = space.InverseTransformPoint(corner);
      left = Mathf.Min(left, local.x); bottom = Mathf.Min(bottom, local.y); top = Mathf.Max(top, local.y);
    }
  }

  private bool Hovered(Camera camera, Vector2 mouse) {
    if (face.parent is not RectTransform space) return false;
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(space, mouse, camera, out var local)) return false;
    float left = float.PositiveInfinity, bottom = float.PositiveInfinity, top = float.NegativeInfinity;
    IncludeBounds(face, space, ref left, ref bottom, ref top);
    IncludeBounds(backing, space, ref left, ref bottom, ref top);
    // visibleRight comes from the origin, not the current position, so the hover zone's right edge
    // stays fixed while the tab slides. The left bound extends to at least 12 units inside that
    // edge, so a tucked tab stays reachable.
    var visibleRight = faceOrigin.x + face.rect.xMax;
    return local.x >= Mathf.Min(left, visibleRight - 12f) - OuterMargin && local.x <= visibleRight + PanelMargin &&
           local.y >= bottom && local.y <= top;
  }

  private void LateUpdate() {
    if (!face) return;
    var animate = Plugin.Animations == null || Plugin.Animations.Value;
    if (IsRepair) {
      var button = face.GetComponent<Button>();
      Pinned = button && button.interactable;
      // When repair stops being available, the tab is kept tucked until the pointer leaves instead
      // of sliding out under hover.
      if (previouslyRepairable && !Pinned) suppress = true;
      previouslyRepairable = Pinned;
    }
    // With animations off, the tab is held slid out at -8 with no motion.
    if (!animate) { offset = -8f; velocity = 0f; Apply(); return; }
    var canvas = face.GetComponentInParent<Canvas>();
    // A screen-space overlay canvas needs a null camera for the screen-to-local conversion.
    var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    var mouse = (Vector2)Input.mousePosition;
    var hovered = Hovered(camera, mouse);
    if (!hovered) suppress = false;
    var target = Pinned || (hovered && !suppress) ? -8f : distance;
    offset = Mathf.SmoothDamp(offset, target, ref velocity, .09f, Mathf.Infinity, Time.unscaledDeltaTime);
    // Snaps once within 0.05 units, so SmoothDamp's slow tail does not keep the tab moving
    // imperceptibly.
    if (Mathf.Abs(offset - target) < .05f) offset = target;
    Apply();
  }

  private void Apply() {
    var value = new Vector2(offset, 0f);
    if (face) face.anchoredPosition = faceOrigin + value;
    if (backing) backing.anchoredPosition = backingOrigin + value;
    if (extra) extra.anchoredPosition = extraOrigin + value;
  }

  /// <summary>
  /// Resets suppression and velocity, so a re-enabled tab neither stays stuck tucked nor carries
  /// leftover momentum.
  /// </summary>
  private void OnDisable() { suppress = false; velocity = 0f; }
}
