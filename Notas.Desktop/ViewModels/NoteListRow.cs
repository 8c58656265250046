/*
 * Row in the note list: a note, or a section heading when Note is null.
 */
using Notas.Core;

namespace Notas.Desktop.ViewModels;

public sealed record NoteListRow(Note Note, string? Heading = null, int AttachmentCount = 0, string? TrashLabel = null)
{
    public bool IsTrash => TrashLabel != null;
    public bool ShowTags => !IsTrash;
    public bool IsNote => Note is not null;
    public bool IsHeading => Note is null;
    /// <summary>
    /// Compares the exact heading text, so only the "Fixadas" heading counts.
    /// </summary>
    public bool HasPin => Heading == "Fixadas";
    public bool HasAttachments => AttachmentCount > 0;
}
