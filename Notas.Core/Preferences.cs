/*
 * Defines immutable data types: a settings record whose init-only properties carry their own
 * defaults, an identifier-and-name template pair, and a start-and-length pair kept as a value
 * type.
 */
using System.Text.Json;

namespace Notas.Core;

/// <summary>
/// Changes are made with `with` expressions, which copy the record and replace only the named
/// properties; equality compares each property, and for CollapsedFolders that means the array
/// reference, not its contents.
/// </summary>
public sealed record Preferences
{
    public string Theme { get; init; } = "Sistema";
    public double FontSize { get; init; } = 16;
    public string Font { get; init; } = "IBM Plex Sans";
    public bool WordWrap { get; init; } = true;
    public bool Highlight { get; init; } = true;
    public bool ReduceMotion { get; init; }
    public double InterfaceScale { get; init; } = 1;
    public bool TrayEnabled { get; init; } = true;
    public bool GlobalQuickNoteHotkey { get; init; }
    public bool AutomaticTrashCleanup { get; init; }
    public string? LibraryLocation { get; init; }
    public bool WeeklyBackup { get; init; }
    public DateTimeOffset? LastBackup { get; init; }
    public double Width { get; init; } = 1280;
    public double Height { get; init; } = 800;
    public double LibraryWidth { get; init; } = 236;
    public double ListWidth { get; init; } = 308;
    public double CardListWidth { get; init; } = 520;
    public double TextWidth { get; init; } = 720;
    public string EditorMode { get; init; } = "Editar";
    public int ProofNumber { get; init; }
    /// <summary>
    /// Starts as the shared empty array rather than null, so callers can enumerate it without a
    /// null check.
    /// </summary>
    public string[] CollapsedFolders { get; init; } = Array.Empty<string>();
}

public sealed record NoteTemplate(string Id, string Name);

/// <summary>
/// As a readonly record struct it is copied by value and compares equal when both fields match.
/// </summary>
public readonly record struct TextMatch(int Start, int Length);
