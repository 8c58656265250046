using Notas.Core;

namespace Notas.Desktop.Controls;

/// <summary>
/// One entry in the scope picker — a human label paired with the notes it
/// selects, so the caller never has to re-filter after the dialog closes.
/// </summary>
public sealed record ExportScope(string Label, Note[] Notes);

/// <summary>
/// What the export dialog hands back when the user confirms: which notes to
/// export, where to write them (a directory for multi-note, a file for single),
/// and the format options taken from the checkboxes.
/// </summary>
public sealed record ExportChoice(Note[] Notes, string Destination, ExportOptions Options);
