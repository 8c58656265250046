/*
 * Helpers for Markdown note files: they take a title from a leading heading, list and rewrite link
 * targets, and turn a title into a file name. Links and Rewrite parse with one shared pipeline
 * that records precise source positions, which Rewrite needs to splice new URLs into the original
 * text.
 */
using Markdig;

namespace Notas.Infrastructure;

public static class MarkdownFiles
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePreciseSourceLocation()
        .Build();
    public static (string Title, string Markdown) SplitTitle(string file, string markdown)
    {
        string title = Path.GetFileNameWithoutExtension(file);
        string body = markdown;
        // Only a first line starting with "# " becomes the title, so "# Ideias\r\nTexto" gives
        // title "Ideias" and body "Texto"; otherwise the file name without its extension is the
        // title.
        if (body.StartsWith("# "))
        {
            int end = body.IndexOf('\n');
            if (end < 0) end = body.Length;
            title = body[2..end].Trim();
            body = body[end..].TrimStart('\r', '\n');
        }

        return (title, body);
    }

    public static string[] Links(string markdown)
    {
        return Markdown.Parse(markdown, Pipeline)
            .Descendants<Markdig.Syntax.Inlines.LinkInline>()
            .Select(x => x.Url)
            .Where(x => x is not null)
            .Cast<string>()
            .Distinct()
            .ToArray();
    }

    public static string Rewrite(string markdown, IReadOnlyDictionary<string, string> urls)
    {
        var document = Markdown.Parse(markdown, Pipeline);
        // Inline links and reference definitions both supply URL spans, and edits run from the
        // last start backwards so earlier offsets stay valid; a start shared by two spans is
        // applied once.
        foreach (var replacement in document.Descendants<Markdig.Syntax.Inlines.LinkInline>()
                     .Where(x => x.Url is not null && urls.ContainsKey(x.Url) && x.UrlSpan.Start >= 0 && x.UrlSpan.Length > 0)
                     .Select(x => (x.UrlSpan, Url: urls[x.Url!]))
                     .Concat(document.Descendants<Markdig.Syntax.LinkReferenceDefinition>()
                         .Where(x => x.Url is not null && urls.ContainsKey(x.Url))
                         .Select(x => (x.UrlSpan, Url: urls[x.Url!])))
                     .DistinctBy(x => x.UrlSpan.Start)
                     .OrderByDescending(x => x.UrlSpan.Start))
        {
            if (replacement.UrlSpan.End < markdown.Length)
            {
                markdown = markdown.Remove(replacement.UrlSpan.Start, replacement.UrlSpan.Length)
                    .Insert(replacement.UrlSpan.Start, replacement.Url);
            }
        }

        return markdown;
    }

    public static string SafeName(string title)
    {
        // Control characters and the listed reserved characters become '_', trailing dots are
        // dropped and names are cut to 80 characters; a name the segment check rejects gets the
        // "Nota-" prefix.
        string name = new string(title.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length > 80) name = name[..80].TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(name)) name = "Sem título";
        try { StorageNames.RequireSegment(name); }
        catch (InvalidDataException) { name = "Nota-" + name; }
        return name;
    }
}
