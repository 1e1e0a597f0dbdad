/*
 * End-to-end tests drive a started game through text commands and check the crafting window the
 * plug-in builds: its start log and config, the group tabs per station, their slide and click
 * sound, the repair-all button, the recipe search, the debug item catalog, language changes and
 * unloading. Each test gets a game from Start or StartWith in a using declaration, so it is
 * disposed when the test ends. Run takes commands and returns text, which the tests compare
 * through Lines, Tooltips, At and the local Icons helper. A tree of a hidden object starts with "?
 * no visible object". Rows are counted as Split('\n').Length - 1, since each listed line ends in a
 * newline.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.Game;
using static Tests.CatalogTests;

namespace Tests;

public class StartTests {
  [Fact]
  public void TheStartLoadsThePlugInWritesItsConfigAndListsAStationsRecipes() {
    using var game = Start();
    Assert.Contains("[Info   :PerfectCraftTable] PerfectCraftTable 1.0.2 loaded", game.StartLog);
    // The config file must exist after Start alone, with the Interface and Search sections at
    // their defaults: animations on, width 150, hand-craft height 28 and no offset.
    var config = File.ReadAllText("BepInEx/config/telledex.PerfectCraftTable.cfg");
    foreach (var line in new[] { "[Interface]", "EnableAnimations = true", "[Search]", "## Search width in UI units.", "Width = 150", "HandCraftHeight = 28", "OffsetX = 0", "OffsetY = 0" })
      Assert.Contains(line, config);
    // A stonecutter has a single recipe, and its crafting tree already holds the search field with
    // the text_field sprite.
    game.Run("use piece_stonecutter");
    Assert.Equal(Lines("Sharpening stone"), game.Run("list"));
    Assert.Contains("PerfectCraftTableSearch sprite=text_field", game.Run("tree Crafting"));
  }
}

public class TabTests {
  [Fact]
  public void GroupTabsFilterTheListPerPlacedStation() {
    using var game = Start("use piece_workbench");
    // The tooltips give the workbench tab order with All first, so Category_n in these tests is
    // the n-th tab.
    Assert.Equal(new[] { "All", "Weapons", "Equipment", "Tools", "Ammo", "Misc" }, Tooltips(game.Run("tree CraftingCategoryTabs")));
    // FindObjectsOfTypeAll also returns inactive objects, so not even a hidden Shadow may sit on a
    // direct child of the All tab.
    Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<UnityEngine.UI.Shadow>(), shadow => shadow.transform.parent.name == "Category_0");
    // While tabs are on show the repair button sits at y 584. At the artisan table, which has no
    // tabs, it sits 64 units lower at 520.
    Assert.Equal(584f, At(game.Run("tree RepairButton")).y);
    // Tab clicks add to the set rather than replace it. Weapons gives four rows, adding Ammo
    // appends the arrow, and clicking Weapons again leaves only Ammo.
    game.Run("click Category_1");
    Assert.Equal(Lines("Club", "Wood shield", "Flint knife (can't craft)", "Crude bow (can't craft)"), game.Run("list"));
    game.Run("click Category_4");
    Assert.Equal(Lines("Club", "Wood shield", "Flint knife (can't craft)", "Crude bow (can't craft)", "Wood arrow"), game.Run("list"));
    game.Run("click Category_1");
    Assert.Equal(Lines("Wood arrow"), game.Run("list"));
    // The selection is kept per placed station. A second workbench starts with all nine recipes,
    // and going back to the first brings back its Ammo-only list.
    game.Run("use piece_workbench#1");
    Assert.Equal(9, game.Run("list").Split('\n').Length - 1);
    game.Run("use piece_workbench");
    Assert.Equal(Lines("Wood arrow"), game.Run("list"));
    // Clicking All clears the set, and all nine rows return.
    game.Run("click Category_0");
    Assert.Equal(9, game.Run("list").Split('\n').Length - 1);
    game.Run("use piece_artisanstation");
    Assert.Equal(Lines("Siege bomb", "Catapult ammo", "Torch"), game.Run("list"));
    // The artisan table shows no tab strip at all, while the stonecutter shows the All tab only.
    Assert.StartsWith("? no visible object", game.Run("tree CraftingCategoryTabs"));
    Assert.Equal(520f, At(game.Run("tree RepairButton")).y);
    game.Run("use piece_stonecutter");
    Assert.Equal(new[] { "All" }, Tooltips(game.Run("tree CraftingCategoryTabs")));
  }

  [Fact]
  public void SelectingEveryGroupShowsEverythingAgain() {
    // Picking all five groups one by one counts as All again: nine rows return, and the All tab
    // carries the button_repair sprite.
    using var game = Start("use piece_workbench", "click Category_1", "click Category_2", "click Category_3", "click Category_4", "click Category_5");
    Assert.Equal(9, game.Run("list").Split('\n').Length - 1);
    Assert.Contains("Category_0 sprite=button_repair ", game.Run("tree Category_0"));
  }

  [Fact]
  public void CauldronTabsGroupByFoodAndFollowCookingToTheFood() {
    // Bread dough is listed under Stamina, so a cauldron recipe is grouped by the food that its
    // cooking leads to.
    using var game = Start("use piece_cauldron");
    Assert.Equal(new[] { "All", "Health", "Stamina", "Eitr", "Neutral" }, Tooltips(game.Run("tree CraftingCategoryTabs")));
    Assert.Contains("sprite=PerfectCraftCategory0", game.Run("tree Category_0"));
    game.Run("click Category_2");
    Assert.Equal(Lines("Carrot soup (can't craft)", "Bread dough (can't craft)", "Oat milk (can't craft)"), game.Run("list"));
    // The selected tab's icon is tinted gold and the unselected ones dark at 0.62 alpha.
    Assert.Contains("sprite=PerfectCraftStationIcon5 colour=RGBA(1, 0.84, 0.36, 1)", game.Run("tree Category_2"));
    Assert.Contains("sprite=PerfectCraftStationIcon4 colour=RGBA(0, 0, 0, 0.62)", game.Run("tree Category_1"));
    // Adding Neutral adds Boar jerky to the Stamina rows, since the selected groups form a union.
    game.Run("click Category_4");
    Assert.Equal(Lines("Carrot soup (can't craft)", "Boar jerky (can't craft)", "Bread dough (can't craft)", "Oat milk (can't craft)"), game.Run("list"));
    Assert.Contains("sprite=PerfectCraftNeutralFork", game.Run("tree Category_4"));
  }

  [Fact]
  public void CookingThatLoopsOrRunsPastFourStepsGivesNoFoodGroup() {
    // RawA and RawB cook into each other, and Step1 to Step4 form a chain ending in CarrotSoup.
    // Step2 reaches the soup in three cooking steps and joins the soup's Stamina group, shown as
    // $s2, the name its item command gave it. Step1 needs four steps and RawA loops, so neither is
    // listed.
    using var game = Start("item RawA Material $a", "item RawB Material $b", "cooking piece_oven RawA RawB", "cooking piece_oven RawB RawA",
      "item Step1 Material $s1", "item Step2 Material $s2", "item Step3 Material $s3", "item Step4 Material $s4",
      "cooking piece_oven Step1 Step2", "cooking piece_oven Step2 Step3", "cooking piece_oven Step3 Step4", "cooking piece_oven Step4 CarrotSoup",
      "recipe RawA piece_cauldron", "recipe Step1 piece_cauldron", "recipe Step2 piece_cauldron", "use piece_cauldron", "click Category_2");
    Assert.Equal(Lines("Carrot soup (can't craft)", "Bread dough (can't craft)", "Oat milk (can't craft)", "$s2"), game.Run("list"));
  }

  [Fact]
  public void MeadAndPrepTabsUseTheirOwnGroupsAndIcons() {
    // The mead cauldron has three groups, and Effects, the third tab, holds the tasty mead base.
    using var game = Start("use piece_MeadCauldron", "click Category_3");
    Assert.Equal(new[] { "All", "Restoration", "Resistance", "Effects" }, Tooltips(game.Run("tree CraftingCategoryTabs")));
    Assert.Equal(Lines("Tasty mead base (can't craft)"), game.Run("list"));
    Assert.Contains("sprite=PerfectCraftStationIcon3", game.Run("tree Category_3"));
    // Run takes several commands at once. On the prep table, Health plus Feasts gives the uncooked
    // platter and the roasted boar, and with tabs shown the repair button is back at 584.
    game.Run("use piece_preptable", "click Category_1", "click Category_4");
    Assert.Equal(new[] { "All", "Health", "Stamina", "Eitr", "Feasts", "Baits" }, Tooltips(game.Run("tree CraftingCategoryTabs")));
    Assert.Equal(Lines("Uncooked meat platter (can't craft)", "Whole roasted meadow boar (can't craft)"), game.Run("list"));
    Assert.Contains("sprite=PerfectCraftStationIcon8", game.Run("tree Category_5"));
    Assert.Equal(584f, At(game.Run("tree RepairButton")).y);
  }
}

public class SlideTests {
  [Fact]
  public void ATabSlidesOutUnderThePointerAndBackWhenItLeaves() {
    using var game = Start("use piece_workbench");
    // A tab rests at x 88 and slides out to 32 under the pointer. Forty frames are enough for the
    // move either way.
    Assert.Equal(88f, At(game.Run("tree Category_2")).x);
    game.Run("hover Category_2", "frame 40");
    Assert.Equal(32f, At(game.Run("tree Category_2")).x);
    game.Run("hover none", "frame 40");
    Assert.Equal(88f, At(game.Run("tree Category_2")).x);
    // A click plays the GUI click at volume 0.24 and pitch 0.94, and the selected tab stays out
    // with no pointer over it.
    Assert.Contains("Audio: sfx_gui_click at volume 0.24, pitch 0.94, on GUI", game.Run("click Category_2"));
    game.Run("frame 40");
    Assert.Equal(32f, At(game.Run("tree Category_2")).x);
    // Clicking a selected tab deselects it, and it slides back even while the pointer is still
    // over it.
    game.Run("hover Category_2", "click Category_2", "frame 40");
    Assert.Equal(88f, At(game.Run("tree Category_2")).x);
  }

  [Fact]
  public void WithAnimationsOffEveryTabStaysExtended() {
    // StartWith takes config text ahead of the commands. With animations off, both the tabs and
    // the repair button sit at 32 from the start.
    using var game = StartWith("[Interface]\nEnableAnimations = false\n", "use piece_workbench");
    Assert.Equal(32f, At(game.Run("tree Category_2")).x);
    Assert.Equal(32f, At(game.Run("tree RepairButton")).x);
  }

  [Fact]
  public void TheRepairButtonStaysOutWhileSomethingCanBeRepaired() {
    // While a worn item can be repaired, the repair button stays out. Once the item is repaired,
    // the button slides back.
    using var game = Start("give SwordBronze 1 worn", "use piece_workbench", "frame 40");
    Assert.Equal(32f, At(game.Run("tree RepairButton")).x);
    game.Run("click RepairButton", "frame 40");
    Assert.Equal(88f, At(game.Run("tree RepairButton")).x);
  }

  [Fact]
  public void TheClickSoundComesFromTheButtonRankedHighest() {
    using var game = Start("use piece_workbench");
    // Once a ButtonSfx sits on an object named SaveButton under Menu, tab clicks play its prefab's
    // clip at 0.3 instead of the GUI click at 0.24. Its ZSFX clip list starts with null, and the
    // named clip is the one heard.
    var prefab = new GameObject("sfx_save");
    var effect = prefab.AddComponent<ZSFX>();
    effect.m_audioClips = new[] { null, new AudioClip { name = "sfx_save_click" } };
    var menu = new GameObject("Menu");
    new GameObject("SaveButton").transform.SetParent(menu.transform);
    menu.transform.GetChild(0).gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = prefab;
    Assert.Contains("Audio: sfx_save_click at volume 0.3, pitch 0.94, on GUI", game.Run("click Category_1"));
  }
}

public class RepairTests {
  [Fact]
  public void OneClickRepairsEveryWornItem() {
    using var game = Start("give SwordBronze 1 worn", "give KnifeFlint 1 worn", "give HelmetBronze 1 worn", "use piece_workbench");
    var before = game.Run("tree RepairButton");
    Assert.Contains("tooltip=\"Repair All\" [button] ", before);
    Assert.Contains("Image sprite=PerfectCraftStationIcon0 at", before);
    // One click brings all three worn items to full durability. The button then turns disabled,
    // with its icon dimmed to 0.62 alpha.
    game.Run("click RepairButton");
    Assert.Equal(Lines("Wood x30", "Stone x10", "Bronze x10", "Leather scraps x4", "Bronze sword x1 durability 200/200", "Flint knife x1 durability 100/100",
      "Bronze helmet x1 durability 1000/1000"), game.Run("inventory"));
    var after = game.Run("tree RepairButton");
    Assert.Contains("[button, disabled]", after);
    Assert.Contains("Image sprite=PerfectCraftStationIcon0 colour=RGBA(0, 0, 0, 0.62)", after);
    // The upgrade station shows no repair button at all.
    game.Run("use forge_ext_upgradestation");
    Assert.DoesNotContain("Repair", game.Run("tree Crafting"));
  }
}

public class StationChangeTests {
  [Fact]
  public void OatMilkMovesToTheCauldronAndSiegeAmmoToTheArtisanTable() {
    using var game = Start("use piece_cauldron");
    Assert.Contains("Oat milk", game.Run("list"));
    // Oat milk is on the cauldron's list but not the prep table's, and the siege bomb is missing
    // at the workbench.
    game.Run("use piece_preptable");
    Assert.DoesNotContain("Oat milk", game.Run("list"));
    game.Run("use piece_workbench");
    Assert.DoesNotContain("Siege bomb", game.Run("list"));
  }

  [Fact]
  public void WeaponRowsSortWithinTheirCraftableAndUncraftableSlots() {
    // The recipe commands add a Bronze sword and a second Club at the workbench, each costing one
    // wood. Both list first, above the uncraftable knife and bow, while another Club row and the
    // Wood shield end the list.
    using var game = Start("recipe SwordBronze piece_workbench Wood 1", "recipe Club piece_workbench Wood 1", "use piece_workbench");
    Assert.Equal(Lines("Bronze sword", "Club", "Flint knife (can't craft)", "Crude bow (can't craft)", "Hammer", "Wood arrow", "Deer hide cape", "Torch", "Tankard",
      "Club", "Wood shield"), game.Run("list"));
  }
}

public class SearchTests {
  [Fact]
  public void TypedWordsFilterTheListAndHoldTheKeys() {
    // Every typed word must occur, in any order and any case, so sword BRONZE leaves only the
    // bronze sword at the forge.
    using var game = Start("use forge", "type PerfectCraftTableSearch sword BRONZE");
    Assert.Equal(Lines("Bronze sword"), game.Run("list"));
    // Search and tabs combine: bronze with Weapons gives three rows, and a word matching nothing
    // shows the (no recipes) line.
    game.Run("type PerfectCraftTableSearch bronze", "click Category_1");
    Assert.Equal(Lines("Bronze sword", "Bronze atgeir", "Bronze spear"), game.Run("list"));
    game.Run("type PerfectCraftTableSearch zzz");
    Assert.Equal(Lines("(no recipes)"), game.Run("list"));
    // While the field is being edited, Tab does not close the window. After Return and a frame,
    // Tab closes it, and reopening keeps both the typed text and the selected tab.
    game.Run("key Tab");
    Assert.True(InventoryGui.IsVisible());
    game.Run("key Return", "frame 2", "key Tab");
    Assert.False(InventoryGui.IsVisible());
    game.Run("open");
    Assert.Equal(Lines("Bronze sword", "Bronze atgeir", "Bronze spear"), game.Run("list"));
  }

  [Fact]
  public void TheFieldSitsByTheTabsOrTheStationNameAsTheSettingsSay() {
    // Beside the tabs, the field comes out 240x40 at 422,635 even with Width 500 in the config.
    // With no station it is 158x28 at 195,591.
    using var game = StartWith("[Search]\nWidth = 500\nOffsetX = 10\nOffsetY = -5\n", "use piece_workbench");
    var field = game.Run("tree PerfectCraftTableSearch");
    Assert.Contains("[input] at 422,635 size 240x40", field);
    Assert.Contains("Placeholder \"Filter\" colour=RGBA(0.55, 0.55, 0.55, 1)", field);
    game.Run("use none");
    Assert.Contains("[input] at 195,591 size 158x28", game.Run("tree PerfectCraftTableSearch"));
  }
}

public class CatalogTests {
  [Fact]
  public void TheCatalogGivesStacksInDebugMode() {
    // The catalog button stays hidden until debug mode is on. Clicking it opens a 1920x1080
    // catalog, and tab 3 holds the three ammo items.
    using var game = Start("open");
    Assert.StartsWith("? no visible object", game.Run("tree PerfectCraftTableDebug"));
    game.Run("debug on");
    Assert.Contains("tooltip=\"Item catalog (debugmode)\"", game.Run("tree PerfectCraftTableDebug"));
    game.Run("click PerfectCraftTableDebug", "click Category3");
    Assert.StartsWith("PerfectCraftTableCatalog at 0,0 size 1920x1080", game.Run("tree PerfectCraftTableCatalog"));
    Assert.Equal(new[] { "ArrowBronze", "Catapult_ammo", "ArrowWood" }, Icons(game.Run("tree Items")));
    // Typing in the catalog filter takes the chat's focus, and Escape gives that focus back while
    // closing the catalog.
    game.Run("type CatalogFilter bronze");
    Assert.True(Chat.instance.HasFocus());
    Assert.Equal(new[] { "ArrowBronze" }, Icons(game.Run("tree Items")));
    Assert.Contains("\"100/100\"", game.Run("tree Items"));
    // A left click adds a stack of 100 and a right click a single arrow. After 1340 stone there is
    // no room, the click reports a full inventory, and only the two arrow stacks remain.
    Assert.Contains("\"Added Bronze arrow x100\"", game.Run("click CatalogItem", "tree Panel"));
    Assert.Contains("\"Added Bronze arrow x1\"", game.Run("click CatalogItem right", "tree Panel"));
    Assert.Contains("Bronze arrow x1\n", game.Run("give Stone 1340", "inventory"));
    Assert.Contains("\"The inventory is full\"", game.Run("click CatalogItem", "tree Panel"));
    Assert.Equal(2, game.Run("inventory").Split('\n').Count(l => l.StartsWith("Bronze arrow")));
    Assert.Contains("\"No item matches\"", game.Run("type CatalogFilter zzz", "tree Panel"));
    game.Run("key Escape");
    Assert.StartsWith("? no visible object", game.Run("tree PerfectCraftTableCatalog"));
    Assert.False(Chat.instance.HasFocus());
  }

  [Fact]
  public void TheCatalogListsLookalikesOnceByNameAndFollowsTheScroll() {
    // WoodCopy shares Wood's name and, from the next lines, its icons, so the catalog lists the
    // pair once as Wood, even when the filter names WoodCopy.
    using var game = Start("item WoodCopy Material $item_wood stack=50", "recipe WoodCopy piece_workbench", "debug on", "open");
    static ItemDrop Drop(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
    Drop("WoodCopy").m_itemData.m_shared.m_icons = Drop("Wood").m_itemData.m_shared.m_icons;
    game.Run("click PerfectCraftTableDebug");
    var cells = Icons(game.Run("tree Items"));
    // The first view fills 40 cells. Scrolling the viewport to 0, the bottom, changes which items
    // those cells show.
    Assert.Equal(40, cells.Length);
    Assert.Equal(new[] { "Barley", "BoarJerky", "TrophyBoar", "Bread" }, cells.Take(4));
    game.Run("scroll ItemsViewport 0");
    Assert.Equal(new[] { "Catapult_ammo", "Club", "Bow" }, Icons(game.Run("tree Items")).Take(3));
    game.Run("type CatalogFilter wood");
    Assert.Equal(new[] { "Wood", "ArrowWood", "ShieldWood" }, Icons(game.Run("tree Items")));
    game.Run("type CatalogFilter woodcopy");
    Assert.Equal(new[] { "Wood" }, Icons(game.Run("tree Items")));
    // A second click on the debug button closes the catalog.
    game.Run("click PerfectCraftTableDebug");
    Assert.StartsWith("? no visible object", game.Run("tree PerfectCraftTableCatalog"));
  }

  /// <summary>
  /// Keeps the tree lines whose trimmed text starts with icon sprite=, takes their second
  /// space-separated word and drops its first seven characters, the sprite= prefix. So "  icon
  /// sprite=Wood at 10,20" gives Wood.
  /// </summary>
  internal static string[] Icons(string tree) => tree.Split('\n').Where(l => l.Trim().StartsWith("icon sprite=")).Select(l => l.Trim().Split(' ')[1].Substring(7)).ToArray();
}

public class LanguageTests {
  [Fact]
  public void TextsFollowTheGamesLanguage() {
    // The text command adds an Abenaki value for the game's $radial_all key, which the All tab
    // shows. Weapons gets no Abenaki value and stays English.
    using var game = Start("text Abenaki $radial_all Kizi", "use piece_workbench", "language Abenaki");
    Assert.Equal(new[] { "Kizi", "Weapons" }, Tooltips(game.Run("tree CraftingCategoryTabs")).Take(2));
    game.Run("language English");
    Assert.Equal("All", Tooltips(game.Run("tree CraftingCategoryTabs"))[0]);
  }

  [Fact]
  public void TheCatalogAndTheSearchTakeTheNewNames() {
    // Both filters hold zhon and match nothing in English. Switching the language alone makes them
    // match the translated names, so both filters are applied again with the kept text, and the
    // materials tab takes Kiwhosa.
    using var game = Start("text Abenaki $item_bronze Zhoniaw", "text Abenaki $item_sword_bronze Zhoniaw tkwahikan", "text Abenaki $hud_materials Kiwhosa",
      "debug on", "use forge", "type PerfectCraftTableSearch zhon", "click PerfectCraftTableDebug", "type CatalogFilter zhon", "click Category7");
    Assert.Equal(Lines("(no recipes)"), game.Run("list"));
    Assert.Empty(Icons(game.Run("tree Items")));
    game.Run("language Abenaki");
    Assert.Equal(Lines("Zhoniaw tkwahikan"), game.Run("list"));
    Assert.Contains("\"Kiwhosa\"", game.Run("tree Category7"));
    Assert.Equal(new[] { "Bronze" }, Icons(game.Run("tree Items")));
  }
}

public class UnloadTests {
  [Fact]
  public void UnloadingPutsTheGameBack() {
    // After unload, the workbench lists the game's own order with no tab filter or search, and the
    // repair button has its repair2 sprite back. Its tooltip shows the untranslated key under
    // Abenaki, no plug-in object remains, and the chat holds no focus.
    using var game = Start("give SwordBronze 1 worn", "use piece_workbench", "click Category_4", "type PerfectCraftTableSearch arrow", "unload", "use piece_workbench");
    Assert.Equal(Lines("Club", "Wood shield", "Crude bow (can't craft)", "Flint knife (can't craft)", "Hammer", "Wood arrow", "Deer hide cape", "Torch", "Tankard",
      "Siege bomb", "Catapult ammo"), game.Run("list"));
    var crafting = game.Run("tree Crafting");
    Assert.Contains("Image sprite=repair2 at", crafting);
    Assert.DoesNotContain("PerfectCraft", crafting);
    Assert.DoesNotContain("Category", crafting);
    game.Run("language Abenaki");
    Assert.Contains("tooltip=\"$inventory_repairbutton\"", game.Run("tree RepairButton"));
    Assert.False(Chat.instance.HasFocus());
  }
}
