/*
 * Resolves UI strings from a translation table for the game's selected language and keeps labels
 * and tooltips current when that language changes. Loc reads the language at most once per frame
 * and looks up keys. It attaches a LocalizedLabel or LocalizedTip that stores the key, then
 * re-renders in LateUpdate whenever the language differs from the one last used.
 */
using TMPro;
using UnityEngine;

namespace CraftingTabs;

internal static class Loc
{
    /// <summary>
    /// Starting at -1 means no real frame count matches, so the first read always queries the game.
    /// </summary>
    private static int frame = -1;
    private static string language = "English";
    internal static string Language
    {
        get
        {
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                // Falls back to English while the game's localization instance is absent.
                language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            }
            return language;
        }
    }

    internal static string Get(string key, params object[] args)
    {
        string language = Language;
        string value = TranslationData.Get(language, key);
        // For Abenaki, these keys prefer the game's own token translation; if Localize returns the
        // token unchanged, the table value is kept.
        if (language == "Abenaki" && Localization.instance != null)
        {
            string token = key switch
            {
                "close" => "$menu_close",
                "health" => "$se_health",
                "stamina" => "$se_stamina",
                "trophies" => "$inventory_trophies",
                "all" => "$radial_all",
                "materials" => "$hud_materials",
                "food" => "$tag_food",
                "misc" => "$hud_misc",
                _ => null!
            };
            if (token != null)
            {
                string official = Localization.instance.Localize(token);
                if (official != token)
                {
                    value = official;
                }
            }
        }
        // Without arguments the raw value is returned, so braces in translated text are never
        // parsed as format items.
        return args.Length == 0 ? value : string.Format(value, args);
    }

    internal static void Set(TMP_Text text, string key, params object[] args)
    {
        if (!text)
        {
            return;
        }
        // Reusing an existing component keeps repeated calls from stacking several updaters on one
        // label.
        LocalizedLabel localized = text.GetComponent<LocalizedLabel>();
        if (!localized)
        {
            localized = text.gameObject.AddComponent<LocalizedLabel>();
        }
        localized.Set(key, args);
    }

    internal static void Tip(UITooltip tip, string key, string suffix = "")
    {
        LocalizedTip localized = tip.GetComponent<LocalizedTip>();
        if (!localized)
        {
            localized = tip.gameObject.AddComponent<LocalizedTip>();
        }
        // Re-enabled on every call, so a previously disabled updater resumes refreshing.
        localized.enabled = true;
        localized.Set(tip, key, suffix);
    }
}

public class LocalizedLabel : MonoBehaviour
{
    private TMP_Text label;
    private string key = "";
    private string language = "";
    private object[] args = [];

    internal void Set(string newKey, object[] values)
    {
        // On first use, the label's current font size becomes the auto-size maximum, with 9 as the
        // minimum, so longer translations shrink rather than overflow.
        if (!label)
        {
            label = GetComponent<TMP_Text>();
            label.enableAutoSizing = true;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = 9;
        }
        key = newKey;
        args = values;
        Refresh();
    }

    private void Refresh()
    {
        language = Loc.Language;
        label.text = Loc.Get(key, args);
    }

    private void LateUpdate()
    {
        if (label && language != Loc.Language)
        {
            Refresh();
        }
    }
}

public class LocalizedTip : MonoBehaviour
{
    private UITooltip tip;
    private string key = "";
    private string suffix = "";
    private string language = "";

    internal void Set(UITooltip target, string newKey, string extra)
    {
        tip = target;
        key = newKey;
        suffix = extra;
        Refresh();
    }

    private void Refresh()
    {
        language = Loc.Language;
        // The suffix is appended as given and is not translated.
        tip.m_text = Loc.Get(key) + suffix;
    }

    private void LateUpdate()
    {
        if (tip && language != Loc.Language)
        {
            Refresh();
        }
    }
}
