/*
 * Adds category tabs beside the game's crafting panel and filters the recipe list by the tabs that
 * are selected. Awake binds the animation setting, starts search support and applies the Harmony
 * patches. The Filter prefix then runs before each InventoryGui.UpdateRecipeList call: it makes
 * sure a Tabs component exists on the GUI, lets Tabs.Ensure rebuild the tab column when the
 * station or its mode changes, and swaps in a filtered recipe list. The station mode comes from
 * Categories.StationMode, where -1 means no tabs, and it sets both the tab count and how recipes
 * are matched, including a food mode that follows cooking-station conversions to find what a raw
 * item becomes. Selections are kept per station in a static table, and OnDestroy removes the
 * patches and every added component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftingTabs;

[BepInPlugin("telledex.PerfectCraftTable", "PerfectCraftTable", "1.0.2")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Created in Awake; OnDestroy reaches it through a null-conditional call, so teardown still
    /// works if Awake never got that far.
    /// </summary>
    private static Harmony patches;
    /// <summary>
    /// Bound in Awake before the patches are applied, so the entry already exists by the time any
    /// patched code runs.
    /// </summary>
    internal static ConfigEntry<bool> Animations;
    /// <summary>
    /// The ObjectDB instance the Cooked table was last built for. Checking reference equality
    /// against ObjectDB.instance is what triggers a rebuild.
    /// </summary>
    private static ObjectDB foodDatabase;
    /// <summary>
    /// Reflection handle to the game's UpdateCraftingPanel. The tab click handler invokes it with
    /// the single argument true to redraw the panel after the selection changes.
    /// </summary>
    private static readonly MethodInfo Refresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    /// <summary>
    /// Reads a non-public instance field by name from the object's runtime type. Callers therefore
    /// rely on the game's field names and types matching exactly, since the result is cast straight
    /// to T.
    /// </summary>
    internal static T Field<T>(object o, string name) { return (T)AccessTools.Field(o.GetType(), name).GetValue(o); }
    private void Awake()
    {
        Animations = Config.Bind("Interface", "EnableAnimations", true,
            "Enable sliding button animations. When disabled, all buttons remain extended.");
        SearchIntegration.Initialize(Config, Logger);
        patches = new Harmony("telledex.PerfectCraftTable");
        patches.PatchAll();
        Logger.LogInfo("PerfectCraftTable 1.0.2 loaded");
    }
    /// <summary>
    /// Runs after every Awake, so search support can attach to objects that already exist. The
    /// catalog and skin components are then hosted on the plugin's own GameObject.
    /// </summary>
    private void Start()
    {
        SearchIntegration.AttachExisting();
        gameObject.AddComponent<CraftSearchSkin>();
        gameObject.AddComponent<ItemCatalog>();
    }
    /// <summary>
    /// The order matters. Unpatching first stops the Filter prefix from adding a new Tabs component
    /// while the existing ones are destroyed. FindObjectsOfTypeAll also finds inactive objects.
    /// DestroyImmediate runs each Tabs.OnDestroy right away, so repair positions are restored and
    /// selections saved before the station icons are released.
    /// </summary>
    private void OnDestroy()
    {
        SearchIntegration.Cleanup();
        patches?.UnpatchSelf();
        StationChanges.Restore();
        foreach (var repair in Resources.FindObjectsOfTypeAll<RepairIcon>()) DestroyImmediate(repair);
        foreach (var tabs in Resources.FindObjectsOfTypeAll<Tabs>()) DestroyImmediate(tabs);
        StationIcons.Release();
    }
    /// <summary>
    /// Returns -1 when there is no local player or no current station. Otherwise it classifies the
    /// station by its object name and display name joined with a space. For example, an object
    /// named "A" with m_name "B" is classified from "A B".
    /// </summary>
    internal static int StationMode()
    {
        if (!Player.m_localPlayer) return -1;
        var station = Player.m_localPlayer.GetCurrentCraftingStation();
        return station ? Categories.StationMode(station.name + " " + station.m_name) : -1;
    }
    /// <summary>
    /// Every non-negative mode shows tabs; the Tabs component also uses this every frame to decide
    /// visibility.
    /// </summary>
    internal static bool TabsAllowed() { return StationMode() >= 0; }
    // The game's food database can be rebuilt on reconnect without an instance reset.
    private static readonly Dictionary<string, ItemDrop> Cooked = new();
    /// <summary>
    /// Maps each raw item's shared name to the ItemDrop it cooks into, across every CookingStation
    /// Unity has loaded, including inactive ones. When two conversions start from the same name,
    /// the later one overwrites the earlier. While ObjectDB.instance and the cached reference are
    /// both null, the method returns at once and builds nothing.
    /// </summary>
    private static void LoadFoodConversions()
    {
        if (foodDatabase == ObjectDB.instance) return;
        foodDatabase = ObjectDB.instance;
        Cooked.Clear();
        foreach (var cooking in Resources.FindObjectsOfTypeAll<CookingStation>())
            foreach (var conversion in cooking.m_conversion)
                if (conversion.m_from && conversion.m_to) Cooked[conversion.m_from.m_itemData.m_shared.m_name] = conversion.m_to;
    }
    /// <summary>
    /// Walks the conversion chain from the recipe's item, checking at most four items in total, and
    /// classifies the first one with any food value. Example: a raw item with zero food values that
    /// cooks into a product with m_food 30 returns Categories.Food(30, stamina, eitr) taken from
    /// that product. It returns -1 when nothing in the walk is edible.
    /// </summary>
    private static int FoodCategory(Recipe recipe)
    {
        LoadFoodConversions();
        ItemDrop item = recipe.m_item;
        for (var depth = 0; depth < 4; depth++)
        {
            var shared = item.m_itemData.m_shared;
            // Any Health/Eitr/Stamina yield gives a food category.
            if (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0)
                return Categories.Food(shared.m_food, shared.m_foodStamina, shared.m_foodEitr);
            // Stops when there is no known conversion or when an item converts into itself; longer
            // loops end at the depth cap.
            if (!Cooked.TryGetValue(shared.m_name, out var product) || product == item) break;
            item = product;
        }
        return -1;
    }
    /// <summary>
    /// Classifies the recipe from its prefab name, item type, skill type, whether it carries build
    /// pieces, and the current station's object name, then compares the result with a tab index.
    /// The local player must exist; the Filter prefix only reaches this after TabsAllowed, which
    /// guarantees that.
    /// </summary>
    internal static bool Matches(Recipe recipe, int category)
    {
        var shared = recipe.m_item.m_itemData.m_shared;
        var station = Player.m_localPlayer.GetCurrentCraftingStation();
        return Categories.Classify(recipe.m_item.name, shared.m_itemType.ToString(),
            shared.m_skillType.ToString(), shared.m_buildPieces != null,
            station ? station.name : "") == category;
    }
    /// <summary>
    /// __0 is the recipe list passed to UpdateRecipeList. Assigning a new filtered list replaces
    /// the argument without changing the caller's own list. Ensure runs on every call, even at
    /// stations without tabs, so station changes are always noticed. Null recipes and recipes
    /// without an item are dropped from the filtered list.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    private class Filter
    {
        private static void Prefix(InventoryGui __instance, ref List<Recipe> __0)
        {
            var tabs = __instance.GetComponent<Tabs>();
            if (tabs == null) tabs = __instance.gameObject.AddComponent<Tabs>();
            tabs.Ensure(__instance);
            if (!TabsAllowed()) return;
            if (tabs.Selection.All) return;
            var filtered = new List<Recipe>();
            foreach (var recipe in __0)
                if (recipe && recipe.m_item && tabs.MatchesSelected(recipe)) filtered.Add(recipe);
            __0 = filtered;
        }
    }

    /// <summary>
    /// Lives on the InventoryGui object. It builds one column of tab buttons cloned from the repair
    /// button, tracks the selection for the current station, and decides which recipes pass the
    /// filter.
    /// </summary>
    public class Tabs : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives this component and survives rebuilds; it maps a station key to
        /// the selection snapshot last used there.
        /// </summary>
        private static readonly Dictionary<string, int> stationSelections = new();
        private string stationKey;
        private InventoryGui gui;
        internal readonly CategorySelection Selection = new();
        /// <summary>
        /// Starts at -2, a value StationMode never returns, so the first Ensure call always counts
        /// as a station change and runs the reset.
        /// </summary>
        private int mode = -2;
        /// <summary>
        /// root holds the tab column. backingRoot holds the copied repair backings and is placed as
        /// the first sibling under the crafting panel, so the backings draw behind it.
        /// </summary>
        private RectTransform root, backingRoot;
        private SlidingTab repairSlide;
        private TabClickSound clickSound;
        private bool allPinned;
        private Texture2D customHeartTexture;
        private Sprite customHeartSprite;
        private Image houseImage;
        private Texture2D categoryAtlas;
        /// <summary>
        /// Each repair control's original anchored position, recorded once, so offsets never pile
        /// up and OnDestroy can put the control back.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2> repairPositions = new();
        private readonly List<Image> frames = new(), categoryIcons = new();
        private readonly List<Sprite> normalFrames = new(), selectedFrames = new();
        private readonly List<SlidingTab> slidingTabs = new();
        private readonly List<Button> buttons = new();
        private readonly List<Shadow> iconShadows = new();
        private readonly List<Color> inactiveIconColors = new();
        private readonly List<Sprite> categorySprites = new();
        private static readonly string[] Prefabs = { "SwordBlackmetal", "SwordBlackmetal", "ArmorWolfChest", "PickaxeStone", "ArrowBronze", "Torch" };
        /// <summary>
        /// Tooltip keys for the six general tabs, indexed by tab number; index 0 is the all tab.
        /// </summary>
        private static readonly string[] Names = { "all", "weapons", "equipment", "tools", "ammo", "misc" };
        private readonly Dictionary<Sprite, Sprite> monochromeSprites = new();
        private readonly List<Texture2D> monochromeTextures = new();
        /// <summary>
        /// Prefers the station's network object id, which stays the same when the station object is
        /// reloaded, and falls back to the Unity instance id. It returns null when there is no
        /// player or no station, and then nothing is remembered.
        /// </summary>
        private static string CurrentStationKey()
        {
            var player = Player.m_localPlayer;
            if (!player) return null;
            var station = player.GetCurrentCraftingStation();
            if (!station) return null;
            var view = station.GetComponent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            return zdo != null ? "zdo:" + zdo.m_uid : "instance:" + station.GetInstanceID();
        }
        private void RememberSelection()
        {
            if (stationKey != null) stationSelections[stationKey] = Selection.Snapshot;
        }
        public bool FoodMode => mode == 1;
        /// <summary>
        /// Button 0 is "all", so category c belongs to button c + 1. For example, FoodCategory 0 is
        /// tested against button 1. Modes 1 to 3 use food, mead and prep classification. Other
        /// modes try each general tab from 1 up to the last button; with a single button, as in
        /// mode 4, the loop is empty and every recipe is rejected here.
        /// </summary>
        internal bool MatchesSelected(Recipe recipe)
        {
            if (FoodMode)
            {
                var category = Plugin.FoodCategory(recipe);
                return category >= 0 && Selection.Contains(category + 1);
            }
            if (mode == 2) return Selection.Contains(Categories.Mead(recipe.m_item.name) + 1);
            if (mode == 3)
            {
                var category = Categories.Prep(recipe.m_item.name, Plugin.FoodCategory(recipe));
                return category >= 0 && Selection.Contains(category + 1);
            }
            for (var index = 1; index < buttons.Count; index++)
                if (Selection.Contains(index) && Plugin.Matches(recipe, index)) return true;
            return false;
        }
        /// <summary>
        /// Shifts the repair button, the repair panel and its selection overlay up by 64 in modes 0
        /// and 3, always measured from the recorded original. The repair slide animation is then
        /// re-based on the new positions.
        /// </summary>
        private void PositionRepair(InventoryGui owner, int stationMode)
        {
            Transform[] targets =
            {
                Plugin.Field<Button>(owner, "m_repairButton").transform,
                Plugin.Field<Transform>(owner, "m_repairPanel"),
                Plugin.Field<Transform>(owner, "m_repairPanelSelection")
            };
            foreach (var target in targets)
                if (target is RectTransform rect && rect)
                {
                    if (!repairPositions.ContainsKey(rect)) repairPositions[rect] = rect.anchoredPosition;
                    rect.anchoredPosition = repairPositions[rect] + new Vector2(0f,
                        stationMode == 0 || stationMode == 3 ? 64f : 0f);
                }
            if (repairSlide) repairSlide.SetOrigins();
        }
        /// <summary>
        /// Called from the Filter prefix on every recipe list update. In the first phase, a change
        /// of mode or station saves the old selection, tears down the tabs, resets all parallel
        /// lists and restores any saved mask for the new station. In the second phase, the column
        /// is built when the mode has tabs, none exist yet, and ObjectDB is ready.
        /// </summary>
        public void Ensure(InventoryGui owner)
        {
            gui = owner;
            var current = Plugin.StationMode();
            var key = CurrentStationKey();
            PositionRepair(owner, current);
            if (mode != current || stationKey != key)
            {
                RememberSelection();
                stationKey = key;
                if (root)
                {
                    // Destroy only takes effect at the end of the frame, so the object is
                    // deactivated first to hide it right away.
                    root.gameObject.SetActive(false);
                    Destroy(root.gameObject);
                }
                if (backingRoot)
                {
                    backingRoot.gameObject.SetActive(false);
                    Destroy(backingRoot.gameObject);
                }
                root = null;
                backingRoot = null;
                slidingTabs.Clear();
                allPinned = false;
                frames.Clear();
                normalFrames.Clear();
                selectedFrames.Clear();
                buttons.Clear();
                categoryIcons.Clear();
                iconShadows.Clear();
                inactiveIconColors.Clear();
                houseImage = null;
                mode = current;
                Selection.Reset();
                if (stationKey != null && stationSelections.TryGetValue(stationKey, out var savedMask))
                    Selection.Restore(savedMask, mode == 4 ? 1 : mode == 2 ? 4 : FoodMode ? 5 : 6);
            }
            if (mode < 0 || root || !ObjectDB.instance) return;
            int categoryCount = mode == 4 ? 1 : mode == 2 ? 4 : FoodMode ? 5 : 6;
            var repair = Plugin.Field<Button>(owner, "m_repairButton");
            // The repair button is the template for every tab; without it no column is built, and
            // root stays null so the next call tries again.
            if (!repair) return;
            root = new GameObject("CraftingCategoryTabs", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(Plugin.Field<RectTransform>(owner, "m_crafting"), false);
            // The backing layer stretches over the whole crafting panel with zero offsets, so its
            // local space matches the panel's.
            backingRoot = new GameObject("CraftingCategoryBackings", typeof(RectTransform)).GetComponent<RectTransform>();
            backingRoot.SetParent(root.parent, false);
            backingRoot.anchorMin = Vector2.zero;
            backingRoot.anchorMax = Vector2.one;
            backingRoot.offsetMin = backingRoot.offsetMax = Vector2.zero;
            backingRoot.SetAsFirstSibling();
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(1f, 1f);
            var panel = Plugin.Field<Transform>(owner, "m_repairPanel");
            var source = repair.gameObject;
            var sourceRect = (RectTransform)source.transform;
            // World corners 0 and 2 are the repair button's bottom-left and top-right. Converting
            // them into the panel's space gives the button's size as the panel sees it, whatever
            // scaling lies between.
            var repairCorners = new Vector3[4];
            sourceRect.GetWorldCorners(repairCorners);
            var repairBottomLeft = root.parent.InverseTransformPoint(repairCorners[0]);
            var repairTopRight = root.parent.InverseTransformPoint(repairCorners[2]);
            float width = repairTopRight.x - repairBottomLeft.x;
            float height = repairTopRight.y - repairBottomLeft.y;
            // Each tab takes its height plus a 16-unit gap. For example, a 40-high button with 6
            // tabs makes the column 336 high. With the top-right pivot, the column sits directly
            // under the repair button, 16 below it and spanning the same x range.
            root.sizeDelta = new Vector2(width, (height + 16f) * categoryCount);
            root.position = root.parent.TransformPoint(new Vector3(repairTopRight.x,
                repairBottomLeft.y - 16f, repairBottomLeft.z));

            for (var index = 0; index < categoryCount; index++)
            {
                // Copied into a local so each click listener keeps its own index rather than the
                // loop variable.
                int categoryIndex = index;
                var clone = Instantiate(source, root, false);
                // Removes any slide animation copied from the repair button, which gets its own
                // SlidingTab once that button is set up.
                foreach (var animation in clone.GetComponentsInChildren<SlidingTab>(true)) DestroyImmediate(animation);
                clone.name = "Category_" + index;
                var rect = (RectTransform)clone.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
                // Stacks the tabs downwards from the column's top-left. With a height of 40, tab 2
                // sits at y = -112.
                rect.anchoredPosition = new Vector2(0f, -index * (height + 16f));
                rect.sizeDelta = new Vector2(width, height);

                var button = clone.GetComponentInChildren<Button>(true);
                // Must run before the tab is moved into its viewport, because the backing is
                // placed from the tab's anchored position in column space.
                var repairBacking = CopyRepairBacking(panel, repair.transform, rect);
                // A fresh event drops the repair actions cloned along with the button.
                button.onClick = new Button.ButtonClickedEvent();

                // The enabled crafting tabs should identically match the repair control.
                var original = repair.targetGraphic as Image;
                var currentImage = button.targetGraphic as Image;
                if (original && currentImage)
                {
                    // The unselected frame uses the repair button's disabled sprite when it has
                    // one, otherwise the current override sprite. The repair image's own sprite is
                    // kept later as the selected frame.
                    currentImage.sprite = repair.spriteState.disabledSprite ? repair.spriteState.disabledSprite : original.overrideSprite;
                    currentImage.overrideSprite = null;
                    button.transition = Selectable.Transition.ColorTint;
                    var currentStates = button.colors;
                    currentStates.normalColor = Color.white;
                    // Values just above 1 brighten the frame slightly on hover under colour
                    // tinting.
                    currentStates.highlightedColor = new Color(1.08f, 1.08f, 1.08f, 1f);
                    currentStates.selectedColor = Color.white;
                    button.colors = currentStates;
                }
                // Turns off every copied script apart from graphics, the button and the tooltip,
                // so the repair logic cloned with the button does not run on the tabs.
                foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is Graphic) && !(behaviour is Button) && !(behaviour is UITooltip))
                        behaviour.enabled = false;
                var navigation = button.navigation;
                // No automatic navigation, so directional input does not move onto the tabs.
                navigation.mode = Navigation.Mode.None;
                button.navigation = navigation;
                button.onClick.AddListener(() =>
                {
                    // Clicks are ignored while the game's craft timer is zero or more.
                    if (Plugin.Field<float>(gui, "m_craftTimer") >= 0f) return;
                    if (!clickSound) clickSound = gameObject.AddComponent<TabClickSound>();
                    clickSound.Play();
                    // Whether the tab was selected before this click; a tab that gets clicked
                    // while selected retracts until the pointer leaves it.
                    bool wasPinned = Selection.Contains(categoryIndex);
                    // The all tab clears the selection and toggles its own pinned state. Any other
                    // tab goes to the selection's Click together with the tab count and unpins the
                    // all tab.
                    if (categoryIndex == 0)
                    {
                        Selection.Reset();
                        allPinned = !allPinned;
                    }
                    else
                    {
                        Selection.Click(categoryIndex, true, buttons.Count);
                        allPinned = false;
                    }
                    if (wasPinned && categoryIndex < slidingTabs.Count) slidingTabs[categoryIndex].RetractUntilExit();
                    // The new selection is saved before the repaint and panel refresh, so a
                    // station change caused by the refresh cannot lose it.
                    RememberSelection();
                    Paint();
                    Refresh.Invoke(gui, new object[] { true });
                    var scroll = Plugin.Field<Scrollbar>(gui, "m_recipeListScroll");
                    if (scroll) scroll.value = 1f;
                });
                buttons.Add(button);

                // Keep component layout/selected-state siblings, but render only this independent button.
                foreach (var child in clone.GetComponentsInChildren<Button>(true))
                    if (child != button)
                    {
                        child.onClick = new Button.ButtonClickedEvent();
                        child.interactable = false;
                    }
                // Hides child objects whose names mark selection or glow states; the clone's root
                // is left alone.
                foreach (var transform in clone.GetComponentsInChildren<Transform>(true))
                {
                    var transformName = transform.name.ToLowerInvariant();
                    if (transform != clone.transform && (transformName.Contains("selection") || transformName.Contains("selected") || transformName.Contains("glow")))
                        transform.gameObject.SetActive(false);
                }
                Image copiedIcon = null;
                // Clears override sprites, hides glow and selection images, and hides images that
                // look like the repair icon: names with icon or hammer, or repair names that are
                // not the root and not a background or border.
                foreach (var graphic in clone.GetComponentsInChildren<Image>(true))
                {
                    graphic.overrideSprite = null;
                    var graphicName = (graphic.name + " " + (graphic.sprite ? graphic.sprite.name : "")).ToLowerInvariant();
                    if (graphicName.Contains("glow") || graphicName.Contains("selected") || graphicName.Contains("selection"))
                        graphic.enabled = false;
                    else if (graphicName.Contains("icon") || graphicName.Contains("hammer") ||
                             (graphic.transform != clone.transform && graphicName.Contains("repair") &&
                              !graphicName.Contains("bkg") && !graphicName.Contains("background") && !graphicName.Contains("border")))
                    {
                        graphic.enabled = false;
                        copiedIcon = graphic;
                    }
                }
                if (copiedIcon) copiedIcon.enabled = false;
                // frames, normalFrames and selectedFrames hold one entry per tab in button order,
                // and Paint reads them together by index.
                frames.Add(currentImage);
                normalFrames.Add(currentImage ? currentImage.sprite : null);
                selectedFrames.Add(original ? original.sprite : null);

                var tooltip = button.GetComponent<UITooltip>();
                if (!tooltip) tooltip = button.gameObject.AddComponent<UITooltip>();
                // Each key array has exactly as many entries as that mode's tab count: 4 for mode
                // 2, 6 for mode 3, and 5 for food. Mode 4 has one tab and uses Names[0].
                Loc.Tip(tooltip, mode == 2 ? new[] { "all", "restoration", "resistance", "effects" }[index] :
                    mode == 3 ? new[] { "all", "health", "stamina", "eitr", "feasts", "baits" }[index] :
                    FoodMode ? new[] { "all", "health", "stamina", "eitr", "neutral" }[index] : Names[index], "");
                tooltip.m_topic = "";
                var iconParent = (RectTransform)button.transform;
                // The icon is 73% of the button's smaller side; a 48 by 40 button gives 29.2.
                float iconSize = Mathf.Min(iconParent.rect.width, iconParent.rect.height) * 0.73f;
                // Mode 2 takes station icons 1 to 3 and mode 3 takes icons 4 to 8. Food tabs 1 to
                // 3 take icons 4 to 6 and tab 4 takes icon 9. General tabs use the embedded atlas.
                if (mode == 2 || mode == 3)
                {
                    if (index == 0) HouseIcon(iconParent, iconSize);
                    else SpriteIcon(iconParent, StationIcons.Get(mode == 2 ? index : 3 + index), iconSize, "StationCategoryIcon");
                }
                else if (FoodMode)
                {
                    if (index == 0) HouseIcon(iconParent, iconSize);
                    else SpriteIcon(iconParent, StationIcons.Get(index == 4 ? 9 : 3 + index), iconSize, "CauldronCategoryIcon");
                }
                else if (index == 0) HouseIcon(iconParent, iconSize);
                else CustomCategoryIcon(iconParent, index, iconSize);
                // Each icon helper appends one child, so the last child is the icon just made.
                var categoryIcon = iconParent.GetChild(iconParent.childCount - 1).GetComponent<Image>();
                categoryIcons.Add(categoryIcon);
                Shadow iconShadow = null;
                // The house icon gets no shadow. A null entry is still added below so iconShadows
                // stays aligned with the tab index.
                if (categoryIcon && categoryIcon != houseImage)
                {
                    // The dark shadow is only drawn under a selected tab.
                    iconShadow = categoryIcon.gameObject.AddComponent<Shadow>();
                    iconShadow.effectColor = new Color(0f, 0f, 0f, 0.65f);
                    iconShadow.effectDistance = new Vector2(1f, -2f);
                    iconShadow.useGraphicAlpha = true;
                }
                iconShadows.Add(iconShadow);
                // The colour set by SpriteIcon becomes the unselected colour. The fallback is that
                // same translucent black.
                inactiveIconColors.Add(categoryIcon ? categoryIcon.color : new Color(0f, 0f, 0f, 0.62f));

                // The sliding mask belongs to the layout parent, not to the animated foreground.
                var viewport = new GameObject("TabSlideViewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
                viewport.SetParent(root, false);
                viewport.anchorMin = viewport.anchorMax = new Vector2(0f, 1f);
                viewport.pivot = new Vector2(0f, 1f);
                viewport.anchoredPosition = rect.anchoredPosition - new Vector2(12f, 0f);
                viewport.sizeDelta = rect.sizeDelta + new Vector2(12f, 0f);
                rect.SetParent(viewport, false);
                rect.anchoredPosition = new Vector2(12f, 0f);
                var slide = clone.AddComponent<SlidingTab>();
                slide.Initialize(rect, repairBacking, width, viewport, null);
                slidingTabs.Add(slide);
                clone.SetActive(true);
            }
            Paint();
            // Set up once per component and kept across rebuilds. When the repair button shares a
            // parent with the Bkg object, it is first moved to Bkg's sibling index, which changes
            // its draw order relative to Bkg.
            if (!repairSlide)
            {
                var currentRepair = (RectTransform)repair.transform;
                var bkg = root.parent.Find("Bkg");
                if (bkg && currentRepair.parent == bkg.parent) currentRepair.SetSiblingIndex(bkg.GetSiblingIndex());
                repairSlide = repair.gameObject.AddComponent<SlidingTab>();
                repairSlide.Initialize(currentRepair,
                    panel as RectTransform, width, null,
                    Plugin.Field<Transform>(owner, "m_repairPanelSelection") as RectTransform);
                repairSlide.IsRepair = true;
            }
        }
        /// <summary>
        /// Copies the repair panel's image, so each tab gets a backing placed against the tab the
        /// way the panel sits against the repair button. It returns null when there is no panel
        /// image or sprite, and the tab is then set up without a backing.
        /// </summary>
        private RectTransform CopyRepairBacking(Transform panel, Transform repair, RectTransform target)
        {
            if (!panel) return null;
            var source = panel.GetComponent<Image>();
            if (!source || !source.sprite) return null;

            var clone = new GameObject("RepairSimpleBacking", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)clone.transform;
            rect.SetParent(target.parent, false);
            rect.SetAsFirstSibling();
            var original = (RectTransform)panel;
            rect.anchorMin = rect.anchorMax = target.anchorMin;
            rect.pivot = original.pivot;

            // Keep the backing's offset from the repair button, applied to the tab's top-left pivot.
            var parent = target.parent;
            var backingRepairOffset = parent.InverseTransformPoint(panel.position) -
                                      parent.InverseTransformPoint(repair.position);
            var repairPivot = ((RectTransform)repair).pivot;
            // Converts the tab's top-left anchored position to where the repair button's pivot
            // would fall. For a (0.5, 0.5) pivot and a 40 by 40 tab at (0, -56), that point is
            // (20, -76).
            Vector2 shortTabRepairPivot = target.anchoredPosition +
                                          new Vector2(repairPivot.x * target.rect.width,
                                                      (repairPivot.y - 1f) * target.rect.height);
            rect.anchoredPosition = shortTabRepairPivot + new Vector2(backingRepairOffset.x,
                                                                      backingRepairOffset.y);
            rect.sizeDelta = original.rect.size;
            rect.rotation = panel.rotation;
            var originalScale = panel.lossyScale;
            var parentScale = parent.lossyScale;
            // Sets the local scale so the backing's world scale matches the panel's. A panel at
            // world scale 1 under a parent at 0.5 gives a scale of 2.
            rect.localScale = new Vector3(originalScale.x / parentScale.x, originalScale.y / parentScale.y, 1f);

            var image = clone.GetComponent<Image>();
            image.sprite = source.sprite;
            image.type = source.type;
            image.color = source.color;
            image.material = source.material;
            image.preserveAspect = source.preserveAspect;
            image.fillCenter = source.fillCenter;
            image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            image.raycastTarget = false;

            // Keeps the world position while moving the backing under backingRoot, so the
            // placement worked out in the tab's parent is kept.
            rect.SetParent(backingRoot, true);
            return rect;
        }
        /// <summary>
        /// Decodes the embedded heart image once and caches the texture and sprite for the
        /// component's lifetime. It throws when the resource is missing or cannot be decoded, then
        /// adds the icon at 50% black.
        /// </summary>
        private void TamingHeart(RectTransform parent, float size)
        {
            if (!customHeartSprite)
            {
                using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CraftingTabs.Heart.png"))
                {
                    if (stream == null) throw new System.InvalidOperationException("Embedded heart image is missing");
                    using (var buffer = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        customHeartTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        customHeartTexture.name = "CraftingTabsHeart";
                        if (!customHeartTexture.LoadImage(buffer.ToArray())) throw new System.InvalidOperationException("Unable to decode heart PNG");
                        customHeartTexture.filterMode = FilterMode.Bilinear;
                        customHeartTexture.wrapMode = TextureWrapMode.Clamp;
                        customHeartSprite = Sprite.Create(customHeartTexture,
                            new Rect(0f, 0f, customHeartTexture.width, customHeartTexture.height),
                            new Vector2(.5f, .5f), 100f);
                    }
                }
            }
            SpriteIcon(parent, customHeartSprite, size, "CustomHeart");
            parent.Find("CustomHeart").GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);
        }
        /// <summary>
        /// Appends a square, centred icon child that ignores raycasts. It starts as translucent
        /// black, which Paint later swaps for the selected colour, and it is disabled when the
        /// sprite is null.
        /// </summary>
        private void SpriteIcon(RectTransform parent, Sprite sprite, float size, string name)
        {
            var icon = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)icon.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(size, size);
            var image = icon.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = new Color(0f, 0f, 0f, 0.62f);
            image.enabled = sprite;
        }
        /// <summary>
        /// Loads the atlas once. It then cuts six sprites, each trimmed to the opaque pixels of its
        /// grid cell, so categorySprites[0] is the house and entries 1 to 5 are the general tabs.
        /// The texture stays readable after LoadImage, which GetPixels32 needs.
        /// </summary>
        private void LoadCategoryIcons()
        {
            if (categoryAtlas) return;

            // The embedded atlas is a 3x2 grid of category artwork; button 0 is the house.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CraftingTabs.CategoryIcons.png"))
            {
                if (stream == null) throw new System.InvalidOperationException("Category icon atlas is missing");
                using (var buffer = new System.IO.MemoryStream())
                {
                    stream.CopyTo(buffer);
                    categoryAtlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!categoryAtlas.LoadImage(buffer.ToArray())) throw new System.InvalidOperationException("Cannot decode category icons");
                }
            }
            categoryAtlas.filterMode = FilterMode.Bilinear;
            categoryAtlas.wrapMode = TextureWrapMode.Clamp;

            int cellWidth = categoryAtlas.width / 3;
            int cellHeight = categoryAtlas.height / 2;
            var pixels = categoryAtlas.GetPixels32();
            for (var index = 0; index < 6; index++)
            {
                int cellX = (index % 3) * cellWidth;
                // Texture rows count up from the bottom, so cells 0 to 2 use the upper row. In a
                // 600 by 400 atlas, cell 4 starts at x 200, y 0.
                int cellY = (1 - index / 3) * cellHeight;
                // The bounds start inverted, at the far edges, so the first opaque pixel sets
                // them. If no pixel has alpha above 8, max stays below min.
                int minX = cellX + cellWidth, minY = cellY + cellHeight, maxX = cellX, maxY = cellY;
                for (int y = cellY; y < cellY + cellHeight; y++)
                    for (int x = cellX; x < cellX + cellWidth; x++)
                        if (pixels[y * categoryAtlas.width + x].a > 8)
                        {
                            // Per button, trim the invisible gutter.
                            minX = Math.Min(minX, x);
                            minY = Math.Min(minY, y);
                            maxX = Math.Max(maxX, x);
                            maxY = Math.Max(maxY, y);
                        }
                if (maxX < minX || maxY < minY) throw new System.InvalidOperationException("Empty category icon: " + index);

                // Keep a small transparent padding around the trimmed artwork.
                minX = Math.Max(cellX, minX - 2);
                minY = Math.Max(cellY, minY - 2);
                maxX = Math.Min(cellX + cellWidth - 1, maxX + 2);
                maxY = Math.Min(cellY + cellHeight - 1, maxY + 2);

                var sprite = Sprite.Create(categoryAtlas,
                    new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1),
                    new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = "PerfectCraftCategory" + index;
                categorySprites.Add(sprite);
            }
        }
        private void CustomCategoryIcon(RectTransform parent, int index, float size)
        {
            LoadCategoryIcons();
            SpriteIcon(parent, categorySprites[index], size, "CategoryArtwork");
        }
        private void HouseIcon(RectTransform parent, float size)
        {
            CustomCategoryIcon(parent, 0, size);
            houseImage = parent.GetChild(parent.childCount - 1).GetComponent<Image>();
        }
        private void ResolveHouseIcon()
        {}

        /// <summary>
        /// Builds a translucent black icon from an item prefab's inventory icon and returns
        /// silently when the prefab or its ItemDrop is missing. Two prefabs get their own scale,
        /// offset or rotation.
        /// </summary>
        private void Icon(RectTransform parent, string prefab, Vector2 pos, float size)
        {
            var source = ObjectDB.instance.GetItemPrefab(prefab);
            if (!source) return;
            var item = source.GetComponent<ItemDrop>();
            if (!item) return;
            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)icon.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = pos;
            var image = icon.GetComponent<Image>();
            image.sprite = item.m_itemData.GetIcon();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = new Color(0f, 0f, 0f, 0.62f);
            if (prefab == "PickaxeStone")
            {
                rect.localScale = new Vector3(1.15f, 1.15f, 1f);
                rect.anchoredPosition += new Vector2(0f, 5f);
            }
            if (prefab == "ArrowBronze")
            {
                // Forty-five degrees and longer on the frame's diagonal.
                rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
                rect.localScale = new Vector3(1.23f, 1.55f, 1f);
            }
        }
        /// <summary>
        /// Returns an embossed greyscale copy of a sprite, cached per original. A sprite that is
        /// already one of the generated copies is returned unchanged. The copy keeps the source
        /// alpha and sets brightness to clamp01(0.82 + 0.16 × (right − left + up − down)) × 255,
        /// using neighbouring alpha values.
        /// </summary>
        private Sprite Monochrome(Sprite original)
        {
            if (monochromeSprites.ContainsValue(original)) return original;
            if (monochromeSprites.TryGetValue(original, out var cached)) return cached;
            var rect = original.textureRect;
            var texture = original.texture;
            var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Texture2D image = null;
            try
            {
                // Read the live atlas through a render texture, so it need not be readable.
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                image = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why the target is made
                // active first; the finally block restores the previous one.
                image.ReadPixels(rect, 0, 0, false);
                var pixels = image.GetPixels32();
                var source = (Color32[])pixels.Clone();
                int width = image.width, height = image.height;
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        int index = y * width + x;
                        var oldPixel = source[index];
                        // Alpha-mask gradient approximates an embossed edge.
                        float left = x > 0 ? source[index - 1].a / 255f : 0f;
                        float right = x + 1 < width ? source[index + 1].a / 255f : 0f;
                        float up = y > 0 ? source[index - width].a / 255f : 0f;
                        float down = y + 1 < height ? source[index + width].a / 255f : 0f;
                        // Worked example: opaque on the right and clear on the left, with equal
                        // vertical neighbours, gives 0.82 + 0.16 = 0.98, a value of 250. The
                        // opposite edge gives 0.66, a value of 168.
                        float emboss = (right - left + up - down) * .16f;
                        byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(.82f + emboss) * 255f);
                        pixels[index] = new Color32(value, value, value, oldPixel.a);
                    }
                // Undo the flips of a packed atlas sprite.
                if (original.packed)
                {
                    int destinationWidth = image.width, destinationHeight = image.height;
                    var rotation = original.packingRotation;
                    if (rotation == SpritePackingRotation.FlipHorizontal ||
                        rotation == SpritePackingRotation.FlipVertical ||
                        rotation == SpritePackingRotation.Rotate180)
                    {
                        var arranged = new Color32[pixels.Length];
                        for (int y = 0; y < destinationHeight; y++)
                            for (int x = 0; x < destinationWidth; x++)
                            {
                                int sourceX = rotation == SpritePackingRotation.FlipHorizontal ||
                                              rotation == SpritePackingRotation.Rotate180
                                    ? destinationWidth - 1 - x : x;
                                int sourceY = rotation == SpritePackingRotation.FlipVertical ||
                                              rotation == SpritePackingRotation.Rotate180
                                    ? destinationHeight - 1 - y : y;
                                arranged[y * destinationWidth + x] = pixels[sourceY * destinationWidth + sourceX];
                            }
                        pixels = arranged;
                    }
                }
                image.SetPixels32(pixels);
                // Making the texture non-readable after upload frees its CPU-side copy, and
                // nothing reads its pixels later.
                image.Apply(false, true);
                image.filterMode = FilterMode.Bilinear;
                image.wrapMode = TextureWrapMode.Clamp;
                var sprite = Sprite.Create(image, new Rect(0f, 0f, image.width, image.height), new Vector2(.5f, .5f), 100f);
                monochromeTextures.Add(image);
                monochromeSprites.Add(original, sprite);
                return sprite;
            }
            catch
            {
                // On failure the half-made texture is destroyed before the exception goes on, so
                // only finished sprites are cached.
                if (image) Destroy(image);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// In food and prep modes, tabs 1 to 3 use the inventory grid's health, stamina and eitr
        /// food colours. Every other tab uses white.
        /// </summary>
        private Color SelectedColor(int index)
        {
            if ((FoodMode || mode == 3) && index > 0 && index < 4)
            {
                var grid = gui.GetComponentInChildren<InventoryGrid>(true);
                if (grid) return Plugin.Field<Color>(grid,
                    index == 1 ? "m_foodHealthColor" : index == 2 ? "m_foodStaminaColor" : "m_foodEitrColor");
            }
            return Color.white;
        }

        /// <summary>
        /// The lists are read in parallel by tab index. Tab 0's pinned state follows allPinned
        /// rather than the selection. Frames switch to the selected sprite only when one was
        /// captured.
        /// </summary>
        private void Paint()
        {
            for (var index = 0; index < frames.Count; index++)
            {
                bool selected = Selection.Contains(index);
                if (index < slidingTabs.Count) slidingTabs[index].Pinned = index == 0 ? allPinned : selected;
                if (frames[index]) frames[index].sprite = selected && selectedFrames[index] ? selectedFrames[index] : normalFrames[index];
                if (iconShadows[index]) iconShadows[index].enabled = selected;
                if (categoryIcons[index]) categoryIcons[index].color = selected ? SelectedColor(index) : inactiveIconColors[index];
            }
        }
        /// <summary>
        /// Runs every frame once the column exists, and hides the tabs and backings whenever the
        /// current station has no tab mode.
        /// </summary>
        private void Update()
        {
            if (!root) return;
            ResolveHouseIcon();
            bool visible = Plugin.TabsAllowed();
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
            if (backingRoot && backingRoot.gameObject.activeSelf != visible) backingRoot.gameObject.SetActive(visible);
            // The game's crafting panel update may disable these buttons.
            foreach (var button in buttons)
                if (button && !button.interactable) button.interactable = true;
        }
        /// <summary>
        /// Saves the selection and frees every generated texture and sprite. It also puts each
        /// recorded repair control back at its original position and removes the tab and backing
        /// hierarchies.
        /// </summary>
        private void OnDestroy()
        {
            if (clickSound) DestroyImmediate(clickSound);
            if (repairSlide) DestroyImmediate(repairSlide);
            RememberSelection();
            foreach (var icon in categorySprites) if (icon) Destroy(icon);
            if (categoryAtlas) Destroy(categoryAtlas);
            foreach (var icon in monochromeSprites.Values) if (icon) Destroy(icon);
            foreach (var texture in monochromeTextures) if (texture) Destroy(texture);
            if (customHeartSprite) Destroy(customHeartSprite);
            if (customHeartTexture) Destroy(customHeartTexture);
            foreach (var position in repairPositions)
                if (position.Key) position.Key.anchoredPosition = position.Value;
            if (root) Destroy(root.gameObject);
            if (backingRoot) Destroy(backingRoot.gameObject);
        }
    }
}
