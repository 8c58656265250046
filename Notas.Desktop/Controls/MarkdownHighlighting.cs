/*
 * Finds Markdown syntax spans in the editor text and paints them. Parse walks the whole text line
 * by line, keeping track of whether a code fence is open, and turns each line into spans with
 * absolute document offsets. ColorizeLine reparses only when the document's version object
 * changes, then clips every span to the line being drawn and applies a typeface, decoration or
 * theme brush by style. Brushes are resolved from resources for the view's current theme variant
 * on each draw.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Notas.Desktop.Controls;

/// <summary>
/// Colours Markdown syntax in the editor with the theme's brushes: headings, bold, italic,
/// strikethrough, code, links, quotes and list markers. The spans are found once per version of
/// the document, since a code fence changes the lines below it.
/// </summary>
public sealed class MarkdownHighlighting : DocumentColorizingTransformer
{
    /// <summary>
    /// Up to three spaces of indent, then at least three backticks or tildes. Group 1 holds the
    /// run, and its first character decides which fence is open.
    /// </summary>
    private static readonly Regex Fence = new(@"^ {0,3}(`{3,}|~{3,})");
    /// <summary>
    /// The hashes must be followed by whitespace or the end of the line, so "#tag" is not a
    /// heading.
    /// </summary>
    private static readonly Regex Heading = new(@"^ {0,3}#{1,6}(\s|$)");
    private static readonly Regex Quote = new(@"^ {0,3}>");
    /// <summary>
    /// The lookahead requires whitespace after the marker. A task box such as "- [x]" is included
    /// in the marker span.
    /// </summary>
    private static readonly Regex ListMarker = new(@"^\s*([-+*]|\d+[.)])(\s+\[[ xX]\])?(?=\s)");
    /// <summary>
    /// Each pattern runs on every non-fence, non-heading line on its own. Overlaps are kept, so
    /// "**[a](b)**" yields both a Link span and a Strong span, applied in this list order.
    /// </summary>
    private static readonly (MarkdownStyle Style, Regex Pattern)[] Inline =
    [
        (MarkdownStyle.Link, new(@"!?\[[^\]\n]*\]\([^)\n]*\)|<[a-z]+:[^>\s]+>|https?://[^\s)>]+")),
        (MarkdownStyle.Strong, new(@"(\*\*|__)(?=\S).+?(?<=\S)\1")),
        (MarkdownStyle.Emphasis, new(@"(?<![*\w])\*(?![\s*]).+?(?<![\s*])\*(?!\*)|(?<![_\w])_(?![\s_]).+?(?<![\s_])_(?![_\w])")),
        (MarkdownStyle.Strikethrough, new(@"~~(?=\S).+?(?<=\S)~~")),
        (MarkdownStyle.Code, new(@"(`+)[^`\n]+?\1"))
    ];

    /// <summary>
    /// Null until the first ColorizeLine call, which forces the first parse.
    /// </summary>
    private ITextSourceVersion? version;
    private IReadOnlyList<MarkdownSyntaxSpan> spans = [];

    /// <summary>Off, the text keeps the editor's plain colours (Preferences.Highlight).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The syntax spans of a Markdown text, in order of their start within each line.</summary>
    public static IReadOnlyList<MarkdownSyntaxSpan> Parse(string text)
    {
        var found = new List<MarkdownSyntaxSpan>();
        // Advances by the raw line length plus one for the '\n'. A trailing '\r' therefore counts
        // in the offsets but not in the span lengths, so CRLF text stays aligned with the
        // document.
        var offset = 0;
        // '\0' means no fence is open. Otherwise it holds the character of the opening run.
        char fence = '\0';
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var marker = Fence.Match(line);
            // An open fence, or a fence line, turns the whole line into code, and no other style
            // applies to it. For example, ``` opens, a later ~~~ stays code inside the block, and
            // the next ``` closes it.
            if (fence != '\0' || marker.Success)
            {
                found.Add(new(offset, line.Length, MarkdownStyle.Code));
                // A fence closes with the character that opened it.
                if (marker.Success) fence = fence == '\0' ? marker.Groups[1].Value[0] : marker.Groups[1].Value[0] == fence ? '\0' : fence;
            }
            else if (Heading.IsMatch(line)) found.Add(new(offset, line.Length, MarkdownStyle.Heading));
            else
            {
                // Quote and list marker exclude each other, but either one still gets the inline
                // styles checked below.
                if (Quote.IsMatch(line)) found.Add(new(offset, line.Length, MarkdownStyle.Quote));
                else if (ListMarker.Match(line) is { Success: true } list) found.Add(new(offset + list.Index, list.Length, MarkdownStyle.ListMarker));
                foreach (var (style, pattern) in Inline)
                    foreach (Match match in pattern.Matches(line))
                        found.Add(new(offset + match.Index, match.Length, style));
            }
            offset += raw.Length + 1;
        }
        return found;
    }

    /// <summary>
    /// Called for each line as it is drawn, so the cached spans serve every line of one document
    /// version.
    /// </summary>
    protected override void ColorizeLine(DocumentLine line)
    {
        if (!Enabled) return;
        var document = CurrentContext.Document;
        // Any edit produces a new version object, so the whole text is parsed again once per edit
        // rather than once per line.
        if (!ReferenceEquals(version, document.Version) || version is null)
        {
            spans = Parse(document.Text);
            version = document.Version;
        }
        var view = CurrentContext.TextView;
        // Looks brushes up for the current theme variant, so a theme switch takes effect on the
        // next draw. A missing key yields null.
        IBrush? Brush(string key) => view.FindResource(view.ActualThemeVariant, key) as IBrush;
        foreach (var span in spans)
        {
            // Clips the span to this line. For a line from 10 to 20 and a span from 15 to 30, this
            // gives 15 to 20. Spans lying on other lines give end <= start and are skipped.
            var start = Math.Max(line.Offset, span.Start);
            var end = Math.Min(line.EndOffset, span.Start + span.Length);
            if (end <= start) continue;
            ChangeLinePart(start, end, element =>
            {
                var run = element.TextRunProperties;
                var face = run.Typeface;
                switch (span.Style)
                {
                    case MarkdownStyle.Heading:
                        run.SetTypeface(new Typeface(face.FontFamily, face.Style, FontWeight.Bold));
                        run.SetForegroundBrush(Brush("Accent.Text"));
                        break;
                    case MarkdownStyle.Strong:
                        run.SetTypeface(new Typeface(face.FontFamily, face.Style, FontWeight.Bold));
                        break;
                    case MarkdownStyle.Emphasis:
                        run.SetTypeface(new Typeface(face.FontFamily, FontStyle.Italic, face.Weight));
                        break;
                    case MarkdownStyle.Strikethrough:
                        run.SetTextDecorations(TextDecorations.Strikethrough);
                        break;
                    case MarkdownStyle.Code:
                        run.SetForegroundBrush(Brush("Code.Text"));
                        run.SetBackgroundBrush(Brush("Code.Bg"));
                        break;
                    case MarkdownStyle.Link or MarkdownStyle.ListMarker:
                        run.SetForegroundBrush(Brush("Accent.Text"));
                        break;
                    case MarkdownStyle.Quote:
                        run.SetForegroundBrush(Brush("Text.Secondary"));
                        break;
                }
            });
        }
    }
}

public enum MarkdownStyle { Heading, Strong, Emphasis, Strikethrough, Code, Link, Quote, ListMarker }

/// <summary>
/// Start is an offset into the whole document, not into a line.
/// </summary>
public sealed record MarkdownSyntaxSpan(
    int Start,
    int Length,
    MarkdownStyle Style);
