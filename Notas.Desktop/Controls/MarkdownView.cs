/*
 * Renders Markdown as a tree of Avalonia controls and opens linked files. Render parses the text
 * with a Markdig pipeline that adds task lists, strikethrough and autolinks. Block and Blocks then
 * recurse through the block tree into StackPanels, while Inlines fills the inline collection of
 * each SelectableTextBlock. Links become clickable buttons whose target Target resolves. Images go
 * through Picture, backed by a bitmap cache that each Render replaces with the images it actually
 * used. Colours and fonts are bound to resources so they follow theme changes.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Notas.Infrastructure;

namespace Notas.Desktop.Controls;

/// <summary>
/// Markdown preview and opening files. The preview is built from Avalonia controls:
/// text goes into SelectableTextBlocks (ReaderSearch highlights in them), links are buttons inside
/// the text, and images of attachments (anexos/…, under the library folder) are shown as images.
/// </summary>
public static class MarkdownView
{
    /// <summary>
    /// Built once and shared by all renders. It adds task lists, strikethrough (~~) and autolinks
    /// on top of the base Markdown syntax.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseTaskLists().UseEmphasisExtras(EmphasisExtraOptions.Strikethrough).UseAutoLinks().Build();
    // The images of the last preview, kept while they are unchanged so typing does not decode them again.
    private static Dictionary<string, (DateTime Written, Bitmap Image)> pictures = [];

    /// <summary>
    /// Per-render state. Pictures collects only the images that this render shows.
    /// </summary>
    private sealed record Context(string LibraryPath, Action<string> Open, Dictionary<string, (DateTime, Bitmap)> Pictures);

    /// <summary>Opens a file with the system's handler for its type.</summary>
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>
    /// Replaces the children of target with the rendered markdown. A click on a link calls open with
    /// its web address, or with the full path of a file under the library folder.
    /// </summary>
    public static void Render(StackPanel target, string markdown, string libraryPath, double fontSize, Action<string> open)
    {
        // Starts the render with an empty picture map, which Picture fills as images are met.
        var context = new Context(libraryPath, open, []);
        target.Children.Clear();
        foreach (var block in Markdown.Parse(markdown, Pipeline))
            if (Block(block, fontSize, context) is { } control) target.Children.Add(control);
        // Swaps in this render's map, so images that the current text no longer references drop
        // out of the cache.
        pictures = context.Pictures;
    }

    private static Control? Block(Block block, double size, Context context)
    {
        switch (block)
        {
            case HeadingBlock heading:
                // Heading size scale: level 1 is 1.6×, level 2 is 1.35× and level 3 is 1.15×;
                // levels 4 to 6 keep the base size. For example, a base size of 14 gives 22.4 for
                // level 1.
                var title = Text(heading.Inline, size * (heading.Level switch { 1 => 1.6, 2 => 1.35, 3 => 1.15, _ => 1 }), context);
                title.FontWeight = FontWeight.SemiBold;
                // Levels 1 and 2 get 8 of top margin, deeper levels get 4.
                title.Margin = new Thickness(0, heading.Level <= 2 ? 8 : 4, 0, 0);
                return title;
            case ParagraphBlock paragraph:
                // A paragraph holding only an attached image shows the image at its own size.
                if (paragraph.Inline?.FirstChild is LinkInline { IsImage: true } image && image.NextSibling is null && Picture(image, context) is { } picture)
                    return picture;
                return Text(paragraph.Inline, size, context);
            case ListBlock list:
                var items = new StackPanel { Spacing = 4 };
                // An ordered list continues from its written start, so "3." numbers its items 3,
                // 4, 5. A start that cannot be parsed falls back to 1.
                var number = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    // An item is a task only when its first block is a paragraph that begins with
                    // a TaskList inline.
                    var task = (item.FirstOrDefault() as ParagraphBlock)?.Inline?.FirstChild as TaskList;
                    // A task gets an icon glyph chosen by Checked. An ordered item gets its number
                    // plus the list's delimiter, such as "3)". Any other item gets a bullet. The
                    // 3-pixel top margin applies to task markers only.
                    var marker = new TextBlock { Text = task is not null ? task.Checked ? "\uE55E" : "\uE16B" : list.IsOrdered ? number + list.OrderedDelimiter.ToString() : "•", MinWidth = 20, FontSize = size, Margin = new Thickness(0, task is null ? 0 : 3, 6, 0) };
                    // Only the task glyph marker gets the "icon" class.
                    if (task is not null) marker.Classes.Add("icon");
                    number++;
                    // The marker column sizes to its content, and the item body takes the rest of
                    // the width.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                    var body = Blocks(item, size, context);
                    Grid.SetColumn(body, 1);
                    row.Children.Add(marker);
                    row.Children.Add(body);
                    items.Children.Add(row);
                }
                return items;
            case QuoteBlock quote:
                var inner = Blocks(quote, size, context);
                // Foreground is inherited by the text inside, so the whole quote takes the
                // secondary text colour and follows theme changes.
                inner.Bind(TextElement.ForegroundProperty, inner.GetResourceObservable("Text.Secondary"));
                var bar = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 2, 0, 2), Child = inner };
                bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Border.Strong"));
                return bar;
            case CodeBlock code:
                // Fenced and indented code keeps its line breaks from Lines, drawn at 0.88× the
                // base size.
                var lines = new SelectableTextBlock { Text = code.Lines.ToString(), TextWrapping = TextWrapping.Wrap, FontSize = size * 0.88 };
                lines.Bind(TextBlock.FontFamilyProperty, lines.GetResourceObservable("Font.Mono"));
                lines.Bind(TextBlock.ForegroundProperty, lines.GetResourceObservable("Code.Text"));
                var box = new Border { Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(6), Child = lines };
                box.Bind(Border.BackgroundProperty, box.GetResourceObservable("Code.Bg"));
                return box;
            case ThematicBreakBlock:
                var rule = new Border { Height = 1, Margin = new Thickness(0, 6) };
                rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("Border.Subtle"));
                return rule;
            case HtmlBlock html:
                // Raw HTML is shown as its literal source text, not rendered.
                return new SelectableTextBlock { Text = html.Lines.ToString(), TextWrapping = TextWrapping.Wrap, FontSize = size };
            // This case must stay after the specific ones: lists and quotes are also container
            // blocks, and switch cases match in order.
            case ContainerBlock container:
                return Blocks(container, size, context);
            // Unknown blocks produce nothing; Render and Blocks skip a null control.
            default:
                return null;
        }
    }

    private static StackPanel Blocks(ContainerBlock container, double size, Context context)
    {
        var panel = new StackPanel { Spacing = 6 };
        foreach (var block in container)
            if (Block(block, size, context) is { } control) panel.Children.Add(control);
        return panel;
    }

    private static SelectableTextBlock Text(ContainerInline? inlines, double size, Context context)
    {
        // Gives the block its own inline collection for Inlines to fill.
        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size, Inlines = [] };
        Inlines(text.Inlines, inlines, size, context);
        return text;
    }

    private static void Inlines(InlineCollection target, ContainerInline? container, double size, Context context)
    {
        // A block with no inlines renders as an empty text block.
        if (container is null) return;
        foreach (var inline in container)
        {
            switch (inline)
            {
                // The task box is drawn as the list marker, so it is not repeated in the text.
                case TaskList:
                    break;
                case LiteralInline literal:
                    // The text after a task box starts with the space that followed "[ ]".
                    target.Add(new Run(literal.PreviousSibling is TaskList ? literal.Content.ToString().TrimStart() : literal.Content.ToString()));
                    break;
                case CodeInline code:
                    var run = new Run(code.Content);
                    run.Bind(TextElement.FontFamilyProperty, run.GetResourceObservable("Font.Mono"));
                    run.Bind(TextElement.ForegroundProperty, run.GetResourceObservable("Code.Text"));
                    run.Bind(TextElement.BackgroundProperty, run.GetResourceObservable("Code.Bg"));
                    target.Add(run);
                    break;
                case LineBreakInline:
                    // Notes keep their line breaks, as typed.
                    target.Add(new LineBreak());
                    break;
                case EmphasisInline emphasis:
                    // A '~' delimiter means strikethrough, a double delimiter such as "__x__"
                    // means bold, and a single one means italic. Nested emphasis recurses into the
                    // new span.
                    Span span = emphasis.DelimiterChar == '~' ? new Span { TextDecorations = TextDecorations.Strikethrough } : emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                    Inlines(span.Inlines, emphasis, size, context);
                    target.Add(span);
                    break;
                // When Picture returns null, this case does not match and the image falls to the
                // next case, showing as a link button.
                case LinkInline { IsImage: true } image when Picture(image, context) is { } picture:
                    target.Add(new InlineUIContainer(picture));
                    break;
                case LinkInline link:
                    // The label is the link's plain text, or the URL when that text is empty, or
                    // "" when there is no URL either.
                    target.Add(new InlineUIContainer(Link(Plain(link) is { Length: > 0 } label ? label : link.Url ?? "", link.Url, size, context)) { BaselineAlignment = BaselineAlignment.TextBottom });
                    break;
                case AutolinkInline auto:
                    // An email autolink keeps the bare address as its label, but its target gets a
                    // "mailto:" prefix.
                    target.Add(new InlineUIContainer(Link(auto.Url, auto.IsEmail ? "mailto:" + auto.Url : auto.Url, size, context)) { BaselineAlignment = BaselineAlignment.TextBottom });
                    break;
                case HtmlEntityInline entity:
                    target.Add(new Run(entity.Transcoded.ToString()));
                    break;
                case HtmlInline html:
                    target.Add(new Run(html.Tag));
                    break;
                // Other containers are flattened into the same collection, and their children are
                // rendered in place.
                case ContainerInline nested:
                    Inlines(target, nested, size, context);
                    break;
            }
        }
    }

    /// <summary>
    /// Only literal and code text count toward the label; every other inline contributes an empty
    /// string.
    /// </summary>
    private static string Plain(ContainerInline container) => string.Concat(container.Descendants<Markdig.Syntax.Inlines.Inline>().Select(x => x switch
    {
        LiteralInline literal => literal.Content.ToString(),
        CodeInline code => code.Content,
        _ => ""
    }));

    private static Button Link(string label, string? url, double size, Context context)
    {
        var text = new TextBlock { Text = label, FontSize = size, TextDecorations = TextDecorations.Underline };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Accent.Text"));
        // No padding, border or background, so the button reads as underlined text inside the
        // line.
        var button = new Button { Content = text, Padding = new Thickness(0), MinHeight = 0, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
        // The tooltip shows the raw URL, even when it resolves to no target.
        ToolTip.SetTip(button, url);
        var target = Target(url, context.LibraryPath);
        // Without a target, for example a "#section" anchor or an empty URL, the button shows but
        // does nothing when clicked.
        if (target is not null) button.Click += (_, _) => context.Open(target);
        return button;
    }

    /// <summary>A web or mail address as it is; a relative link is a file under the library folder.</summary>
    private static string? Target(string? url, string libraryPath)
    {
        // An in-page anchor or an empty URL has no target.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith('#')) return null;
        // A file URI becomes a local path; any other absolute URI is passed on in its absolute
        // form.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) return uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
        // The query and fragment are dropped before resolving, so "doc.pdf#p=2" resolves "doc.pdf"
        // under the library. A null from Resolve means no target.
        return AttachmentPaths.Resolve(libraryPath, url.Split('#', '?')[0]);
    }

    private static Image? Picture(LinkInline image, Context context)
    {
        // Any ':' rejects the URL, so web and other scheme URLs are never loaded as images. A path
        // that does not resolve or a file that does not exist also returns null.
        if (image.Url is not { } url || url.Contains(':') || AttachmentPaths.Resolve(context.LibraryPath, url) is not { } path || !File.Exists(path)) return null;
        var written = File.GetLastWriteTimeUtc(path);
        // The cached bitmap is reused only when both the path and the last write time match; a
        // rewritten file is decoded again.
        if (!pictures.TryGetValue(path, out var known) || known.Written != written)
        {
            // A file that is no image shows as a link instead.
            try { known = (written, new Bitmap(path)); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        }
        // Recording the image in this render's map keeps it alive through the cache swap in
        // Render.
        context.Pictures[path] = known;
        // DownOnly shrinks a large image to fit but never enlarges a small one, and the height is
        // capped at 420.
        return new Image { Source = known.Image, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxHeight = 420, HorizontalAlignment = HorizontalAlignment.Left };
    }
}
