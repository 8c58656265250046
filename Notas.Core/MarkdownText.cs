using System.Text.RegularExpressions;

namespace Notas.Core;

public static class MarkdownText
{
    /// <summary>
    /// Strips Markdown syntax line by line: fences, heading, quote, list and task markers, images
    /// and links (keeping their text), emphasis and inline code marks.
    /// </summary>
    public static string PlainText(string markdown) => string.Join('\n', markdown.Split('\n')
        .Where(line => !Regex.IsMatch(line, "^ {0,3}(`{3,}|~{3,})"))
        .Select(line =>
        {
            line = Regex.Replace(line.TrimEnd('\r'), @"^\s*(#{1,6}\s+|>\s?|([-+*]|\d+[.)])\s+(\[[ xX]\]\s+)?)*", "");
            line = Regex.Replace(line, @"!?\[([^\]]*)\]\([^)]*\)", "$1");
            return Regex.Replace(line, @"(\*\*|__|~~|\*|`)", "");
        }));
}
