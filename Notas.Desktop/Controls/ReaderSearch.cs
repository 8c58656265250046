/*
 * Highlights every occurrence of a query in the selectable text blocks under a panel, and can undo
 * that highlighting later. Highlight first resets, then flattens each block's inlines into one
 * string, searches it, and replaces each Run that a match touches with plain and highlighted
 * slices. Each change is recorded in a State kept for the panel, and Reset replays those records.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Notas.Core;

namespace Notas.Desktop.Controls;

internal static class ReaderSearch
{
    /// <summary>
    /// Keyed weakly by panel, so a stored State does not keep a discarded panel alive.
    /// </summary>
    private static readonly ConditionalWeakTable<StackPanel, State> States = [];

    public static void Reset(StackPanel target)
    {
        if (!States.TryGetValue(target, out var state))
            return;

        foreach (var (collection, inlines) in state.Collections)
        {
            collection.Clear();
            foreach (var inline in inlines)
                collection.Add(inline);
        }

        // This runs after the collections are restored, so the Run that ConvertToInlines added is
        // cleared again and the original Text returns.
        foreach (var (text, value) in state.Converted)
        {
            text.Inlines?.Clear();
            text.Text = value;
        }

        States.Remove(target);
    }

    public static IReadOnlyList<ReaderMatch> Highlight(StackPanel target, string query, int currentIndex, bool terms)
    {
        Reset(target);
        if (string.IsNullOrEmpty(query))
            return [];

        var state = States.GetOrCreateValue(target);
        var pending = new List<(SelectableTextBlock Host, List<Part> Parts, IReadOnlyList<TextMatch> Matches)>();
        var matches = new List<ReaderMatch>();

        foreach (var host in System.Linq.Enumerable.OfType<SelectableTextBlock>(LogicalExtensions.GetLogicalDescendants(target)).ToArray())
        {
            var text = new System.Text.StringBuilder();
            var parts = new List<Part>();
            Flatten(ConvertToInlines(host, ref state), text, parts, ref state);
            var found = terms ? SearchText.FindTerms(text.ToString(), query) : SearchText.Find(text.ToString(), query);
            pending.Add((host, parts, found));
            matches.AddRange(found.Select(x => new ReaderMatch(host, x.Start, x.Length)));
        }

        // A missing resource gives null, and the current-match brush falls back to the normal one.
        // If both are null, Slice keeps the run's own background.
        var highlight = target.FindResource(target.ActualThemeVariant, "Md.Highlight") as IBrush;
        var current = target.FindResource(target.ActualThemeVariant, "Md.Highlight.Current") as IBrush ?? highlight;
        // Counts the matches in earlier blocks, so offset + matchIndex is the match's position in
        // the returned list, which is what currentIndex refers to.
        var offset = 0;
        foreach (var item in pending)
        {
            foreach (var part in item.Parts)
            {
                // A match overlaps when it starts before the run ends and ends after the run
                // starts, so a match that crosses two runs is highlighted in both.
                var overlapping = item.Matches.Select((match, index) => (match, index))
                    .Where(x => x.match.Start < part.Start + part.Length && x.match.Start + x.match.Length > part.Start)
                    .ToArray();
                if (overlapping.Length == 0)
                    continue;

                var at = part.Parent.IndexOf(part.Run);
                part.Parent.RemoveAt(at);
                var position = 0;
                foreach (var (match, matchIndex) in overlapping)
                {
                    // Clamps the match to the run. For a run at 10 with length 8 and a match at 8
                    // with length 5, start = max(0, -2) = 0 and end = min(8, 3) = 3.
                    var start = Math.Max(0, match.Start - part.Start);
                    var end = Math.Min(part.Length, match.Start + match.Length - part.Start);
                    // Leaves the text before this match unhighlighted. at++ keeps the slices in
                    // reading order.
                    if (start > position)
                        part.Parent.Insert(at++, Slice(part.Run, position, start - position, null));
                    part.Parent.Insert(at++, Slice(part.Run, start, end - start, offset + matchIndex == currentIndex ? current : highlight));
                    position = end;
                }
                if (position < part.Length)
                    part.Parent.Insert(at, Slice(part.Run, position, part.Length - position, null));
            }
            offset += item.Matches.Count;
        }

        return matches;
    }

    /// <summary>
    /// Copies only properties set on the original Run, so inherited values still come from the
    /// parent. A null highlight keeps the original background.
    /// </summary>
    private static Run Slice(Run run, int start, int length, IBrush? highlight)
    {
        var slice = new Run(run.Text!.Substring(start, length));
        if (run.IsSet(TextElement.FontFamilyProperty))
            slice.FontFamily = run.FontFamily;
        if (run.IsSet(TextElement.FontSizeProperty))
            slice.FontSize = run.FontSize;
        if (run.IsSet(TextElement.FontWeightProperty))
            slice.FontWeight = run.FontWeight;
        if (run.IsSet(TextElement.FontStyleProperty))
            slice.FontStyle = run.FontStyle;
        if (run.IsSet(TextElement.ForegroundProperty))
            slice.Foreground = run.Foreground;
        if (run.IsSet(Inline.TextDecorationsProperty))
            slice.TextDecorations = run.TextDecorations;
        slice.Background = highlight ?? run.Background;
        return slice;
    }

    /// <summary>
    /// Turns plain Text into a single Run so it can be sliced like other inlines, and records the
    /// old string for Reset.
    /// </summary>
    private static InlineCollection ConvertToInlines(TextBlock host, ref State state)
    {
        if (host.Text is { } text)
        {
            state.Converted.Add((host, text));
            host.Text = null;
            host.Inlines ??= [];
            host.Inlines.Clear();
            host.Inlines.Add(new Run(text));
        }
        return host.Inlines ??= [];
    }

    private static void Flatten(InlineCollection collection, System.Text.StringBuilder text, List<Part> parts, ref State state)
    {
        // Takes the snapshot before any Run here is replaced, so Reset can restore the original
        // inlines.
        state.Collections.Add((collection, collection.ToArray()));
        foreach (var inline in collection.ToArray())
        {
            switch (inline)
            {
                // Records where this Run's text sits in the flattened string. A Run with null text
                // adds nothing.
                case Run run when run.Text is { } value:
                    parts.Add(new(collection, run, text.Length, value.Length));
                    text.Append(value);
                    break;
                case Run:
                    break;
                case Span span:
                    Flatten(span.Inlines, text, parts, ref state);
                    break;
                // Adds one character, so text on either side of the break is not treated as
                // adjacent.
                case LineBreak:
                    text.Append('\n');
                    break;
                // Searches a button's TextBlock label as part of the host block's text.
                case InlineUIContainer { Child: Button { Content: TextBlock nested } }:
                    Flatten(ConvertToInlines(nested, ref state), text, parts, ref state);
                    break;
                case InlineUIContainer:
                    text.Append('￼');
                    break;
            }
        }
    }

    /// <summary>
    /// Holds one panel's undo records: each visited collection with its original inlines, and each
    /// converted block with its original Text.
    /// </summary>
    private sealed class State
    {
        public List<(InlineCollection, Inline[])> Collections { get; } = [];
        public List<(TextBlock, string?)> Converted { get; } = [];
    }

    /// <summary>
    /// Marks the range Start..Start+Length that the Run occupies in the host's flattened text.
    /// </summary>
    private sealed record Part(InlineCollection Parent, Run Run, int Start, int Length);
}
