using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Notas.Desktop.Controls;

/// <summary>Colours Markdown syntax in the editor (issue #6).</summary>
public sealed class MarkdownHighlighting : DocumentColorizingTransformer // pending #6
{
    protected override void ColorizeLine(DocumentLine line) { }
}

public enum MarkdownStyle { } // pending #6
