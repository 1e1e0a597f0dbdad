/*
 * Adds a search field to an InventoryGui's crafting panel, keeps its parsed query, and makes the
 * game rebuild the recipe list when the query changes. Attach creates or reuses the component and
 * rebuilds the field when it is missing or no longer under this inventory's crafting panel,
 * carrying typed text across the rebuild. The static Current points at the live controller, which
 * the recipe-list patch and the input-blocking check read. LateUpdate repositions the field every
 * frame, disables it while a craft is running, and invokes UpdateCraftingPanel through reflection
 * once the query is marked dirty. Any failure during setup or refresh disables the controller,
 * which Attach then refuses to rebuild.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftingTabs.Search;

public sealed class SearchController : MonoBehaviour {
  /// <summary>
  /// Set by Initialize and cleared on failure or destruction. Consumers must also check Owns,
  /// because it may belong to a different InventoryGui.
  /// </summary>
  internal static SearchController Current;
  /// <summary>
  /// Resolved once through reflection and null when the game lacks the member. ValidateBindings
  /// turns that into an exception at startup instead of a failure on the first refresh.
  /// </summary>
  private static readonly MethodInfo Refresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
  private static readonly FieldInfo CraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
  private readonly Vector3[] corners = new Vector3[4];
  private InventoryGui gui;
  private TMP_InputField input;
  private TMP_Text placeholder;
  private GameObject root;
  private RectTransform rect;
  private bool dirty;
  private bool finishEditingRequested;
  /// <summary>
  /// Last frame, inclusive, on which game input stays blocked after a focus change. For example,
  /// deselecting on frame 500 stores 501, which blocks frames 500 and 501. A value of -1 blocks
  /// nothing.
  /// </summary>
  private int blockThroughFrame = -1;
  /// <summary>
  /// Once set, Attach returns early forever and the component stays disabled, so a broken UI is
  /// never rebuilt in a loop.
  /// </summary>
  private bool initializationFailed;
  private string language;
  internal SearchQuery Query = new(string.Empty);

  internal static void ValidateBindings() {
    if (Refresh == null || CraftTimer == null) throw new MissingMemberException("Unsupported InventoryGui: UpdateCraftingPanel or m_craftTimer is missing.");
  }

  internal static void Attach(InventoryGui inventory) {
    // Without the crafting panel and station label there is nothing to parent or style the field
    // from, so Attach silently does nothing.
    if (inventory == null || inventory.m_crafting == null || inventory.m_craftingStationName == null) return;
    var controller = inventory.GetComponent<SearchController>();
    if (controller == null) controller = inventory.gameObject.AddComponent<SearchController>();
    if (controller.initializationFailed) return;
    // Fast path: a field that is intact and still parented to this inventory's crafting panel only
    // needs reactivating. This keeps repeated calls from the Show and UpdateCraftingPanel patches
    // cheap.
    if (controller.root != null && controller.rect != null && controller.input != null && controller.rect.parent == inventory.m_crafting) {
      if (!controller.root.activeSelf) controller.root.SetActive(true);
      return;
    }
    var oldText = controller.input != null ? controller.input.text : string.Empty;
    // The old root is deactivated first because Destroy only takes effect at the end of the frame.
    // Hiding it at once prevents two fields from showing together.
    if (controller.root != null) { controller.root.SetActive(false); Destroy(controller.root); }
    try {
      controller.Initialize(inventory);
      // Setting the text without notifying skips OnChanged, so the query is rebuilt by hand. A
      // refresh is needed only when restored text actually filters something.
      controller.input.SetTextWithoutNotify(oldText);
      controller.Query = new SearchQuery(oldText);
      if (!controller.Query.IsEmpty) controller.dirty = true;
      controller.enabled = true;
    } catch (Exception exception) {
      controller.initializationFailed = true;
      controller.enabled = false;
      // Current is cleared only if it still points here, so a newer controller is not unregistered
      // by mistake.
      if (Current == controller) Current = null;
      if (controller.root != null) Destroy(controller.root);
      SearchIntegration.Report(exception);
    }
  }

  internal bool Owns(InventoryGui inventory) => gui == inventory;

  /// <summary>
  /// Reports input as captured while the field is focused, and for the frame window after focus
  /// changes. This keeps the keystroke or click that ends editing from also reaching the game. An
  /// inactive field never blocks.
  /// </summary>
  internal static bool BlockGameInput {
    get {
      var current = Current;
      return current != null && current.input != null && current.input.gameObject.activeInHierarchy &&
             (current.input.isFocused || (Time.frameCount <= current.blockThroughFrame));
    }
  }

  private void Initialize(InventoryGui inventory) {
    gui = inventory;
    if (gui.m_crafting == null || gui.m_craftingStationName == null) throw new MissingMemberException("The crafting panel is unavailable.");
    Current = this;
    root = new GameObject("PerfectCraftTableSearch", typeof(RectTransform));
    // The root stays inactive while children, components and listeners are wired. It is activated
    // only after it has been positioned.
    root.SetActive(false);
    rect = (RectTransform)root.transform;
    rect.SetParent(gui.m_crafting, false);
    var tabs = gui.m_crafting.Find("TabsButtons");
    // Taking the tab buttons' sibling index places the field just before them. UI draws earlier
    // siblings first, so the tabs render above it.
    if (tabs != null) rect.SetSiblingIndex(tabs.GetSiblingIndex());
    // A top-left anchor with a left-middle pivot makes anchoredPosition mean the field's left edge
    // and vertical centre, measured from the panel's top-left corner. PositionField computes
    // exactly that.
    rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
    rect.pivot = new Vector2(0f, 0.5f);
    var image = root.AddComponent<Image>();
    var craftingTab = gui.m_tabCraft != null ? gui.m_tabCraft.GetComponent<Image>() : null;
    if (craftingTab != null) { image.sprite = craftingTab.sprite; image.type = craftingTab.type; }
    image.color = new Color(.18f, .15f, .14f, .95f);
    image.raycastTarget = true;
    var viewport = NewRect("Viewport", rect);
    Stretch(viewport, 7f, 5f);
    // Clips text that scrolls past the inset viewport.
    viewport.gameObject.AddComponent<RectMask2D>();
    // Both labels copy font and material from the station name label, so they match the panel's
    // typography.
    var text = NewText("Text", viewport, gui.m_craftingStationName);
    placeholder = NewText("Placeholder", viewport, gui.m_craftingStationName);
    placeholder.color = new Color(.8f, .76f, .68f, .7f);
    placeholder.fontStyle = FontStyles.Italic;
    input = root.AddComponent<TMP_InputField>();
    input.targetGraphic = image;
    input.textViewport = viewport;
    input.textComponent = text;
    input.placeholder = placeholder;
    input.lineType = TMP_InputField.LineType.SingleLine;
    input.contentType = TMP_InputField.ContentType.Standard;
    input.characterLimit = 80;
    input.richText = false;
    // Escape keeps what was typed instead of reverting it.
    input.restoreOriginalTextOnEscape = false;
    input.customCaretColor = true;
    input.caretColor = new Color(1f, .83f, .25f);
    input.selectionColor = new Color(1f, .76f, .15f, .3f);
    var navigation = input.navigation;
    // With navigation off, arrow keys move the caret rather than shifting UI selection to
    // neighbouring controls.
    navigation.mode = Navigation.Mode.None;
    input.navigation = navigation;
    input.onValueChanged.AddListener(OnChanged);
    input.onSelect.AddListener(_ => blockThroughFrame = Time.frameCount + 1);
    input.onDeselect.AddListener(_ => blockThroughFrame = Time.frameCount + 1);
    // End-edit and submit only request the focus release. The release itself happens in LateUpdate
    // through ApplyPendingFocusRelease.
    input.onEndEdit.AddListener(_ => RequestFinishEditing());
    input.onSubmit.AddListener(_ => RequestFinishEditing());
    // A rebuilt field's placeholder starts empty, so the language is read afresh to fill it.
    language = null;
    UpdateLanguage();
    PositionField();
    root.SetActive(true);
  }

  private static RectTransform NewRect(string name, Transform parent) {
    var value = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
    value.SetParent(parent, false);
    return value;
  }

  /// <summary>
  /// Fills the parent, inset by x on the left and right and by y on the top and bottom. The
  /// viewport, for example, is inset 7 horizontally and 5 vertically.
  /// </summary>
  private static void Stretch(RectTransform target, float x, float y) {
    target.anchorMin = Vector2.zero;
    target.anchorMax = Vector2.one;
    target.offsetMin = new Vector2(x, y);
    target.offsetMax = new Vector2(-x, -y);
  }

  private static TMP_Text NewText(string name, Transform parent, TMP_Text style) {
    var rect = NewRect(name, parent);
    Stretch(rect, 0f, 0f);
    var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
    text.font = style.font;
    text.fontSharedMaterial = style.fontSharedMaterial;
    text.fontSize = 16f;
    text.color = new Color(1f, .91f, .65f);
    text.alignment = TextAlignmentOptions.MidlineLeft;
    text.textWrappingMode = TextWrappingModes.NoWrap;
    text.richText = false;
    text.raycastTarget = false;
    text.margin = Vector4.zero;
    return text;
  }

  /// <summary>
  /// Acts only when the selected language changes. A non-empty query is re-applied because
  /// localized item names, and therefore matches, change with the language.
  /// </summary>
  private void UpdateLanguage() {
    var value = Localization.instance.GetSelectedLanguage();
    if (value == language) return;
    language = value;
    placeholder.text = Loc.Get("filter");
    if (!Query.IsEmpty) dirty = true;
  }

  /// <summary>
  /// At a crafting station with a visible Craft or Upgrade tab, the field sits 12 units right of
  /// the rightmost tab and takes that tab's height and centre. Otherwise it starts 85 units in, or
  /// 10 past the station icon, and is centred on the station name label with the configured height.
  /// </summary>
  private void PositionField() {
    var panel = gui.m_crafting;
    var character = Player.m_localPlayer;
    if (character != null && character.GetCurrentCraftingStation() != null && TryGetStationTabPosition(panel, out var position, out var height)) {
      var width = SearchIntegration.Width.Value;
      var available = panel.rect.xMax - position.x - 12f;
      // The width is capped to the space before a 12-unit right margin. For example, with xMax 300
      // and position.x 212, available is 76, so the width is min(150, 76) = 76. With no space
      // left, the configured width is kept.
      if (available > 0f) width = Mathf.Min(width, available);
      rect.sizeDelta = new Vector2(width, height);
      // Positions are in panel-local space. Subtracting xMin and yMax converts them to offsets
      // from the top-left anchor.
      rect.anchoredPosition = new Vector2(position.x - panel.rect.xMin + SearchIntegration.OffsetX.Value,
                                          position.y - panel.rect.yMax + SearchIntegration.OffsetY.Value);
      return;
    }
    var left = panel.rect.xMin + 85f;
    if (gui.m_craftingStationIcon != null && gui.m_craftingStationIcon.gameObject.activeSelf) {
      gui.m_craftingStationIcon.rectTransform.GetWorldCorners(corners);
      // Corner index 2 of GetWorldCorners is the top-right, so the field starts 10 units past the
      // icon's right edge.
      left = Mathf.Max(left, panel.InverseTransformPoint(corners[2]).x + 10f);
    }
    var station = gui.m_craftingStationName.rectTransform;
    var centerY = panel.InverseTransformPoint(station.TransformPoint(station.rect.center)).y;
    var centeredWidth = SearchIntegration.Width.Value;
    // Rebuilds the mesh first so that textBounds reflects the current label text.
    if (gui.m_craftingStationName.havePropertiesChanged) gui.m_craftingStationName.ForceMeshUpdate();
    var bounds = gui.m_craftingStationName.textBounds;
    if (bounds.size.x > 0f) {
      var textMinimum = panel.InverseTransformPoint(station.TransformPoint(bounds.min)).x;
      // Shrinks the field to end 12 units before the station name text, but never below 80 wide.
      // For example, left 100 and text start 250 give 138, so the width is min(150, 138) = 138.
      centeredWidth = Mathf.Min(centeredWidth, Mathf.Max(80f, textMinimum - left - 12f));
    }
    rect.sizeDelta = new Vector2(centeredWidth, SearchIntegration.Height.Value);
    rect.anchoredPosition = new Vector2(left - panel.rect.xMin + SearchIntegration.OffsetX.Value,
                                        centerY - panel.rect.yMax + SearchIntegration.OffsetY.Value);
  }

  /// <summary>
  /// Starting x at negative infinity lets any active tab win. If neither tab is active, x stays
  /// there and the method returns false.
  /// </summary>
  private bool TryGetStationTabPosition(RectTransform panel, out Vector2 position, out float height) {
    position = new Vector2(float.NegativeInfinity, 0f);
    height = 0f;
    MeasureTab(gui.m_tabCraft, panel, ref position, ref height);
    MeasureTab(gui.m_tabUpgrade, panel, ref position, ref height);
    if (float.IsNegativeInfinity(position.x)) return false;
    position.x += 12f;
    return true;
  }

  /// <summary>
  /// Takes the tab's bounding box in panel space from its four world corners. It replaces the
  /// current best only when the tab's right edge lies further right, storing that edge, the
  /// vertical centre and the height.
  /// </summary>
  private void MeasureTab(Button tab, RectTransform panel, ref Vector2 position, ref float height) {
    if (tab == null || !tab.gameObject.activeSelf) return;
    if (tab.transform is not RectTransform tabRect) return;
    tabRect.GetWorldCorners(corners);
    var right = float.NegativeInfinity;
    var bottom = float.PositiveInfinity;
    var top = float.NegativeInfinity;
    foreach (var corner in corners) {
      var local = panel.InverseTransformPoint(corner);
      right = Mathf.Max(right, local.x);
      bottom = Mathf.Min(bottom, local.y);
      top = Mathf.Max(top, local.y);
    }
    if (right <= position.x) return;
    position = new Vector2(right, (bottom + top) * .5f);
    height = top - bottom;
  }

  /// <summary>
  /// Each edit re-parses the query. The list rebuild is deferred to LateUpdate through dirty, so
  /// several edits in one frame cause a single refresh.
  /// </summary>
  private void OnChanged(string value) {
    Query = new SearchQuery(value);
    dirty = true;
  }

  private void RequestFinishEditing() {
    blockThroughFrame = Time.frameCount + 1;
    finishEditingRequested = true;
  }

  /// <summary>
  /// While the EventSystem is mid-selection, changing the selection is refused, so the release is
  /// retried on a later frame. The selection is cleared only if the field still holds it.
  /// </summary>
  private void ApplyPendingFocusRelease() {
    if (!finishEditingRequested || input == null) return;
    var target = EventSystem.current;
    if (target != null && target.alreadySelecting) return;
    blockThroughFrame = Time.frameCount + 1;
    if (input != null && input.isFocused) input.DeactivateInputField(false);
    if (target != null && target.currentSelectedGameObject == input.gameObject) target.SetSelectedGameObject(null);
    finishEditingRequested = false;
  }

  /// <summary>
  /// Used when the inventory hides and after a failed refresh. Clearing dirty skips a rebuild,
  /// since the game rebuilds the list on its next update anyway.
  /// </summary>
  internal void Clear() {
    if (input == null) return;
    if (input.isFocused) RequestFinishEditing();
    input.SetTextWithoutNotify(string.Empty);
    Query = new SearchQuery(string.Empty);
    dirty = false;
  }

  private void LateUpdate() {
    // Runs before the visibility check, so a pending focus release still completes after the
    // inventory closes.
    ApplyPendingFocusRelease();
    if (gui == null || input == null || root == null || !InventoryGui.IsVisible() || !root.activeInHierarchy) return;
    UpdateLanguage();
    PositionField();
    // A non-negative craft timer counts as a craft in progress. The field is disabled and dirty
    // stays set, so the refresh runs once crafting ends.
    var busy = (float)CraftTimer.GetValue(gui) >= 0f;
    if (input.interactable == busy) input.interactable = !busy;
    if (!dirty || busy || Player.m_localPlayer == null) return;
    dirty = false;
    try {
      Refresh.Invoke(gui, new object[] { false });
      if (gui.m_recipeListScroll != null) gui.m_recipeListScroll.value = 1f;
    } catch (Exception e) {
      SearchIntegration.Report(e);
      initializationFailed = true;
      enabled = false;
      Clear();
      root.SetActive(false);
      if (Current == this) Current = null;
    }
  }

  /// <summary>
  /// Also reached through Cleanup's DestroyImmediate. The root lives on its own GameObject, so it
  /// must be destroyed separately.
  /// </summary>
  private void OnDestroy() {
    if (Current == this) Current = null;
    if (root != null) Destroy(root);
  }
}
