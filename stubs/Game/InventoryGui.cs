// Stand-in for the game's inventory panel: InventoryGui builds the player and crafting panels in
// Awake, shows and hides them, lists the current station's recipes and repairs worn items; with
// InventoryGrid, InventoryElement and the recipe rows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RecipeDataPair {
  public Recipe Recipe { get; }
  public GameObject InterfaceElement { get; }
  public bool CanCraft { get; }
  public RecipeDataPair(Recipe recipe, GameObject element, bool canCraft) { Recipe = recipe; InterfaceElement = element; CanCraft = canCraft; }
}

public class InventoryGrid : MonoBehaviour {
  public GameObject m_elementPrefab;
  public Color m_foodHealthColor = new Color(.96f, .4f, .33f), m_foodStaminaColor = new Color(1f, .84f, .36f), m_foodEitrColor = new Color(.6f, .47f, 1f);
}
public class InventoryElement : MonoBehaviour { public Button m_button; public Image m_icon; public TMP_Text m_amount; public UITooltip m_tooltip; }

public class InventoryGui : MonoBehaviour {
  public static InventoryGui instance;
  public RectTransform m_crafting;
  public TMP_Text m_craftingStationName;
  public Image m_craftingStationIcon;
  public Button m_tabCraft, m_tabUpgrade;
  public Scrollbar m_recipeListScroll;
  GameObject m_root, m_recipeElementPrefab;
  Button m_repairButton;
  RectTransform m_repairPanel, m_repairPanelSelection, m_recipeListRoot;
  TMP_Text m_armor, m_weight;
  float m_recipeListSpace = 32f, m_craftTimer = -1f;
  readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

  static readonly Vector2 TopLeft = new Vector2(0f, 1f), TopRight = new Vector2(1f, 1f), Middle = new Vector2(.5f, .5f);
  static RectTransform Node(string name, Transform parent, Vector2 anchor, Vector2 pivot, float x, float y, float w, float h) {
    var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
    rect.SetParent(parent, false);
    rect.anchorMin = rect.anchorMax = anchor; rect.pivot = pivot; rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(w, h);
    return rect;
  }
  static RectTransform Fill(string name, Transform parent) { var rect = Node(name, parent, Vector2.zero, Middle, 0f, 0f, 0f, 0f); rect.anchorMax = Vector2.one; return rect; }
  static Image Picture(RectTransform rect, Sprite sprite) { var image = rect.gameObject.AddComponent<Image>(); image.sprite = sprite; return image; }
  static TMP_Text Label(RectTransform rect, string text, float size, TextAlignmentOptions alignment) {
    var label = rect.gameObject.AddComponent<TextMeshProUGUI>(); label.text = text; label.fontSize = size; label.alignment = alignment; return label;
  }
  static Sprite Art(string name) { var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Middle, 100f); sprite.name = name; return sprite; }
  Button Press(RectTransform rect, Sprite sprite, GameObject sound) {
    var button = rect.gameObject.AddComponent<Button>();
    button.targetGraphic = Picture(rect, sprite);
    rect.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sound;
    return button;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() {
    instance = this;
    Sprite wood = Art("woodpanel"), button = Art("button");
    Art("button_pressed"); Art("text_field");
    var prefabs = new GameObject("InventoryGuiPrefabs");
    prefabs.SetActive(false);
    var sound = new GameObject("sfx_gui_button");
    sound.transform.SetParent(prefabs.transform, false);
    var source = sound.AddComponent<AudioSource>();
    source.volume = .8f; source.playOnAwake = false; source.clip = new AudioClip { name = "sfx_gui_button_source" };
    var effect = sound.AddComponent<ZSFX>();
    effect.m_audioClips = new[] { new AudioClip { name = "sfx_gui_click" } }; effect.m_minVol = .9f; effect.m_maxVol = 1.1f;

    var root = Fill("root", transform);
    m_root = root.gameObject;
    var player = Node("Player", root, TopLeft, TopLeft, 100f, -60f, 590f, 340f);
    Picture(Fill("Bkg", player), wood);
    var armor = Node("Armor", player, TopRight, TopLeft, 10f, -20f, 80f, 72f);
    Picture(Fill("bkg", armor), Art("armor_bkg"));
    m_armor = Label(Fill("ac_text", armor), "0", 20f, TextAlignmentOptions.Center);
    var weight = Node("Weight", player, TopRight, TopLeft, 10f, -110f, 80f, 72f);
    Picture(Fill("bkg", weight), Art("weight_bkg"));
    m_weight = Label(Fill("weight_text", weight), "0/300", 20f, TextAlignmentOptions.Center);
    var grid = Node("PlayerGrid", player, TopLeft, TopLeft, 20f, -20f, 550f, 300f).gameObject.AddComponent<InventoryGrid>();
    var element = Node("InventoryElement", prefabs.transform, TopLeft, TopLeft, 0f, 0f, 64f, 64f);
    var slot = element.gameObject.AddComponent<InventoryElement>();
    slot.m_button = Press(element, Art("item_bkg"), sound);
    slot.m_tooltip = element.gameObject.AddComponent<UITooltip>();
    Picture(Node("queued", element, Middle, Middle, 0f, 0f, 64f, 64f), Art("queued"));
    slot.m_icon = Picture(Node("icon", element, Middle, Middle, 0f, 0f, 56f, 56f), null);
    slot.m_amount = Label(Node("amount", element, Middle, Middle, 0f, -22f, 64f, 20f), "", 14f, TextAlignmentOptions.Right);
    grid.m_elementPrefab = element.gameObject;

    m_crafting = Node("Crafting", root, TopLeft, TopLeft, 100f, -440f, 590f, 560f);
    Picture(Fill("Bkg", m_crafting), wood);
    m_repairPanel = Node("RepairPanel", m_crafting, TopLeft, TopRight, 4f, -56f, 68f, 68f);
    Picture(m_repairPanel, Art("repair_panel"));
    m_repairPanelSelection = Node("RepairSelected", m_crafting, TopLeft, TopRight, 0f, -60f, 60f, 60f);
    Picture(m_repairPanelSelection, Art("selection"));
    var repair = Node("RepairButton", m_crafting, TopLeft, TopRight, 0f, -60f, 60f, 60f);
    m_repairButton = Press(repair, Art("button_repair"), sound);
    m_repairButton.spriteState = new SpriteState { disabledSprite = Art("button_repair_disabled") };
    repair.gameObject.AddComponent<UITooltip>().m_text = "$inventory_repairbutton";
    Picture(Node("Image", repair, Middle, Middle, 0f, 0f, 40f, 40f), Art("repair2"));
    m_repairButton.onClick.AddListener(OnRepairPressed);
    var tabs = Node("TabsButtons", m_crafting, TopLeft, Vector2.zero, 10f, 0f, 300f, 40f);
    m_tabCraft = Press(Node("Craft", tabs, TopLeft, TopLeft, 0f, 0f, 140f, 40f), button, sound);
    Label(Fill("Text", m_tabCraft.transform), "Craft", 18f, TextAlignmentOptions.Center);
    m_tabUpgrade = Press(Node("Upgrade", tabs, TopLeft, TopLeft, 150f, 0f, 140f, 40f), button, sound);
    Label(Fill("Text", m_tabUpgrade.transform), "Upgrade", 18f, TextAlignmentOptions.Center);
    m_craftingStationIcon = Picture(Node("StationIcon", m_crafting, TopLeft, Middle, 40f, -30f, 40f, 40f), Art("station_icon"));
    m_craftingStationName = Label(Node("StationName", m_crafting, TopLeft, Middle, 295f, -30f, 300f, 30f), "", 20f, TextAlignmentOptions.Center);
    var list = Node("RecipeList", m_crafting, TopLeft, TopLeft, 20f, -70f, 260f, 470f);
    list.gameObject.AddComponent<RectMask2D>();
    m_recipeListRoot = Node("Recipes", list, TopLeft, TopLeft, 0f, 0f, 240f, 0f);
    var bar = Node("RecipeScroll", list, TopRight, TopRight, 0f, 0f, 10f, 470f);
    Picture(bar, Art("scroll_bar"));
    m_recipeListScroll = bar.gameObject.AddComponent<Scrollbar>();
    m_recipeListScroll.direction = Scrollbar.Direction.BottomToTop;
    var scroll = list.gameObject.AddComponent<ScrollRect>();
    scroll.viewport = list; scroll.content = m_recipeListRoot; scroll.horizontal = false; scroll.verticalScrollbar = m_recipeListScroll;
    var row = Node("RecipeElement", prefabs.transform, TopLeft, TopLeft, 0f, 0f, 240f, 30f);
    Press(row, button, sound);
    Picture(Node("icon", row, TopLeft, TopLeft, 2f, -2f, 26f, 26f), null);
    Label(Node("name", row, TopLeft, TopLeft, 32f, 0f, 200f, 30f), "", 16f, TextAlignmentOptions.MidlineLeft);
    m_recipeElementPrefab = row.gameObject;
    m_root.SetActive(false);
  }

  public static bool IsVisible() => instance && instance.m_root.activeSelf;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Show(Container container, int activeGroup = 1) { m_root.SetActive(true); UpdateCraftingPanel(false); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Hide() => m_root.SetActive(false);
  /// <summary>Tab closes the inventory unless the chat has the keys.</summary>
  void Update() { if (IsVisible() && Input.GetKeyDown(KeyCode.Tab) && !(Chat.instance && Chat.instance.HasFocus())) Hide(); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateCraftingPanel(bool focusView = false) {
    var player = Player.m_localPlayer;
    if (!player) return;
    var station = player.GetCurrentCraftingStation();
    m_craftingStationName.text = station ? Localization.instance.Localize(station.m_name) : "Crafting";
    m_craftingStationIcon.gameObject.SetActive(station);
    m_tabCraft.gameObject.SetActive(station);
    m_tabUpgrade.gameObject.SetActive(station);
    var recipes = new List<Recipe>();
    player.GetAvailableRecipes(ref recipes);
    UpdateRecipeList(recipes);
    UpdateRepair();
  }
  /// <summary>One row per recipe, m_recipeListSpace apart, from the top.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateRecipeList(List<Recipe> recipes) {
    foreach (var pair in m_availableRecipes) Destroy(pair.InterfaceElement);
    m_availableRecipes.Clear();
    for (int i = 0; i < recipes.Count; i++) {
      var recipe = recipes[i];
      var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
      element.SetActive(true);
      ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -i * m_recipeListSpace);
      bool canCraft = Player.m_localPlayer.HaveRequirements(recipe);
      element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
      var label = element.transform.Find("name").GetComponent<TMP_Text>();
      label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
      label.color = canCraft ? Color.white : new Color(.5f, .5f, .5f);
      m_availableRecipes.Add(new RecipeDataPair(recipe, element, canCraft));
    }
    m_recipeListRoot.sizeDelta = new Vector2(m_recipeListRoot.sizeDelta.x, recipes.Count * m_recipeListSpace);
  }
  /// <summary>The repair controls show at a station; the button is clickable while something is worn.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateRepair() {
    bool atStation = Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation();
    bool repairable = HaveRepairableItems();
    m_repairButton.gameObject.SetActive(atStation);
    m_repairPanel.gameObject.SetActive(atStation);
    m_repairPanelSelection.gameObject.SetActive(repairable);
    m_repairButton.interactable = repairable;
  }
  List<ItemDrop.ItemData> Worn() { var worn = new List<ItemDrop.ItemData>(); Player.m_localPlayer.GetInventory().GetWornItems(worn); return worn; }
  [MethodImpl(MethodImplOptions.NoInlining)]
  private bool HaveRepairableItems() => Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation() && Worn().Count > 0;
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void RepairOneItem() {
    // This stub repairs the first worn item at any station, with no check of whether that station
    // can mend it, unlike the game.
    if (!HaveRepairableItems()) return;
    var item = Worn()[0];
    item.m_durability = item.m_shared.m_maxDurability;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void OnRepairPressed() { RepairOneItem(); UpdateRepair(); }
}
