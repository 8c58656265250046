/*
 * Checks the pure Notas.Core helpers with literal inputs and exact expected outputs, with no UI or
 * files involved. The helpers covered are Markdown edits that return new text and selection
 * offsets, accent-folding search and snippets, note templates, drag payloads,
 * Markdown-to-plain-text conversion and the display labels of Note.
 */
using Notas.Core;
using Xunit;

namespace Notas.Tests;

public class CoreTests
{
    [Fact]
    public void WrapSelectsTheWrappedTextOrThePlaceholder()
    {
        // Selection (2,1) covers "b"; the wrapped result keeps it selected at (4,1), shifted by
        // the two-character opening marker.
        Assert.Equal(("a **b** c", 4, 1), MarkdownOperations.Wrap("a b c", 2, 1, "**", "**", "texto"));
        // An empty selection at offset 1 inserts the placeholder, which ends up selected: it
        // starts at 1 + 1 marker character = 2 and has length 5.
        Assert.Equal(("a*texto*b", 2, 5), MarkdownOperations.Wrap("ab", 1, 0, "*", "*", "texto"));
    }

    [Fact]
    public void ToggleLinePrefixRemovesOnlyWhenEveryLineHasIt()
    {
        // Selection (0,3) ends on the newline after "b", so only the first two lines get the
        // prefix and "c" is left alone.
        Assert.Equal("- a\n- b\nc", MarkdownOperations.ToggleLinePrefix("a\nb\nc", 0, 3, "- "));
        Assert.Equal("a\nb", MarkdownOperations.ToggleLinePrefix("- a\n- b", 0, 7, "- "));
        // If any selected line lacks the prefix, every line gets it, so the line already marked
        // becomes "- - a".
        Assert.Equal("- - a\n- b", MarkdownOperations.ToggleLinePrefix("- a\nb", 0, 5, "- "));
    }

    [Fact]
    public void ContinueListFollowsMarkersTasksAndFences()
    {
        // The result is (offset, length to replace, text to insert): at the end of "- item"
        // nothing is replaced and a newline plus the same marker is inserted.
        Assert.Equal((6, 0, "\n- "), MarkdownOperations.ContinueList("- item", 6));
        Assert.Equal((4, 0, "\n10. "), MarkdownOperations.ContinueList("9. x", 4));
        // Offset 16 is the end of the text; the continuation reuses the CRLF and the indent, and a
        // checked task continues as an unchecked one.
        Assert.Equal((16, 0, "\r\n  - [ ] "), MarkdownOperations.ContinueList("a\r\n  - [x] feito", 16));
        // An empty item ends the list, keeping only its indent.
        Assert.Equal((2, 4, "  "), MarkdownOperations.ContinueList("a\n  - ", 6));
        // A list item inside an open ``` fence is not continued; once the fence is closed (next
        // line), it is.
        Assert.Null(MarkdownOperations.ContinueList("```\n- a", 7));
        Assert.NotNull(MarkdownOperations.ContinueList("```\nx\n```\n- a", 13));
        // A caret at offset 1, inside the marker and not at the end of the line, gives null.
        Assert.Null(MarkdownOperations.ContinueList("- item", 1));
    }

    [Fact]
    public void IndentLinesShiftsTheSelectionWithTheLines()
    {
        // Both lines get four spaces, so the selection start moves 0→4 and its length grows 3→7 by
        // the second line's indent.
        Assert.Equal(("    a\n    b", 4, 7), MarkdownOperations.IndentLines("a\nb", 0, 3, false));
        // A caret two spaces into the indent moves back to the line start only.
        Assert.Equal(("x\na", 2, 0), MarkdownOperations.IndentLines("x\n    a", 4, 0, true));
    }

    [Fact]
    public void SearchTextFoldsAccentsAndCaseAndMatchesWordStarts()
    {
        // Case and accents are folded, so "Café" and "CAFÉ" both match "cafe" at 0 and 9, each
        // with length 4.
        Assert.Equal([new TextMatch(0, 4), new TextMatch(9, 4)], SearchText.FindTerms("Café com CAFÉ", "cafe"));
        // FindTerms only matches at word starts, so "recafe" is skipped; Find (next line) matches
        // inside the word at 2.
        Assert.Equal([new TextMatch(7, 4)], SearchText.FindTerms("recafe cafe", "cafe"));
        Assert.Equal([new TextMatch(2, 4)], SearchText.Find("recafe", "CAFÉ"));
        // Overlapping hits of two terms merge into one range.
        Assert.Equal([new TextMatch(0, 4)], SearchText.FindTerms("abcdef", "abc abcd"));
        // The match sits 100 characters in, with 300 more after it, so a 60-wide snippet is cut on
        // both sides and marked with "… ".
        var snippet = SearchText.Snippet(new string('x', 100) + " horta " + new string('y', 300), "horta", 60);
        Assert.StartsWith("… ", snippet);
        Assert.EndsWith(" …", snippet);
        Assert.Contains("horta", snippet);
    }

    [Fact]
    public void TemplatesCreateKnownIdsAndRefuseOthers()
    {
        // A fixed instant makes template output repeatable; the title below uses its local date,
        // so the check holds in any time zone.
        var now = new DateTimeOffset(2025, 7, 3, 12, 0, 0, TimeSpan.Zero);
        Assert.All(NoteTemplates.All, template => Assert.NotEmpty(NoteTemplates.Create(template.Id, now).Content));
        Assert.Equal("Reunião · " + now.LocalDateTime.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), NoteTemplates.Create("meeting", now).Title);
        // An unknown template id throws instead of falling back to a default.
        Assert.Throws<ArgumentOutOfRangeException>(() => NoteTemplates.Create("outro", now));
    }

    [Fact]
    public void LibraryDragRoundTripsAndIgnoresPlainText()
    {
        var drag = LibraryDrag.Parse(new LibraryDrag("note", ["a", "b"]).Serialize());
        Assert.Equal("note", drag!.Kind);
        Assert.Equal(["a", "b"], drag.Ids);
        // Text that is not a serialized drag payload, and null, both parse to null.
        Assert.Null(LibraryDrag.Parse("texto comum"));
        Assert.Null(LibraryDrag.Parse(null));
    }

    [Fact]
    public void PlainTextStripsMarkdownSyntax()
    {
        // Heading marks, the task box, bold marks, the link target and the fence lines are all
        // dropped, leaving only the words.
        Assert.Equal("Título\nfeito com link\ncódigo", MarkdownText.PlainText("# Título\n- [x] **feito** com [link](https://a)\n```\ncódigo\n```"));
    }

    [Fact]
    public void NoteLabelsDescribeTheNote()
    {
        var now = DateTimeOffset.Now;
        // A blank title gives "Sem título"; the tags are shown as "#x #y".
        var note = new Note("n", " ", "## Olá\n" + new string('a', 200), null, now, now, false, false, null, ["x", "y"]);
        Assert.Equal("Sem título", note.DisplayTitle);
        Assert.Equal("#x #y", note.TagLabel);
        // A note updated today lists its time; one updated yesterday lists "ontem".
        Assert.Equal(now.ToString("HH:mm"), note.ListDateLabel);
        Assert.StartsWith("hoje às ", note.UpdatedLabel);
        Assert.Equal("ontem", (note with { UpdatedAt = now.AddDays(-1) }).ListDateLabel);
        // The preview drops the "## " heading mark and the line break, and is 161 characters long
        // although the body is longer.
        Assert.StartsWith("Olá a", note.Preview);
        Assert.Equal(161, note.Preview.Length);
    }
}
