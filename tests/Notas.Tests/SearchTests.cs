/*
 * Tests full-text search in the search panel, the find bar filled when a result opens, and the
 * command palette. Each test opens the panel or palette by keyboard, types into the focused field
 * and waits with DesktopHarness.Until for results or model changes. Ids returns the result ids
 * sorted, so the checks don't depend on result ranking.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Notas.Desktop.Controls;
using Xunit;

namespace Notas.Tests;

public class SearchTests
{
    static string[] Ids(SearchView panel) => panel.Model.Results.Select(x => x.Note.Id).Order().ToArray();

    [AvaloniaFact]
    public async Task SearchFindsByTitleAndBodyIgnoringAccentsAndTheFiltersNarrowIt()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var panel = window.SearchPanel;
        // TitleInput is focused first so that closing the panel can be checked to return focus
        // there.
        window.TitleInput.Focus();
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        await DesktopHarness.Until(() => panel.IsVisible);
        await DesktopHarness.Until(() => panel.QueryInput.IsFocused);
        // Text goes to the window and reaches whichever input has focus, here the panel's query
        // box.
        window.KeyTextInput("horta");
        // "Projeto Horta" and "app da horta" are in titles, "horta comunitária" in a body.
        await DesktopHarness.Until(() => Ids(panel).SequenceEqual(["ideias", "reuniao", "semana"]));
        // The unaccented query still finds the accented word in a body.
        panel.Model.Query = "comunitaria";
        await DesktopHarness.Until(() => Ids(panel).SequenceEqual(["ideias", "semana"]));
        // Query goes back to "horta" before the folder filter, so the folder narrows the same
        // three results.
        panel.Model.Query = "horta";
        // A folder takes in its subfolders: Trabalho holds Reuniões and Projeto Horta.
        panel.Model.FolderId = "trabalho";
        await DesktopHarness.Until(() => Ids(panel).SequenceEqual(["ideias", "reuniao"]));
        panel.Model.FolderId = "horta";
        await DesktopHarness.Until(() => Ids(panel).SequenceEqual(["ideias"]));
        // The folder filter is cleared before the tag filter, so the tag alone narrows the query.
        panel.Model.FolderId = null;
        panel.Model.Tag = "planejamento";
        await DesktopHarness.Until(() => Ids(panel).SequenceEqual(["semana"]));
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(panel.IsVisible);
        Assert.True(window.TitleInput.IsFocused);
    }

    [AvaloniaFact]
    public async Task OpeningAResultOpensItsNoteInTheAllNotesList()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var panel = window.SearchPanel;
        // Starts in the trash so the test can show that opening a result switches the list to
        // "all".
        window.TrashButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await DesktopHarness.Until(() => app.Model.Trash);
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        await DesktopHarness.Until(() => panel.QueryInput.IsFocused);
        window.KeyTextInput("canteiros colheitas");
        // With two terms, ideias must become the selected result before Enter opens it.
        await DesktopHarness.Until(() => panel.Model.Selected?.Note.Id == "ideias");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await DesktopHarness.Until(() => app.Model.Current?.Id == "ideias");
        Assert.False(panel.IsVisible);
        Assert.Equal("all", app.Model.Context);
        Assert.Equal("Ideias para o app da horta", window.TitleInput.Text);
        // The find bar marks each of the query's terms, in the reader and in the editor, until its text is edited.
        Assert.Equal("canteiros colheitas", window.FindInput.Text);
        // Both query terms are marked, giving two matches. Ctrl+1 keeps the count, and editing
        // FindInput recounts against the new text.
        Assert.Equal("2 resultados", window.FindCount.Text);
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        Assert.Equal("2 resultados", window.FindCount.Text);
        window.FindInput.Text = "Mapa dos canteiros";
        Assert.Equal("1 resultado", window.FindCount.Text);
    }

    [AvaloniaFact]
    public async Task ThePaletteFiltersItsEntriesAndRunsTheChosenOne()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        // Opens the palette with Ctrl+K, waits for its focused Query box, types and returns the
        // window.
        async Task<CommandPaletteWindow> Open(string typed)
        {
            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
            CommandPaletteWindow? palette = null;
            await DesktopHarness.Until(() => (palette = window.OwnedWindows.OfType<CommandPaletteWindow>().SingleOrDefault()) is { Query.IsFocused: true });
            palette!.KeyTextInput(typed);
            return palette!;
        }

        var palette = await Open("lixe");
        var labels = palette.Results.Items.OfType<PaletteEntry>().Select(x => x.Label).ToArray();
        // "lixe" yields two entries in this order. ArrowDown moves to the second, "Lixeira", and
        // Enter opens the trash and closes the palette.
        Assert.Equal(["Mover para a lixeira", "Lixeira"], labels);
        palette.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        palette.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await DesktopHarness.Until(() => app.Model.Trash && window.OwnedWindows.Count == 0);
        Assert.Equal("Lixeira", app.Model.ListTitle);

        palette = await Open("horta");
        // For "horta" the folder entry comes before the notes. Enter on it opens folder horta with
        // ideias as the current note.
        Assert.Equal(["Pasta", "Nota", "Nota"], palette.Results.Items.OfType<PaletteEntry>().Select(x => x.Kind));
        palette.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await DesktopHarness.Until(() => app.Model.Context == "folder");
        Assert.Equal(("horta", "Projeto Horta"), (app.Model.ContextId, app.Model.ListTitle));
        Assert.Equal("ideias", app.Model.Current?.Id);

        palette = await Open("paraty");
        palette.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // A note entry opens its note in the "all" list.
        await DesktopHarness.Until(() => app.Model.Current?.Id == "paraty");
        Assert.Equal("all", app.Model.Context);
    }
}
