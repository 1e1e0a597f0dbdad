/*
 * Turns search text into whitespace-separated words and accepts an item name only when it contains
 * every word as an ordinal substring. Both sides are NFKC-normalized, upper-cased and have
 * Cyrillic Ё folded to Е. Markup tags are stripped from names first.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CraftingTabs.Search;

internal sealed class SearchQuery {
  private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
  private readonly string[] words;
  /// <summary>
  /// Empty entries are removed, so null, blank or all-space input yields zero words. IsEmpty then
  /// holds and everything matches.
  /// </summary>
  internal SearchQuery(string value) => words = Normalize(value).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
  internal bool IsEmpty => words.Length == 0;
  internal bool Matches(string itemName) {
    if (IsEmpty) return true;
    var target = Normalize(Tags.Replace(itemName ?? string.Empty, string.Empty));
    foreach (var word in words) if (target.IndexOf(word, StringComparison.Ordinal) < 0) return false;
    return true;
  }
  private static string Normalize(string value) => (value ?? string.Empty).Normalize(NormalizationForm.FormKC).ToUpperInvariant().Replace('Ё', 'Е');
}
