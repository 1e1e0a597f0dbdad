// Stand-in for the game's world and services: the local player, crafting and cooking stations,
// network views, the game's own translations, chat, containers, tooltips and the sound classes.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public class Player : MonoBehaviour {
  public static Player m_localPlayer;
  public static bool m_debugMode;
  readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
  /// <summary>The station the player stands at, or none.</summary>
  public CraftingStation m_currentStation;
  void Awake() => m_localPlayer = this;
  public Inventory GetInventory() => m_inventory;
  public CraftingStation GetCurrentCraftingStation() => m_currentStation;
  /// <summary>The recipes made at the current station (by its name), or without one.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void GetAvailableRecipes(ref List<Recipe> available) {
    available.Clear();
    var station = GetCurrentCraftingStation();
    foreach (var recipe in ObjectDB.instance.m_recipes)
      if (recipe && recipe.m_item && (station ? recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name : !recipe.m_craftingStation)) available.Add(recipe);
  }
  public bool HaveRequirements(Recipe recipe) => recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class CookingStation : MonoBehaviour {
  public List<ItemConversion> m_conversion = new List<ItemConversion>();
  public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class ZDO { static long last; public readonly long m_uid = ++last; }
public class ZNetView : MonoBehaviour {
  [System.NonSerialized] ZDO m_zdo;
  void Awake() => m_zdo = new ZDO();
  public ZDO GetZDO() => m_zdo;
}

/// <summary>Each $token from the selected language, else English, else left as it is.</summary>
public class Localization {
  public static Localization instance;
  readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();
  string language = "English";
  public string GetSelectedLanguage() => language;
  public void SetLanguage(string name) => language = name;
  public void AddWord(string languageName, string token, string text) {
    if (!words.TryGetValue(languageName, out var table)) words[languageName] = table = new Dictionary<string, string>();
    table[token] = text;
  }
  string Word(string languageName, string token) => words.TryGetValue(languageName, out var table) && table.TryGetValue(token, out var text) ? text : null;
  public string Localize(string text) => Regex.Replace(text, @"\$\w+", m => Word(language, m.Value) ?? Word("English", m.Value) ?? m.Value);
}

public class Chat : MonoBehaviour {
  public static Chat instance;
  void Awake() => instance = this;
  /// <summary>The stand-in's chat has no input line of its own.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool HasFocus() => false;
}

public class Container : MonoBehaviour { }
public class UITooltip : MonoBehaviour { public string m_text = "", m_topic = ""; }
public class ButtonSfx : MonoBehaviour { public GameObject m_sfxPrefab; }
public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips; public float m_minVol = 1f, m_maxVol = 1f; }
public class AudioMan : MonoBehaviour {
  public static AudioMan instance;
  public AudioMixerGroup m_guiMixer;
  void Awake() { instance = this; m_guiMixer = new AudioMixerGroup { name = "GUI" }; }
}
