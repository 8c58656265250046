/*
 * Holds one note's search hit and its matching lines, plus display strings derived from the note
 * and count.
 */
using Notas.Core;

namespace Notas.Desktop.ViewModels;

public sealed record SearchResult(
    Note Note,
    string Snippet,
    string Path,
    int Occurrences,
    IReadOnlyList<SearchLine> Lines,
    string Query)
{
    public string Title => Note.DisplayTitle;
    public string Metadata => $"{Path} · {Occurrences} ocorrências";
    public string Tags => Note.TagLabel;
    /// <summary>
    /// A null Tags array counts as no tags.
    /// </summary>
    public bool HasTags => (Note.Tags?.Length ?? 0) > 0;
}

public sealed record SearchLine(int Number, string Text, string Query);
