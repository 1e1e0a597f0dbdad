using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Plays the host's part: loads the plug-in as the mod loader does, builds the game, and takes world
/// and player lines, letting one frame pass after each. Run returns what the line printed.
/// </summary>
public sealed class Host : IDisposable {
  /// <summary>
  /// manager carries the plug-in component, so destroying it unloads the plug-in. prefabs is an
  /// inactive parent for templates. world parents placed station copies. canvas is the root that
  /// Visible searches.
  /// </summary>
  GameObject manager, prefabs, world, canvas;
  /// <summary>
  /// Station prefabs by script name. Prefab creates each one on first mention, so station and
  /// cooking lines that use one name share one object.
  /// </summary>
  readonly Dictionary<string, GameObject> stations = new Dictionary<string, GameObject>();
  /// <summary>
  /// The copies that Placed has made of each station prefab, in creation order; index k is what
  /// "name#k" returns.
  /// </summary>
  readonly Dictionary<string, List<CraftingStation>> placed = new Dictionary<string, List<CraftingStation>>();
  public string StartLog { get; }

  public Host() {
    var log = new StringWriter();
    Capture(log, () => {
      Engine.Reset();
      // The mod loader: a manager object, and the plug-in class its BepInPlugin attribute marks.
      manager = new GameObject("BepInEx_Manager");
      // Takes the first type in the plug-in's assembly that derives from BaseUnityPlugin and
      // carries BepInPlugin. BaseUnityPlugin's constructor throws without that attribute, so the
      // filter needs both tests.
      manager.AddComponent(typeof(CraftingTabs.Plugin).Assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
      // The game.
      Localization.instance = new Localization();
      Player.m_debugMode = false;
      // Templates kept under this inactive parent stay inactive in the hierarchy. Tree and Visible
      // skip them, and only copies moved under world are live.
      prefabs = new GameObject("Prefabs");
      prefabs.SetActive(false);
      world = new GameObject("World");
      new GameObject("ObjectDB", typeof(ObjectDB));
      new GameObject("Chat", typeof(Chat));
      new GameObject("AudioMan", typeof(AudioMan));
      new GameObject("EventSystem", typeof(EventSystem));
      new GameObject("Player", typeof(Player));
      canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
      var screen = (RectTransform)canvas.transform;
      // With the default centred pivot, a 1920 by 1080 rectangle centred at 960,540 has its world
      // corners at 0,0 and 1920,1080. Tree's "at" values and hover coordinates then share the same
      // screen units.
      screen.sizeDelta = new Vector2(1920f, 1080f);
      screen.anchoredPosition = new Vector2(960f, 540f);
      var gui = new GameObject("InventoryGui", typeof(RectTransform));
      var rect = (RectTransform)gui.transform;
      rect.SetParent(screen, false);
      // Anchors at 0 and 1 with zero sizeDelta make InventoryGui fill the whole screen rectangle.
      rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
      // The component is added only after parenting, so the panels that Awake builds sit under the
      // canvas, where Visible and Tree find them.
      gui.AddComponent<InventoryGui>();
      // The frame runs inside Capture, so whatever it prints also lands in StartLog.
      Engine.Frame();
    });
    StartLog = log.ToString();
  }

  /// <summary>Takes one line and lets one frame pass; returns what it printed.</summary>
  public string Run(string line) {
    var output = new StringWriter();
    line = line.Trim();
    // Blank and # lines print nothing, and they also skip the frame that other lines get.
    if (line.Length == 0 || line.StartsWith("#")) return "";
    Capture(output, () => {
      // Only script errors are reported as "? message", and the frame still passes afterwards.
      // Examples are a missing word (IndexOutOfRangeException), a bad number (FormatException), an
      // undeclared station in stations[...] (KeyNotFoundException), or a helper's
      // ArgumentException. Any other exception leaves Run; Capture still restores the console
      // first.
      try { Take(line); } catch (Exception e) when (e is ArgumentException || e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException) { Console.WriteLine("? " + e.Message); }
      Engine.Frame();
    });
    return output.ToString();
  }
  /// <summary>
  /// Each line gets its own frame; the outputs are joined in order.
  /// </summary>
  public string Run(params string[] lines) => string.Concat(lines.Select(l => Run(l)));
  public string RunFile(string path) => string.Concat(File.ReadLines(path).Select(l => Run(l)));

  /// <summary>
  /// The finally block puts the old writer back even when the action throws, so later output never
  /// goes into a discarded writer.
  /// </summary>
  static void Capture(StringWriter into, Action action) {
    var old = Console.Out;
    Console.SetOut(into);
    try { action(); } finally { Console.SetOut(old); }
  }

  void Take(string line) {
    // A null separator array splits on any whitespace, and RemoveEmptyEntries collapses runs of
    // it. Run has already rejected empty lines, so words[0] always exists.
    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    // Rejoins words with single spaces: in "text a b  c  d", Rest(3) gives "c d".
    string Rest(int from) => string.Join(" ", words.Skip(from));
    var player = Player.m_localPlayer;
    switch (words[0]) {
      // station NAME LABEL: gives the prefab a CraftingStation named LABEL and a ZNetView.
      case "station": Prefab(words[1]).AddComponent<CraftingStation>().m_name = words[2]; stations[words[1]].AddComponent<ZNetView>(); break;
      case "cooking":
        // A CookingStation already on the prefab is reused, so repeated cooking lines for one name
        // add conversions to the same list.
        var cooking = Prefab(words[1]).GetComponent<CookingStation>() ?? stations[words[1]].AddComponent<CookingStation>();
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(words[2]), m_to = Item(words[3]) });
        break;
      case "item": AddItem(words); break;
      case "recipe":
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + words[1];
        recipe.m_item = Item(words[1]);
        // "none" makes a recipe that needs no station.
        recipe.m_craftingStation = words[2] == "none" ? null : stations[words[2]].GetComponent<CraftingStation>();
        // The words after the station are item/amount pairs. "recipe Sword forge Iron 2 Wood 3"
        // has (9-3)/2 = 3? No: 7 words give (7-3)/2 = 2 requirements, Iron ×2 and Wood ×3. An odd
        // trailing word is dropped by the integer division.
        recipe.m_resources = Enumerable.Range(0, (words.Length - 3) / 2).Select(i => new Recipe.Requirement { m_resItem = Item(words[3 + 2 * i]), m_amount = int.Parse(words[4 + 2 * i]) }).ToArray();
        ObjectDB.instance.m_recipes.Add(recipe);
        break;
      case "text": Localization.instance.AddWord(words[1], words[2], Rest(3)); break;
      case "give":
        bool worn = words.Length > 3 && words[3] == "worn";
        // Unworn items go in one AddItem call: left -= left ends the loop. Worn items go one at a
        // time, so "give Axe 3 worn" makes three calls of stack 1 and halves each copy's
        // durability.
        for (int left = int.Parse(words[2]); left > 0; left -= worn ? 1 : left) {
          var item = player.GetInventory().AddItem(words[1], worn ? 1 : left, 1, 0, 0L, "", new Vector2i(-1, -1), true, false, false);
          if (item == null) { Console.WriteLine("The inventory has no room for " + words[1]); break; }
          // AddItem has just set durability to its maximum; halving it makes the item count as
          // worn for GetWornItems.
          if (worn) item.m_durability = item.m_shared.m_maxDurability / 2f;
        }
        break;
      case "use":
        // "use forge#1" stands the player at the second placed forge, and "use none" clears the
        // station. Show then rebuilds the panel for it.
        player.m_currentStation = words[1] == "none" ? null : Placed(words[1]);
        InventoryGui.instance.Show(null, 1);
        break;
      case "open": InventoryGui.instance.Show(null, 1); break;
      case "close": InventoryGui.instance.Hide(); break;
      // Run passes one more frame after the line, so "frame 3" runs two frames here for three in
      // total. A bare "frame" adds none.
      case "frame": for (int i = 1; i < (words.Length > 1 ? int.Parse(words[1]) : 1); i++) Engine.Frame(); break;
      case "click": Click(Visible(words[1]), words.Length > 2 && words[2] == "right"); break;
      // "hover none" moves the mouse off-screen to -1,-1. "hover 400 300" sets coordinates. "hover
      // NAME#k" aims at the centre of the part of that object its masks leave showing.
      case "hover": Input.mousePosition = words[1] == "none" ? new Vector3(-1f, -1f, 0f) : words.Length > 2 ? new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0f) : Centre(Visible(words[1])); break;
      case "type":
        var field = Visible(words[1]).GetComponent<TMP_InputField>() ?? throw new ArgumentException(words[1] + " is no input field");
        // Clearing the selection first makes selecting the field a real change, even when it was
        // already selected.
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(field.gameObject);
        field.text = Rest(2);
        break;
      // Key names are matched ignoring case, so "key tab" works.
      case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
      // In Unity, 1 is the top of the content and 0 the bottom.
      case "scroll": Visible(words[1]).GetComponent<ScrollRect>().verticalNormalizedPosition = float.Parse(words[2], CultureInfo.InvariantCulture); break;
      case "debug": Player.m_debugMode = words[1] == "on"; break;
      case "language": Localization.instance.SetLanguage(words[1]); break;
      case "list": List(); break;
      case "inventory":
        // Prints the localized name and stack, plus durability for items that use it, e.g. "Axe x1
        // durability 37.5/75" after a worn give.
        foreach (var item in player.GetInventory().GetAllItems())
          Console.WriteLine(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack + (item.m_shared.m_useDurability ? string.Format(CultureInfo.InvariantCulture, " durability {0:0.#}/{1:0.#}", item.m_durability, item.m_shared.m_maxDurability) : ""));
        break;
      // Without a name, the dump starts at the whole inventory panel.
      case "tree": Tree(words.Length > 1 ? Visible(words[1]).transform : InventoryGui.instance.transform, 0); break;
      // Dispose tests manager before destroying it, so unloading here does not make it destroy the
      // object twice.
      case "unload": Object.Destroy(manager); break;
      default: throw new ArgumentException("unknown line: " + line);
    }
  }

  GameObject Prefab(string name) {
    // The first mention creates the object under the inactive prefabs parent; later mentions
    // return the same object.
    if (!stations.TryGetValue(name, out var go)) { stations[name] = go = new GameObject(name); go.transform.SetParent(prefabs.transform, false); }
    return go;
  }
  /// <summary>
  /// An unknown name becomes an ArgumentException, which Run reports as "? no item X" instead of
  /// failing on a null.
  /// </summary>
  static ItemDrop Item(string name) => (ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name)).GetComponent<ItemDrop>();

  void AddItem(string[] words) {
    var go = new GameObject(words[1]);
    go.transform.SetParent(prefabs.transform, false);
    var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
    // Item type names must match the enum exactly, unlike key names.
    shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), words[2]);
    shared.m_name = words[3];
    // Each item gets its own 4×4 sprite named after it, so Tree's sprite= shows which item an icon
    // is.
    var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(.5f, .5f), 100f);
    icon.name = words[1];
    shared.m_icons = new[] { icon };
    // Options are name=value words. "build" takes no value. food needs three slash-separated
    // numbers: "food=20/10/0" sets health 20, stamina 10, eitr 0, and fewer parts throw an
    // IndexOutOfRangeException that Run reports.
    foreach (var option in words.Skip(4)) {
      var pair = option.Split('=');
      switch (pair[0]) {
        case "skill": shared.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), pair[1]); break;
        case "stack": shared.m_maxStackSize = int.Parse(pair[1]); break;
        case "build": shared.m_buildPieces = go.AddComponent<PieceTable>(); break;
        case "durability": shared.m_useDurability = true; shared.m_maxDurability = float.Parse(pair[1], CultureInfo.InvariantCulture); break;
        case "food":
          var stats = pair[1].Split('/').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
          shared.m_food = stats[0]; shared.m_foodStamina = stats[1]; shared.m_foodEitr = stats[2];
          break;
        default: throw new ArgumentException("unknown item option " + option);
      }
    }
    // Only this registration lets GetItemPrefab, and so Item, give, and recipe lines, find the
    // item.
    ObjectDB.instance.m_items.Add(go);
  }

  /// <summary>The n-th placed station of a prefab; each placed one has its own network id.</summary>
  CraftingStation Placed(string name) {
    var parts = name.Split('#');
    // "forge#2" gives index 2; a bare name gives 0.
    int index = parts.Length > 1 ? int.Parse(parts[1]) : 0;
    // Prefabs holding only a CookingStation are rejected here, because only a CraftingStation can
    // be the player's current station.
    if (!stations.TryGetValue(parts[0], out var prefab) || !prefab.GetComponent<CraftingStation>()) throw new ArgumentException("no station " + parts[0]);
    if (!placed.TryGetValue(parts[0], out var list)) placed[parts[0]] = list = new List<CraftingStation>();
    // Missing copies are made up to the index, so asking for #2 first also creates #0 and #1. A
    // repeated name returns the same copy.
    while (list.Count <= index) { var copy = Object.Instantiate(prefab); copy.transform.SetParent(world.transform, false); list.Add(copy.GetComponent<CraftingStation>()); }
    return list[index];
  }

  /// <summary>The k-th visible object of that name (name#k), in the order the tree shows them.</summary>
  GameObject Visible(string name) {
    var parts = name.Split('#');
    int index = parts.Length > 1 ? int.Parse(parts[1]) : 0;
    // GetComponentsInChildren walks depth-first without inactive objects, which is the order Tree
    // prints. So "name#1" is the second match in the dump.
    var found = canvas.GetComponentsInChildren<Transform>().Where(t => t.name == parts[0]).ToList();
    if (index >= found.Count) throw new ArgumentException("no visible object " + name);
    return found[index].gameObject;
  }

  /// <summary>The click goes to the nearest object, up from the clicked one, with click handlers; a click elsewhere deselects.</summary>
  static void Click(GameObject target, bool right) {
    var events = EventSystem.current;
    // Clicking anything other than the selected object clears the selection, e.g. it unfocuses an
    // input field. Clicking the selected object keeps it.
    if (events.currentSelectedGameObject && events.currentSelectedGameObject != target) events.SetSelectedGameObject(null);
    // The first object up the chain with active, enabled click handlers gets the click on all of
    // them, and nothing above it does. Handlers are cast to Behaviour to test that.
    for (var at = target.transform; at; at = at.parent) {
      var handlers = at.GetComponents<IPointerClickHandler>().Where(h => ((Behaviour)h).isActiveAndEnabled).ToList();
      if (handlers.Count == 0) continue;
      foreach (var handler in handlers) handler.OnPointerClick(new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
      return;
    }
    Console.WriteLine("Nothing to click on " + target.name);
  }

  static Rect WorldRect(RectTransform rect) {
    var corners = new Vector3[4];
    rect.GetWorldCorners(corners);
    // Taking the minimum and maximum over all four corners gives the bounding box whatever the
    // pivot or flip.
    float xMin = corners.Min(c => c.x), yMin = corners.Min(c => c.y);
    return new Rect(xMin, yMin, corners.Max(c => c.x) - xMin, corners.Max(c => c.y) - yMin);
  }
  /// <summary>The centre of the part that the masks above the object leave visible.</summary>
  static Vector3 Centre(GameObject target) {
    var shown = WorldRect((RectTransform)target.transform);
    // Each active RectMask2D above the object cuts the rectangle down to its own. A row spanning y
    // 100 to 130 under a mask spanning 120 to 590 keeps 120 to 130, centre y 125.
    for (var at = target.transform.parent; at; at = at.parent)
      if (at.GetComponent<RectMask2D>() is RectMask2D mask && mask.isActiveAndEnabled) {
        var clip = WorldRect((RectTransform)at);
        float xMin = Math.Max(shown.xMin, clip.xMin), yMin = Math.Max(shown.yMin, clip.yMin);
        // A row scrolled wholly out of view clamps to zero size, so its centre sits on the mask's
        // edge rather than on the row.
        shown = new Rect(xMin, yMin, Math.Max(0f, Math.Min(shown.xMax, clip.xMax) - xMin), Math.Max(0f, Math.Min(shown.yMax, clip.yMax) - yMin));
      }
    return shown.center;
  }

  /// <summary>
  /// Reads InventoryGui's private row list by reflection.
  /// </summary>
  static readonly FieldInfo Rows = typeof(InventoryGui).GetField("m_availableRecipes", BindingFlags.Instance | BindingFlags.NonPublic);
  static void List() {
    // Rows are sorted top to bottom by their on-screen position, not by list order. The listing
    // then follows what is shown even if rows were moved after being built.
    var rows = ((List<RecipeDataPair>)Rows.GetValue(InventoryGui.instance)).OrderByDescending(r => ((RectTransform)r.InterfaceElement.transform).anchoredPosition.y).ToList();
    if (rows.Count == 0) Console.WriteLine("(no recipes)");
    foreach (var row in rows) Console.WriteLine(Localization.instance.Localize(row.Recipe.m_item.m_itemData.m_shared.m_name) + (row.CanCraft ? "" : " (can't craft)"));
  }

  /// <summary>
  /// Prints at most one decimal, with a dot in any culture.
  /// </summary>
  static string Number(float f) => f.ToString("0.#", CultureInfo.InvariantCulture);
  /// <summary>One line an active object: its text, tooltip, sprite, colour where not white, button state and world rect.</summary>
  static void Tree(Transform at, int depth) {
    // An inactive object and everything under it are left out.
    if (!at.gameObject.activeInHierarchy) return;
    var line = new StringBuilder(new string(' ', depth * 2)).Append(at.name);
    foreach (var graphic in at.GetComponents<Graphic>().Where(g => g.enabled)) {
      if (graphic is TMP_Text text) line.Append(" \"").Append(text.text).Append('"');
      if (graphic is Image image) line.Append(" sprite=").Append((image.overrideSprite ?? image.sprite)?.name ?? "none");
      // Only tints other than white are printed, using Unity's RGBA text.
      if (graphic.color != Color.white) line.Append(" colour=").Append(graphic.color);
    }
    var tip = at.GetComponent<UITooltip>();
    if (tip && tip.enabled) line.Append(" tooltip=\"").Append(tip.m_text).Append('"');
    var button = at.GetComponent<Button>();
    if (button && button.enabled) line.Append(button.interactable ? " [button]" : " [button, disabled]");
    var field = at.GetComponent<TMP_InputField>();
    if (field) line.Append(field.isFocused ? " [input, focused]" : " [input]");
    // The rectangle is in world units, which the canvas setup makes equal to screen pixels.
    if (at is RectTransform rect) { var r = WorldRect(rect); line.Append(" at ").Append(Number(r.x)).Append(',').Append(Number(r.y)).Append(" size ").Append(Number(r.width)).Append('x').Append(Number(r.height)); }
    Console.WriteLine(line);
    for (int i = 0; i < at.childCount; i++) Tree(at.GetChild(i), depth + 1);
  }

  /// <summary>Unloads the plug-in if it is still there and forgets the scene.</summary>
  public void Dispose() {
    // Output from unloading goes into a writer that is thrown away. DestroyImmediate removes the
    // plug-in before Engine.Reset.
    Capture(new StringWriter(), () => { if (manager) Object.DestroyImmediate(manager); });
    Engine.Reset();
    // Clears the static instance so the next Host starts without this one's words.
    Localization.instance = null;
  }
}
