using System.Globalization;
using System.Text.Json.Serialization;

namespace Notas.Core;

/// <summary>
/// A note outside the trash has a null DeletedAt. The computed labels are left out of JSON, so a
/// recovery draft holds only the positional values.
/// </summary>
public sealed record Note(string Id, string Title, string Markdown, string? FolderId, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, bool Favorite, bool Pinned, DateTimeOffset? DeletedAt, string[]? Tags)
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Sem título" : Title;
    [JsonIgnore] public string TagLabel => string.Join(" ", TagChips);
    [JsonIgnore] public IReadOnlyList<string> TagChips => (Tags ?? []).Select(x => "#" + x).ToArray();
    /// <summary>
    /// Local calendar days decide the wording: "hoje às 14:05", "ontem às 09:30", otherwise the date.
    /// </summary>
    [JsonIgnore] public string UpdatedLabel => Days() switch
    {
        0 => "hoje às " + UpdatedAt.ToLocalTime().ToString("HH:mm", Pt),
        1 => "ontem às " + UpdatedAt.ToLocalTime().ToString("HH:mm", Pt),
        _ => "em " + UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy", Pt)
    };
    [JsonIgnore] public string ListDateLabel => Days() switch
    {
        0 => UpdatedAt.ToLocalTime().ToString("HH:mm", Pt),
        1 => "ontem",
        _ => UpdatedAt.ToLocalTime().ToString("dd/MM/yy", Pt)
    };
    /// <summary>
    /// The first 160 characters of the plain text, with line breaks folded into spaces.
    /// </summary>
    [JsonIgnore] public string Preview
    {
        get
        {
            var text = string.Join(" ", MarkdownText.PlainText(Markdown).Split(['\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return text.Length > 160 ? text[..160].TrimEnd() + "…" : text;
        }
    }

    private int Days() => (DateTime.Now.Date - UpdatedAt.ToLocalTime().Date).Days;
}

public sealed record Folder(string Id, string Name, string? ParentId);

public sealed record SearchHit(Note Note);

/// <summary>
/// Name is the original file name; the file itself is StoredName under anexos/&lt;noteId&gt;/.
/// </summary>
public sealed record Attachment(string Id, string Name, string StoredName, long Size);

public sealed record NoteVersion(string Id);
