using System.Text.RegularExpressions;

namespace Notas.Infrastructure;

/// <summary>
/// One file as the import dialog lists it: its title, size and local links, or the error that
/// kept it from being read.
/// </summary>
public sealed record ImportPreview(string File, string Title, long Bytes, int LocalLinks, string? Error)
{
    public static async Task<ImportPreview[]> ReadAsync(IEnumerable<string> files)
    {
        var previews = new List<ImportPreview>();
        foreach (var file in files)
        {
            try
            {
                var text = await System.IO.File.ReadAllTextAsync(file);
                previews.Add(new(file, MarkdownFiles.SplitTitle(file, text).Title, new FileInfo(file).Length, LocalUrls(text).Length, null));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                previews.Add(new(file, Path.GetFileNameWithoutExtension(file), 0, 0, error.Message));
            }
        }
        return previews.ToArray();
    }

    /// <summary>
    /// Links that are neither anchors ("#parte") nor URLs with a scheme ("https:", "mailto:").
    /// </summary>
    internal static string[] LocalUrls(string markdown) => MarkdownFiles.Links(markdown).Where(x => x.Length > 0 && !Regex.IsMatch(x, "^(#|[A-Za-z][A-Za-z0-9+.-]+:)")).ToArray();
}

/// <summary>
/// What a folder import takes: the .md, .markdown and .txt files under Root, and the CSV/HTML
/// documents it leaves out.
/// </summary>
public sealed record ImportFolderScan(string Root, string[] MarkdownFiles, string[] UnsupportedDocuments)
{
    public static ImportFolderScan Scan(string root)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
        string[] With(params string[] extensions) => files.Where(x => extensions.Contains(Path.GetExtension(x), StringComparer.OrdinalIgnoreCase)).ToArray();
        return new(root, With(".md", ".markdown", ".txt"), With(".csv", ".html", ".htm"));
    }
}
