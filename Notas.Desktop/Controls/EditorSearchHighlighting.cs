/*
 * Paints background brushes behind search matches as the editor renders each line, with one match
 * marked as current. Update stores the match list and current index, and ColorizeLine clips every
 * match to the line being drawn and recolors only the overlapping span.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Notas.Core;

namespace Notas.Desktop.Controls;

public sealed class EditorSearchHighlighting : DocumentColorizingTransformer
{
    public IReadOnlyList<TextMatch> Matches { get; private set; } = Array.Empty<TextMatch>();
    public int CurrentIndex { get; private set; } = -1;
    public IBrush Background { get; set; } = Brushes.Transparent;
    public IBrush CurrentBackground { get; set; } = Brushes.Transparent;

    public void Update(IReadOnlyList<TextMatch> matches, int currentIndex)
    {
        Matches = matches;
        // An index outside the list becomes -1, so no match gets CurrentBackground; with 3
        // matches, index 3 gives -1.
        CurrentIndex = currentIndex >= 0 && currentIndex < matches.Count ? currentIndex : -1;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        for (var i = 0; i < Matches.Count; i++)
        {
            var match = Matches[i];
            // Clips the match to this line: a line at offsets 10–20 and a match at Start 18,
            // Length 5 colors 18–20, and the rest is colored when the next line is drawn. Matches
            // on other lines, and zero-length ones, give end <= start and are skipped.
            var start = Math.Max(line.Offset, match.Start);
            var end = Math.Min(line.EndOffset, match.Start + match.Length);
            if (end <= start) continue;
            var brush = i == CurrentIndex ? CurrentBackground : Background;
            ChangeLinePart(start, end, element => element.TextRunProperties.SetBackgroundBrush(brush));
        }
    }
}
