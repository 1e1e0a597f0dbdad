/*
 * Adds a debug-mode item catalog to the inventory screen, from which the local player can grant
 * themselves any item. Update runs every frame. It builds a star toggle between the armour and
 * weight displays the first time it is allowed, keeps it placed there, and closes the catalog
 * whenever debug mode or the inventory goes away. Opening builds the panel once, loads one entry
 * per distinct item from ObjectDB, and filters them by category tab and search text. A fixed pool
 * of 40 cells is repositioned as the list scrolls. Harmony patches route filter typing away from
 * game controls and close the catalog when the inventory hides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftingTabs
{
    /// <summary>
    /// The single live instance is published through Current, which the static Visible property and
    /// both Harmony patches read.
    /// </summary>
    public class ItemCatalog : MonoBehaviour
    {
        /// <summary>
        /// One catalog row: the item prefab, its localized display name and a category that indexes
        /// Labels.
        /// </summary>
        class Entry
        {
            internal GameObject Prefab;
            internal string Name;
            internal int Category;
        }

        /// <summary>
        /// A pooled slot cloned from the inventory grid's element prefab; Entry is null while the
        /// slot is hidden.
        /// </summary>
        class Cell
        {
            internal RectTransform Root;
            internal Image Icon;
            internal TMP_Text Count;
            internal UITooltip Tip;
            internal Entry Entry;
        }

        /// <summary>
        /// A cell at column c and row r sits at (c * Pitch, -r * Pitch), so eight columns span 560
        /// units, which is the content width.
        /// </summary>
        const int Columns = 8;
        const float Pitch = 70f;
        const float CellSize = 64f;
        /// <summary>
        /// Four rows of Pitch fill the viewport. The 40-cell pool covers five rows, so a partly
        /// scrolled row still has cells.
        /// </summary>
        const float ViewportHeight = 280f;
        /// <summary>
        /// The array index is the category number, and each label is also a Loc key. Index 0
        /// switches the category test off in ApplyFilter.
        /// </summary>
        static readonly string[] Labels = { "all", "weapons", "equipment", "ammo", "tools", "food", "meads", "materials", "trophies", "misc", "dev" };

        /// <summary>
        /// entries holds every distinct item in display order; filtered is the subset the current
        /// tab and search text allow.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();
        readonly List<Entry> filtered = new List<Entry>();
        readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// Tab images run parallel to Labels, so tabs[i] belongs to category i.
        /// </summary>
        readonly List<Image> tabs = new List<Image>();
        internal static ItemCatalog Current;
        InventoryGui gui;
        RectTransform toggle, toggleBacking, overlay, panel, content;
        Image toggleFace;
        TMP_InputField filter;
        TMP_Text hint;
        ScrollRect scroll;
        Sprite fieldSprite, normalButton, activeButton;
        TMP_Text font;
        /// <summary>
        /// firstRow caches the first row drawn. -1 forces the next RefreshCells to redraw every
        /// cell.
        /// </summary>
        int selectedCategory, firstRow = -1;
        /// <summary>
        /// While set, RefreshCells returns at once so it never reads a half-built filtered list.
        /// </summary>
        bool rebuilding;
        /// <summary>
        /// The language the entries were localized in; Update reloads when Loc.Language differs.
        /// </summary>
        string catalogLanguage;
        Texture2D starTexture;
        Sprite starSprite;

        /// <summary>
        /// Requires the overlay to exist and be active, so it is false before the panel is first
        /// built.
        /// </summary>
        internal static bool Visible => Current && Current.overlay && Current.overlay.gameObject.activeSelf;
        /// <summary>
        /// Both a local player and debug mode are needed; every entry point checks this before
        /// acting.
        /// </summary>
        internal static bool Allowed => Player.m_localPlayer && Player.m_debugMode;

        void Awake()
        {
            Current = this;
        }

        /// <summary>
        /// Per-frame driver: find the GUI, build and show or hide the toggle, close when not
        /// allowed, place the toggle, then keep an open catalog current.
        /// </summary>
        void Update()
        {
            if (!gui)
                gui = InventoryGui.instance;
            if (!gui)
                return;

            // The toggle is created lazily, the first frame the inventory is open in debug mode.
            if (!toggle && Allowed && InventoryGui.IsVisible())
                BuildToggle();
            if (toggle)
                toggle.gameObject.SetActive(Allowed && InventoryGui.IsVisible());
            if (toggleBacking)
                toggleBacking.gameObject.SetActive(Allowed && InventoryGui.IsVisible());
            // Close tests each member before using it, so calling it every hidden frame costs
            // little and works before anything is built.
            if (!Allowed || !InventoryGui.IsVisible())
            {
                Close();
                return;
            }
            if (toggle)
            {
                Transform armour = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent;
                Transform weight = Plugin.Field<TMP_Text>(gui, "m_weight").transform.parent;
                // The anchor is the midpoint of the armour and weight elements, raised 6 units.
                // TransformVector converts local units to world units so the offset scales with
                // the HUD.
                Vector3 anchor = (armour.position + weight.position) * .5f + toggle.parent.TransformVector(new Vector3(0f, 6f, 0f));
                // The button sits 6 units right of its backing, which stays on the anchor.
                toggle.position = anchor + toggle.parent.TransformVector(new Vector3(6f, 0f, 0f));
                if (toggleBacking)
                    toggleBacking.position = anchor;
            }
            if (Visible)
            {
                // A language switch changes names and their sort order, so entries are rebuilt and
                // the filter reapplied.
                if (catalogLanguage != Loc.Language)
                {
                    LoadEntries();
                    ApplyFilter();
                }
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Close();
                    return;
                }
                // Fit runs every frame so the panel follows HUD moves. RefreshCells does real work
                // only when the scroll crosses a row.
                Fit();
                RefreshCells();
            }
        }

        /// <summary>
        /// Borrows the crafting station label's font and the repair button's sprites. normalButton
        /// is the repair button's disabled sprite if it has one, otherwise the same sprite as
        /// activeButton.
        /// </summary>
        void BuildToggle()
        {
            font = Plugin.Field<TMP_Text>(gui, "m_craftingStationName");
            Button repair = Plugin.Field<Button>(gui, "m_repairButton");
            Image repairImage = repair.targetGraphic as Image;
            normalButton = repair.spriteState.disabledSprite ? repair.spriteState.disabledSprite : repairImage.sprite;
            activeButton = repairImage.sprite;

            Transform parent = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.parent;
            toggle = NativeSkin.Rect("PerfectCraftTableDebug", parent, 0f, 0f, CellSize, CellSize);
            toggle.pivot = new Vector2(.5f, .5f);
            // The 64-unit button is drawn at 80% scale.
            toggle.localScale = new Vector3(.8f, .8f, 1f);
            // Reuse the Armor tab's own background.
            Image tab = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.Find("bkg").GetComponent<Image>();
            toggleBacking = NativeSkin.Rect("PerfectCraftTableDebugBacking", parent, 0f, 0f, 80f, 72f);
            toggleBacking.pivot = new Vector2(.5f, .5f);
            toggleBacking.localScale = Vector3.one;
            Image backing = NativeSkin.Image(toggleBacking, tab.sprite, tab.color);
            backing.material = tab.material;
            backing.type = tab.type;
            backing.raycastTarget = false;
            Transform firstIcon = parent.Find("Bkg");
            // Placing the backing at the sibling index of "Bkg" puts it ahead of that element in
            // draw order, so it renders beneath it.
            toggleBacking.SetSiblingIndex(firstIcon ? firstIcon.GetSiblingIndex() : 0);
            toggleFace = NativeSkin.Image(toggle, normalButton, Color.white);
            Button button = toggle.gameObject.AddComponent<Button>();
            button.targetGraphic = toggleFace;
            button.onClick.AddListener(Toggle);
            // Navigation is turned off so keyboard or gamepad navigation cannot move selection
            // onto the button.
            var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
            // raycastTarget is off so clicks on the star pass through to the button underneath.
            Image star = NativeSkin.Image(NativeSkin.Rect("Star", toggle, 10f, 10f, 44f, 44f), LoadStar(), Color.white);
            star.preserveAspect = true; star.raycastTarget = false;
            UITooltip tip = toggle.gameObject.AddComponent<UITooltip>();
            Loc.Tip(tip, "catalog", " (debugmode)");
        }

        /// <summary>
        /// Loads the embedded PNG once and caches both the texture and the sprite. It then crops
        /// the sprite to the pixels with alpha above 8, plus a 2-pixel margin clamped to the image.
        /// For example, in a 64-wide image whose visible pixels span x 10 to 50, the rect runs from
        /// 8 to 52, 45 pixels wide. It throws if the resource is missing, the PNG fails to load, or
        /// every pixel is transparent.
        /// </summary>
        Sprite LoadStar()
        {
            if (starSprite)
                return starSprite;
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("CraftingTabs.CatalogStar.png"))
            {
                if (stream == null)
                    throw new InvalidOperationException("Catalog star resource missing");
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // dimensions.
                    starTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!starTexture.LoadImage(ms.ToArray()))
                        throw new InvalidOperationException("Invalid catalog star PNG");
                }
            }
            starTexture.filterMode = FilterMode.Bilinear;
            starTexture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = starTexture.GetPixels32();
            int width = starTexture.width;
            int height = starTexture.height;
            // Bounds start inverted (left at width, right at 0) so the first qualifying pixel sets
            // them all.
            int left = width;
            int bottom = height;
            int right = 0;
            int top = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y * width + x].a <= 8)
                        continue;
                    left = Math.Min(x, left);
                    bottom = Math.Min(y, bottom);
                    right = Math.Max(x, right);
                    top = Math.Max(y, top);
                }
            }

            // The bounds stay inverted only when no pixel passed the alpha test.
            if (left > right || bottom > top)
                throw new InvalidOperationException("Empty catalog star");
            left = Math.Max(0, left - 2);
            bottom = Math.Max(0, bottom - 2);
            right = Math.Min(width - 1, right + 2);
            top = Math.Min(height - 1, top + 2);
            starSprite = Sprite.Create(starTexture, new Rect(left, bottom, right - left + 1, top - bottom + 1),
                new Vector2(.5f, .5f), 100f);
            return starSprite;
        }

        /// <summary>
        /// Click handler for the star button; it flips the catalog between open and closed.
        /// </summary>
        void Toggle()
        {
            if (!Allowed)
                return;
            if (Visible)
                Close();
            else
                Open();
        }

        /// <summary>
        /// The panel is built once. Entries are reloaded on every open, and the search text and tab
        /// are reset to "all".
        /// </summary>
        void Open()
        {
            if (!Allowed || !InventoryGui.IsVisible())
                return;
            if (!overlay)
                BuildPanel();
            LoadEntries();
            // Setting the text without notification avoids running ApplyFilter through
            // onValueChanged, which the explicit call just below would repeat.
            filter.SetTextWithoutNotify("");
            selectedCategory = 0;
            ApplyFilter();
            overlay.gameObject.SetActive(true);
            // Making the overlay the last sibling draws it above the rest of the inventory GUI.
            overlay.SetAsLastSibling();
            toggleFace.sprite = activeButton;
            Fit();
        }

        /// <summary>
        /// DeactivateInputField drops typing focus, so the Focus patch stops reporting chat focus
        /// once the catalog closes.
        /// </summary>
        void Close()
        {
            if (overlay)
                overlay.gameObject.SetActive(false);
            if (filter)
                filter.DeactivateInputField();
            if (toggleFace)
                toggleFace.sprite = normalButton;
        }

        /// <summary>
        /// GetWorldCorners writes the bottom-left corner first. The panel's top-left pivot is
        /// placed there, 18 parent units lower, so the panel hangs just below the player inventory
        /// background.
        /// </summary>
        void Fit()
        {
            // Match the engine's own placement so the panel follows every HUD/resolution transform.
            RectTransform ownerBkg = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.parent.Find("Bkg") as RectTransform;
            Vector3[] corners = new Vector3[4];
            ownerBkg.GetWorldCorners(corners);
            panel.localScale = Vector3.one;
            panel.position = corners[0] + ownerBkg.parent.TransformVector(new Vector3(0f, -18f, 0f));
        }

        /// <summary>
        /// Builds the overlay once, in this order: a full-screen overlay holding the panel, wood
        /// frame, title, search field, scrolling item area with scrollbar, cell pool, category
        /// tabs, hint line and close button. The overlay is left inactive for Open to show.
        /// </summary>
        void BuildPanel()
        {
            cells.Clear();
            tabs.Clear();
            fieldSprite = NativeSkin.Find("text_field");
            RectTransform parent = (RectTransform)Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.parent.parent;
            overlay = NativeSkin.Rect("PerfectCraftTableCatalog", parent, 0f, 0f, 0f, 0f);
            // Zero offsets with 0-to-1 anchors stretch the overlay over the whole parent.
            overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one; overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            panel = NativeSkin.Rect("Panel", overlay, 0f, 0f, 718f, 390f);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 1f);
            panel.anchoredPosition = Vector2.zero;

            Transform frame = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.parent.Find("Bkg");
            Image frameImage = frame ? frame.GetComponent<Image>() : null;
            // Uses the inventory background's sprite, colour and material when that object exists,
            // so the panel matches it; otherwise it falls back to the "woodpanel" sprite.
            Image wood = NativeSkin.Image(NativeSkin.Rect("Wood", panel, 0f, 0f, 590f, 390f),
                frameImage ? frameImage.sprite : NativeSkin.Find("woodpanel"), frameImage ? frameImage.color : Color.white);
            wood.type = Image.Type.Sliced;
            if (frameImage)
            {
                wood.material = frameImage.material;
                wood.pixelsPerUnitMultiplier = frameImage.pixelsPerUnitMultiplier;
            }

            Loc.Set(NativeSkin.Text(panel, font, "", 215f, 10f, 350f, 36f, 24f), "catalog");
            RectTransform filterRect = NativeSkin.Rect("CatalogFilter", panel, 18f, 12f, 190f, 32f);
            Image filterImage = NativeSkin.Image(filterRect, fieldSprite, Color.white);
            RectTransform viewport = NativeSkin.Rect("TextViewport", filterRect, 10f, 2f, 170f, 28f);
            // The RectMask2D clips typed text to the field's inner area.
            viewport.gameObject.AddComponent<RectMask2D>();
            TMP_Text text = NativeSkin.Text(viewport, font, "", 0f, 0f, 170f, 28f, 18f);
            text.alignment = TextAlignmentOptions.Left;
            TMP_Text placeholder = NativeSkin.Text(viewport, font, "", 0f, 0f, 170f, 28f, 18f);
            placeholder.alignment = TextAlignmentOptions.Left;
            filter = filterRect.gameObject.AddComponent<TMP_InputField>();
            filter.targetGraphic = filterImage;
            filter.textViewport = viewport;
            filter.textComponent = text;
            filter.placeholder = placeholder;
            filter.characterLimit = 100;
            filter.richText = false;
            filter.lineType = TMP_InputField.LineType.SingleLine;
            // Every edit refilters, which also resets the scroll to the top.
            filter.onValueChanged.AddListener(value => ApplyFilter());
            NativeSkin.Field(filter, fieldSprite);

            RectTransform itemsFrame = NativeSkin.Rect("ItemsViewport", panel, 15f, 60f, 560f, ViewportHeight);
            NativeSkin.Image(itemsFrame, null, Color.clear);
            itemsFrame.gameObject.AddComponent<RectMask2D>();
            // Content starts at viewport height; ApplyFilter sets its real height from the match
            // count.
            content = NativeSkin.Rect("Items", itemsFrame, 0f, 0f, 560f, ViewportHeight);
            scroll = itemsFrame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = itemsFrame;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Inherit the recipe list's wheel distance.
            ScrollRect recipeScroll = Plugin.Field<Scrollbar>(gui, "m_recipeListScroll").GetComponentInParent<ScrollRect>();
            // If the recipe list has no ScrollRect above its scrollbar, 3000 is used instead.
            scroll.scrollSensitivity = recipeScroll ? recipeScroll.scrollSensitivity : 3000f;
            scroll.inertia = false;
            // Reuse the engine's styled scrollbar at the viewport's right edge.
            Scrollbar barPrefab = Plugin.Field<Scrollbar>(gui, "m_recipeListScroll");
            Scrollbar bar = UnityEngine.Object.Instantiate(barPrefab, panel, false);
            bar.name = "CatalogScrollbar";
            // A fresh event drops any listeners copied along with the recipe scrollbar.
            bar.onValueChanged = new Scrollbar.ScrollEvent();
            bar.gameObject.SetActive(true);
            RectTransform rail = (RectTransform)bar.transform;
            rail.anchorMin = rail.anchorMax = rail.pivot = new Vector2(0f, 1f);
            // The bar sits at x 577, just right of the 560-wide viewport that starts at x 15, and
            // at the viewport's top.
            rail.anchoredPosition = new Vector2(577f, -60f);
            rail.sizeDelta = new Vector2(8f, ViewportHeight);
            rail.localScale = Vector3.one;
            scroll.verticalScrollbar = bar;
            bar.direction = Scrollbar.Direction.BottomToTop;
            Transform playerPanel = Plugin.Field<TMP_Text>(gui, "m_armor").transform.parent.parent;
            // The player's inventory grid supplies the element prefab, so cells look like real
            // inventory slots.
            InventoryGrid sample = playerPanel.GetComponentInChildren<InventoryGrid>(true);
            for (int i = 0; i < 40; i++)
            {
                Cell cell = new Cell();
                GameObject instance = Instantiate(sample.m_elementPrefab, content);
                instance.name = "CatalogItem";
                instance.SetActive(true);
                cell.Root = (RectTransform)instance.transform;
                cell.Root.anchorMin = cell.Root.anchorMax = cell.Root.pivot = new Vector2(0f, 1f);
                cell.Root.localScale = Vector3.one;
                InventoryElement copy = instance.GetComponent<InventoryElement>();
                // The cloned element's own logic and click event are switched off; clicks go
                // through CatalogCell instead.
                copy.enabled = false;
                copy.m_button.onClick = new Button.ButtonClickedEvent();
                var navigation = copy.m_button.navigation; navigation.mode = Navigation.Mode.None; copy.m_button.navigation = navigation;
                // Only graphics, buttons and tooltips stay active, and of the graphics only the
                // button background, icon and amount stay enabled.
                foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is Graphic) && !(behaviour is Button) && !(behaviour is UITooltip))
                        behaviour.enabled = false;
                foreach (Graphic graphic in instance.GetComponentsInChildren<Graphic>(true))
                    if (graphic != copy.m_button.targetGraphic && graphic != copy.m_icon && graphic != copy.m_amount)
                        graphic.enabled = false;
                cell.Icon = copy.m_icon;
                cell.Icon.gameObject.SetActive(true);
                cell.Icon.enabled = true;
                cell.Count = copy.m_amount;
                cell.Count.gameObject.SetActive(true);
                cell.Count.enabled = true;
                cell.Tip = copy.m_tooltip;
                CatalogCell clickHandler = cell.Root.gameObject.AddComponent<CatalogCell>();
                // The lambda reads cell.Entry when the click happens, so reassignments made in
                // RefreshCells apply. Each loop pass declares its own cell, so each handler
                // captures a different one.
                clickHandler.Click = which => Give(cell.Entry, which);
                cells.Add(cell);
            }

            Sprite buttonSprite = NativeSkin.Find("button");
            for (int i = 0; i < Labels.Length; i++)
            {
                // A per-pass copy of i, so each tab's listener keeps its own category number.
                int index = i;
                // Tabs stack downward at 33-unit steps, 31 units tall, to the right of the
                // scrollbar.
                RectTransform tabRect = NativeSkin.Rect("Category" + i, panel, 594f, 12f + i * 33f, 
                    120f, 31f);
                Image image = NativeSkin.Image(tabRect, buttonSprite, Color.white);
                tabs.Add(image);
                Button button = tabRect.gameObject.AddComponent<Button>();
                button.targetGraphic = image;
                var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
                Loc.Set(NativeSkin.Text(tabRect, font, "", 2f, 0f, 116f, 31f,
                    i == 2 || i == 3 || i == 4 ? 14f : 17f), Labels[i]);
                button.onClick.AddListener(() =>
                {
                    selectedCategory = index;
                    ApplyFilter();
                });
            }

            hint = NativeSkin.Text(panel, font, "", 15f, 342f, 560f, 22f, 15f);
            Loc.Set(hint, "controls");
            RectTransform back = NativeSkin.Rect("Close", panel, 445f, 364f, 130f, 24f);
            Image backImage = NativeSkin.Image(back, buttonSprite, Color.white);
            Button backButton = back.gameObject.AddComponent<Button>();
            backButton.targetGraphic = backImage;
            backButton.onClick.AddListener(Close);
            Loc.Set(NativeSkin.Text(back, font, "", 0f, 0f, 130f, 24f, 16f), "close");
            overlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// The language is recorded first, so a missing ObjectDB leaves the list empty until the
        /// language changes or the catalog is reopened. Items that some recipe produces are visited
        /// before the others. Whenever two prefabs share a name or a behaviour key, the recipe
        /// item's copy therefore survives. The final sort by localized name decides the display
        /// order.
        /// </summary>
        void LoadEntries()
        {
            catalogLanguage = Loc.Language;
            entries.Clear();
            if (!ObjectDB.instance)
                return;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> seenBehaviour = new HashSet<string>(StringComparer.Ordinal);
            // List items that have a recipe ahead of the rest.
            HashSet<GameObject> recipeItems = new HashSet<GameObject>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_item)
                    recipeItems.Add(recipe.m_item.gameObject);
            // This ordering only decides which duplicate is kept; the Sort below sets the order
            // shown.
            foreach (GameObject prefab in ObjectDB.instance.m_items.Where(p => p).OrderByDescending(p => recipeItems.Contains(p)).ThenBy(p => p.name, StringComparer.Ordinal))
            {
                if (!prefab || !seen.Add(prefab.name))
                    continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (!drop || drop.m_itemData == null)
                    continue;
                ItemDrop.ItemData data = drop.m_itemData;
                // Items with no stack size, no icons or no current icon are skipped, since a cell
                // could not show or grant them.
                if (data.m_shared == null || data.m_shared.m_maxStackSize < 1 || data.m_shared.m_icons == null || data.m_shared.m_icons.Length == 0 || !data.GetIcon())
                    continue;
                ItemDrop.ItemData.SharedData sh = data.m_shared;
                // The key joins identity fields, icon, damage JSON, food values, status effect
                // names, stack size, armour and skill. Prefabs whose keys match are treated as one
                // item.
                string behaviourKey = CatalogRules.Identity(sh.m_name, sh.m_description, sh.m_itemType.ToString(),
                    data.GetIcon().GetInstanceID().ToString()) +
                    "\n" + JsonUtility.ToJson(sh.m_damages) + "\n" + sh.m_food + '/' + sh.m_foodStamina + '/' + sh.m_foodEitr +
                    "\n" + (sh.m_attackStatusEffect ? sh.m_attackStatusEffect.name : "") + '/' + (sh.m_equipStatusEffect ? sh.m_equipStatusEffect.name : "") + '/' + (sh.m_consumeStatusEffect ? sh.m_consumeStatusEffect.name : "") +
                    // Stack size, armour and skill also tell otherwise identical items apart.
                    "\n" + sh.m_maxStackSize + '/' + sh.m_armor + '/' + sh.m_armorPerLevel + '/' + sh.m_skillType;
                if (!seenBehaviour.Add(behaviourKey))
                    continue;
                // A name that still starts with "$" or comes out empty is passed to
                // CatalogRules.Category as a separate flag.
                string name = Localization.instance.Localize(sh.m_name);
                entries.Add(new Entry
                {
                    Prefab = prefab,
                    Name = name,
                    Category = CatalogRules.Category(prefab.name, data.m_shared.m_itemType.ToString(), data.m_shared.m_skillType.ToString(),
                        data.m_shared.m_buildPieces != null, data.m_shared.m_food, data.m_shared.m_foodStamina, data.m_shared.m_foodEitr,
                        name.StartsWith("$") || string.IsNullOrEmpty(name))
                });
            }
            // Names compare case-insensitively in the current culture. Equal names fall back to an
            // ordinal comparison of prefab names, so the order is stable.
            entries.Sort((a, b) =>
            {
                int result = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                return result == 0 ? StringComparer.Ordinal.Compare(a.Prefab.name, b.Prefab.name) : result;
            });
        }

        /// <summary>
        /// Rebuilds filtered from entries using the selected tab and the trimmed search text. It
        /// then sizes the content to the matching rows, for example 45 matches giving ceil(45 / 8)
        /// = 6 rows, or 420 units, and never less than 280. Finally it scrolls to the top,
        /// highlights the tab and redraws the cells.
        /// </summary>
        void ApplyFilter()
        {
            rebuilding = true;
            filtered.Clear();
            string needle = filter.text.Trim();
            foreach (Entry entry in entries)
            {
                if (selectedCategory != 0 && entry.Category != selectedCategory)
                    continue;
                if (CatalogRules.Matches(entry.Name, entry.Prefab.name, needle))
                    filtered.Add(entry);
            }
            content.sizeDelta = new Vector2(560f, Mathf.Max(ViewportHeight, Mathf.Ceil(filtered.Count / (float)Columns) * Pitch));
            scroll.StopMovement();
            content.anchoredPosition = Vector2.zero;
            scroll.verticalNormalizedPosition = 1f;
            // Clearing the cache makes RefreshCells redraw even though the scroll is back at row
            // 0.
            firstRow = -1;
            Sprite buttonSprite = NativeSkin.Find("button"), activeSprite = NativeSkin.Find("button_pressed");
            for (int i = 0; i < tabs.Count; i++)
                tabs[i].sprite = i == selectedCategory && activeSprite ? activeSprite : buttonSprite;
            Loc.Set(hint, filtered.Count == 0 ? "empty" : "controls");
            rebuilding = false;
            RefreshCells();
        }

        /// <summary>
        /// Maps pool cell i to entry first * 8 + i, where first is the topmost visible row. For
        /// example, a scroll offset of 150 gives row 2, so the cells show entries 16 to 55. Cells
        /// past the end of filtered are hidden and have their Entry cleared.
        /// </summary>
        void RefreshCells()
        {
            if (rebuilding || !content)
                return;
            // Scrolling down raises the content's y offset. Max clamps the negative values an
            // overscroll could give.
            int first = Mathf.Max(0, Mathf.FloorToInt(content.anchoredPosition.y / Pitch));
            // Cells are rewritten only when the top row changes, not on every frame.
            if (first == firstRow)
                return;
            firstRow = first;
            for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
            {
                int entryIndex = first * Columns + cellIndex;
                Cell cell = cells[cellIndex];
                bool valid = entryIndex < filtered.Count;
                cell.Root.gameObject.SetActive(valid);
                cell.Entry = valid ? filtered[entryIndex] : null;
                if (!valid)
                    continue;
                // Position comes from the entry index, not the cell index, so cells lie at their
                // true row inside the scrolled content.
                cell.Root.anchoredPosition = new Vector2((entryIndex % Columns) * Pitch, -(entryIndex / Columns) * Pitch);
                ItemDrop.ItemData data = cell.Entry.Prefab.GetComponent<ItemDrop>().m_itemData;
                cell.Icon.sprite = data.GetIcon();
                // The amount label shows the stack size over itself, which is the amount a left
                // click grants.
                cell.Count.text = data.m_shared.m_maxStackSize + "/" + data.m_shared.m_maxStackSize;
                cell.Tip.m_topic = cell.Entry.Name;
                Loc.Tip(cell.Tip, "controls", "");
            }
        }

        /// <summary>
        /// A left click grants a full stack and a right click grants one item; other buttons do
        /// nothing. The catalog must be allowed and open, and the inventory visible. The hint line
        /// reports a full inventory, a success or a failure.
        /// </summary>
        void Give(Entry entry, PointerEventData.InputButton button)
        {
            if (!Allowed || !Visible || !InventoryGui.IsVisible() || entry == null || !entry.Prefab)
                return;
            if (button != PointerEventData.InputButton.Left && button != PointerEventData.InputButton.Right)
                return; // Ignore the other mouse buttons.
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData data = entry.Prefab.GetComponent<ItemDrop>().m_itemData;
            int amount = button == PointerEventData.InputButton.Left ? data.m_shared.m_maxStackSize : 1;
            // The space check comes first, so a full inventory gets the "full" message rather than
            // a failed add.
            if (!inventory.CanAddItem(entry.Prefab, amount))
            {
                Loc.Set(hint, "full");
                return;
            }
            ItemDrop.ItemData granted = inventory.AddItem(entry.Prefab.name, amount, 1, 0, 0L, "", new Vector2i(-1, -1), true, false, false);
            if (granted != null)
                Loc.Set(hint, "added", entry.Name, amount);
            else
                Loc.Set(hint, "failed");
        }

        /// <summary>
        /// Destroys the star assets and the UI this component created. Current is cleared only if
        /// it still points here, so a newer instance keeps it.
        /// </summary>
        void OnDestroy()
        {
            if (starSprite)
                UnityEngine.Object.Destroy(starSprite);
            if (starTexture)
                UnityEngine.Object.Destroy(starTexture);
            if (toggle)
                UnityEngine.Object.Destroy(toggle.gameObject);
            if (toggleBacking)
                UnityEngine.Object.Destroy(toggleBacking.gameObject);
            if (overlay)
                UnityEngine.Object.Destroy(overlay.gameObject);
            if (Current == this)
                Current = null;
        }

        // Treat the focused filter as chat so keystrokes do not reach game controls.
        [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        class Focus
        {
            /// <summary>
            /// While the filter has focus, Chat.HasFocus reports true.
            /// </summary>
            static void Postfix(ref bool __result)
            {
                if (Visible && ItemCatalog.Current.filter && ItemCatalog.Current.filter.isActiveAndEnabled && ItemCatalog.Current.filter.isFocused)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        class Hide
        {
            /// <summary>
            /// Closes the catalog before the inventory hides, which also drops focus from the
            /// search field.
            /// </summary>
            static void Prefix()
            {
                if (Current)
                    Current.Close();
            }
        }
    }
}
