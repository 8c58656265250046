/*
 * Carries an import choice as an immutable positional record with value-based equality, made of a
 * parent id that may be null and a flag for copying attachments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using Avalonia.Input;
using Avalonia.Input.Platform;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Utils;
using HighlightingDefinition = AvaloniaEdit.Highlighting.IHighlightingDefinition;

namespace Notas.Desktop.Controls;

/// <summary>
/// No validation happens here, so any string, null included, is stored as ParentId unchanged.
/// </summary>
public sealed record ImportFolderChoice(
    string? ParentId,
    bool CopyAttachments);
