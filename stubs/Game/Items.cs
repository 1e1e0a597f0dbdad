// Stand-in for the game's items and recipes: ItemDrop with its item data, skills, damage types,
// ObjectDB with its item prefabs and recipes, and the player's Inventory, a grid of slots with stacking.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour {
  public ItemData m_itemData = new ItemData();
  public class ItemData {
    public enum ItemType { Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
    public SharedData m_shared = new SharedData();
    public int m_stack = 1, m_variant;
    public float m_durability;
    public Vector2i m_gridPos;
    public Sprite GetIcon() => m_shared.m_icons[m_variant];
    public ItemData Clone() => (ItemData)MemberwiseClone();
    public class SharedData {
      public string m_name = "", m_description = "";
      public ItemType m_itemType = ItemType.Misc;
      public Skills.SkillType m_skillType = Skills.SkillType.None;
      public PieceTable m_buildPieces;
      public float m_food, m_foodStamina, m_foodEitr, m_armor, m_armorPerLevel, m_maxDurability;
      public bool m_useDurability;
      public int m_maxStackSize = 1;
      public Sprite[] m_icons = new Sprite[0];
      public HitData.DamageTypes m_damages;
      public StatusEffect m_attackStatusEffect, m_equipStatusEffect, m_consumeStatusEffect;
    }
  }
}

public class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows } }
public class HitData { public struct DamageTypes { public float m_damage; } }
public class StatusEffect : ScriptableObject { }
public class PieceTable : MonoBehaviour { }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class Recipe : ScriptableObject {
  public ItemDrop m_item;
  public CraftingStation m_craftingStation;
  public Requirement[] m_resources = new Requirement[0];
  public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

public class ObjectDB : MonoBehaviour {
  public static ObjectDB instance;
  public List<GameObject> m_items = new List<GameObject>();
  public List<Recipe> m_recipes = new List<Recipe>();
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Awake() => instance = this;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); }
  /// <summary>
  /// This stub searches m_items by name on every call, so items added to the list later are found
  /// at once. The game looks names up in a table it fills from m_items when ObjectDB registers
  /// them.
  /// </summary>
  public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);
}

public class Inventory {
  readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
  readonly int width, height;
  public Inventory(string name, int w, int h) { width = w; height = h; }
  public List<ItemDrop.ItemData> GetAllItems() => items;
  /// <summary>Items below their full durability.</summary>
  public void GetWornItems(List<ItemDrop.ItemData> worn) => worn.AddRange(items.Where(i => i.m_shared.m_useDurability && i.m_durability < i.m_shared.m_maxDurability));
  public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
  int FreeSlots => width * height - items.Count;
  public bool CanAddItem(GameObject prefab, int stack = -1) {
    var data = prefab.GetComponent<ItemDrop>().m_itemData;
    int max = data.m_shared.m_maxStackSize;
    int room = FreeSlots * max + items.Where(i => i.m_shared.m_name == data.m_shared.m_name).Sum(i => max - i.m_stack);
    return room >= (stack > 0 ? stack : data.m_stack);
  }
  /// <summary>Fills the stacks of that item first, then free slots from the top left; null when it doesn't fit.</summary>
  public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool noUpdate, bool noHighlight) {
    var prefab = ObjectDB.instance.GetItemPrefab(name);
    if (!prefab || !CanAddItem(prefab, stack)) return null;
    var template = prefab.GetComponent<ItemDrop>().m_itemData;
    int max = template.m_shared.m_maxStackSize;
    ItemDrop.ItemData last = null;
    foreach (var item in items.Where(i => i.m_shared.m_name == template.m_shared.m_name && i.m_stack < max)) {
      int add = System.Math.Min(stack, max - item.m_stack);
      item.m_stack += add; stack -= add; last = item;
      if (stack == 0) return last;
    }
    while (stack > 0) {
      var item = template.Clone();
      item.m_stack = System.Math.Min(stack, max);
      item.m_variant = variant;
      item.m_durability = item.m_shared.m_maxDurability;
      for (int slot = 0; ; slot++) { var at = new Vector2i(slot % width, slot / width); if (!items.Any(i => i.m_gridPos.x == at.x && i.m_gridPos.y == at.y)) { item.m_gridPos = at; break; } }
      items.Add(item); stack -= item.m_stack; last = item;
    }
    return last;
  }
}
