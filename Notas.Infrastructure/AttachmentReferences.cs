/*
 * Parses Markdown and checks that every link whose URL starts with "anexos/" resolves through
 * AttachmentPaths to an existing file.
 */
using System.IO;
using Markdig;
using Markdig.Syntax.Inlines;
using Notas.Core;

namespace Notas.Infrastructure;

internal static class AttachmentReferences
{
    public static void Validate(string markdown, string directory)
    {
        var document = Markdown.Parse(markdown);
        foreach (var link in document.Descendants<LinkInline>())
        {
            // Null URLs and other links are skipped; the prefix match is case-sensitive.
            if (link.Url?.StartsWith("anexos/", StringComparison.Ordinal) != true) continue;
            var path = AttachmentPaths.Resolve(directory, link.Url);
            if (path is null || !File.Exists(path)) throw new InvalidDataException("Um arquivo referenciado no texto está ausente ou possui caminho inválido.");
        }
    }
}
