/*
 * Pure text transforms for a Markdown editor, with no state kept between calls. Each method takes
 * the whole document plus a caret or selection. IndentLines and Wrap return the new text with the
 * selection to restore, ContinueList returns an edit range and the text to insert, and
 * ToggleLinePrefix returns only the new text.
 */
using System.Text.RegularExpressions;

namespace Notas.Core;

public static class MarkdownOperations
{
    /// <summary>
    /// Widens the selection to whole lines, then indents each line by four spaces, or outdents it
    /// by one tab or up to four leading spaces. Indenting all of "ab\ncd" gives "    ab\n    cd"
    /// with start 4 and length 9.
    /// </summary>
    public static (string Text, int Start, int Length) IndentLines(string source, int start, int length, bool outdent)
    {
        start = Math.Clamp(start, 0, source.Length);
        length = Math.Clamp(length, 0, source.Length - start);
        var first = start == 0 ? 0 : source.LastIndexOf('\n', start - 1) + 1;
        // With an empty selection the caret's own line is used; otherwise the last selected
        // character decides, so a selection ending just after a newline leaves the next line
        // alone.
        var end = source.IndexOf('\n', length > 0 ? start + length - 1 : start); if (end < 0) end = source.Length;
        var lines = source[first..end].Split('\n'); var originalOffset = first; int selectionStart = start, selectionEnd = start + length;
        for (var i = 0; i < lines.Length; i++) { var lineLength = lines[i].Length; var removed = outdent ? lines[i].StartsWith('\t') ? 1 : Math.Min(4, lines[i].TakeWhile(x => x == ' ').Count()) : 0;
            // When outdenting, a caret inside the removed indent moves back only to its line's
            // start.
            int DeltaAt(int position) => position >= originalOffset ? outdent ? -Math.Min(removed, position - originalOffset) : 4 : 0;
            selectionStart += DeltaAt(start); selectionEnd += DeltaAt(start + length); lines[i] = outdent ? lines[i][removed..] : "    " + lines[i]; originalOffset += lineLength + 1; }
        return (source[..first] + string.Join('\n', lines) + source[end..], selectionStart, selectionEnd - selectionStart);
    }

    public static (int Start, int ReplacedLength, string Text)? ContinueList(string source, int caret)
    {
        if (caret < 0 || caret > source.Length) return null;
        var first = caret == 0 ? 0 : source.LastIndexOf('\n', caret - 1) + 1;
        var end = source.IndexOf('\n', caret); if (end < 0) end = source.Length;
        var current = source[first..end].TrimEnd('\r'); char fence = '\0'; int fenceSize = 0;
        // Fences above the caret are tracked. One closes only with the same character, at least as
        // long, and nothing after it, and an open fence stops list continuation.
        foreach (var rawLine in source[..first].Split('\n')) { var line = rawLine.TrimEnd('\r');
            var fenced = Regex.Match(line, "^ {0,3}(?<fence>`{3,}|~{3,})(?<tail>.*)$"); if (!fenced.Success) continue;
            var marker = fenced.Groups["fence"].Value; if (fence == '\0') { fence = marker[0]; fenceSize = marker.Length; } else if (marker[0] == fence && marker.Length >= fenceSize && string.IsNullOrWhiteSpace(fenced.Groups["tail"].Value)) fence = '\0'; }
        if (fence != '\0') return null;
        var match = Regex.Match(current, "^(?<indent>[ \\t]*)(?<marker>[-+*]|[0-9]+[.)])(?<space>[ \\t]+)(?<task>\\[[ xX]\\][ \\t]+)?(?<body>.*)$");
        if (!match.Success) return null;
        var bodyStart = match.Groups["body"].Index;
        if (caret - first < bodyStart || caret - first > current.Length) return null;
        // An item with an empty body ends the list, and the whole line is replaced by its indent.
        if (string.IsNullOrWhiteSpace(match.Groups["body"].Value)) return (first, current.Length, match.Groups["indent"].Value);
        var listMarker = match.Groups["marker"].Value;
        // Numbers count up and keep their delimiter, so "3) foo" continues with "4) ".
        if (char.IsDigit(listMarker[0])) { if (!int.TryParse(listMarker[..^1], out var number) || number == int.MaxValue) return null; listMarker = (number + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + listMarker[^1]; }
        var lineEnding = source.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return (caret, 0, lineEnding + match.Groups["indent"].Value + listMarker + " " + (match.Groups["task"].Success ? "[ ] " : ""));
    }

    public static (string Text, int Start, int Length) Wrap(string source, int start, int length, string prefix, string suffix, string placeholder)
    {
        start = Math.Clamp(start, 0, source.Length); length = Math.Clamp(length, 0, source.Length - start);
        var content = length == 0 ? placeholder : source.Substring(start, length);
        // The returned selection covers the content inside the markup, so wrapping "b" in "abc"
        // with "**" gives "a**b**c", start 3, length 1.
        return (source.Remove(start, length).Insert(start, prefix + content + suffix), start + prefix.Length, content.Length);
    }

    public static string ToggleLinePrefix(string source, int start, int length, string prefix)
    {
        var first = source.LastIndexOf('\n', Math.Max(0, start - 1), Math.Min(start, source.Length)) + 1;
        var end = source.IndexOf('\n', Math.Min(source.Length, start + length)); if (end < 0) end = source.Length;
        // The prefix is removed only if every touched line has it; otherwise it is added to all
        // lines.
        var lines = source[first..end].Split('\n'); var remove = lines.All(x => x.StartsWith(prefix, StringComparison.Ordinal));
        return source[..first] + string.Join('\n', lines.Select(x => remove ? x[prefix.Length..] : prefix + x)) + source[end..];
    }
}
