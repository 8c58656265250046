/*
 * Finds a query in text while ignoring case and diacritics, and reports each hit as a span of the
 * original text. Fold builds an uppercased copy with marks removed, plus a map from each folded
 * code unit back to the grapheme cluster it came from. FindCore searches that copy ordinally, maps
 * hits back through the map and merges overlapping spans. Snippet cuts a one-line excerpt around
 * the first word-start match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Notas.Core;

public static class SearchText
{
    /// <summary>
    /// Splits a query into runs of letters, marks, digits and underscores and drops
    /// case-insensitive repeats, so "foo, FOO bar" gives foo and bar.
    /// </summary>
    public static string[] Terms(string query) =>
        Regex.Matches(query, "[\\p{L}\\p{M}\\p{N}_]+")
            .Select(x => x.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static (string Text, List<TextMatch> Map) Fold(string text)
    {
        var folded = new StringBuilder();
        var map = new List<TextMatch>();
        // Works per grapheme cluster, so every folded unit points back to a whole original
        // cluster.
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var value = elements.GetTextElement();
            var start = elements.ElementIndex;
            foreach (var rune in value.Normalize(NormalizationForm.FormD).EnumerateRunes())
            {
                // Dropping marks after FormD decomposition is what lets é match e.
                if (System.Text.Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.NonSpacingMark
                    or System.Globalization.UnicodeCategory.SpacingCombiningMark
                    or System.Globalization.UnicodeCategory.EnclosingMark)
                    continue;
                var unit = System.Text.Rune.ToUpperInvariant(rune).ToString();
                folded.Append(unit);
                // One map entry per UTF-16 unit keeps Map indexes aligned with Text; a precomposed
                // "é" at index 3 folds to "E" with entry (3, 1).
                for (var i = 0; i < unit.Length; i++) map.Add(new(start, value.Length));
            }
        }
        return (folded.ToString(), map);
    }

    public static IReadOnlyList<TextMatch> Find(string text, string query) =>
        FindCore(text, new[] { query }, false);
    public static IReadOnlyList<TextMatch> FindTerms(string text, string query) =>
        FindCore(text, Terms(query), true);

    private static IReadOnlyList<TextMatch> FindCore(string text, IEnumerable<string> queries, bool tokenPrefix)
    {
        var folded = Fold(text);
        var raw = new List<TextMatch>();
        foreach (var query in queries)
        {
            var needle = Fold(query).Text;
            if (needle.Length == 0) continue;
            for (var index = 0; index <= folded.Text.Length - needle.Length;)
            {
                var found = folded.Text.IndexOf(needle, index, StringComparison.Ordinal);
                if (found < 0) break;
                // Resuming after the hit gives non-overlapping matches for each query.
                index = found + needle.Length;
                // In term mode a hit must start a word, so a preceding folded letter, digit or
                // underscore rejects it.
                if (tokenPrefix && found > 0 && (char.IsLetterOrDigit(folded.Text[found - 1]) || folded.Text[found - 1] == '_'))
                    continue;
                var first = folded.Map[found];
                var last = folded.Map[found + needle.Length - 1];
                // The span runs from the first cluster's start to the last cluster's end in the
                // original text.
                raw.Add(new(first.Start, last.Start + last.Length - first.Start));
            }
        }
        var merged = new List<TextMatch>();
        // Sorting by start, longest first, lets one pass absorb overlaps; touching spans stay
        // separate because the test is strict.
        foreach (var match in raw.OrderBy(x => x.Start).ThenByDescending(x => x.Length))
        {
            if (merged.Count > 0 && match.Start < merged[^1].Start + merged[^1].Length)
                merged[^1] = merged[^1] with { Length = Math.Max(merged[^1].Length, match.Start + match.Length - merged[^1].Start) };
            else merged.Add(match);
        }
        return merged;
    }

    public static string Snippet(string text, string query, int maximum = 170)
    {
        var first = FindTerms(text, query).FirstOrDefault();
        // The excerpt begins up to 45 characters before the first match.
        var start = Math.Max(0, first.Start - 45);
        var length = Math.Min(maximum, text.Length - start);
        // Ellipses mark clipped sides, and line breaks become spaces.
        return (start > 0 ? "… " : "") + text.Substring(start, length).Replace('\n', ' ').Replace('\r', ' ')
            + (start + length < text.Length ? " …" : "");
    }
}
