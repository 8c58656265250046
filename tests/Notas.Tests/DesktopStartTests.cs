/*
 * Opens the app headless on a fresh temporary library and checks its start-up state. The note list
 * must match the store's notes, the first note must be loaded into the title box and the editor,
 * and a frame must render.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Xunit;

namespace Notas.Tests;

public class DesktopStartTests
{
    [AvaloniaFact]
    public async Task StartListsTheDemoNotesAndOpensTheFirst()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var demo = (await app.Model.Store.GetNotesAsync()).Select(x => x.Title).Order().ToArray();
        var list = window.GetLogicalDescendants().OfType<NoteListPane>().Single().NoteList;
        var rows = list.Items.OfType<NoteListRow>().ToArray();
        Assert.NotEmpty(demo);
        Assert.Equal(demo, rows.Where(x => x.IsNote).Select(x => x.Note.Title).Order());
        Assert.Equal("Fixadas", rows[0].Heading);
        var first = rows.First(x => x.IsNote).Note;
        Assert.Equal(first.Title, window.TitleInput.Text);
        Assert.Equal(first.Markdown, window.Editor.Text);
        // rows[0] is the "Fixadas" heading, so the first note row, which is selected at start, is
        // rows[1].
        Assert.Same(rows[1], list.SelectedItem);
        // Rendering lays out every text with the embedded fonts; a missing font would throw here.
        Assert.NotNull(window.CaptureRenderedFrame());
    }
}
