/*
 * Exercises the note list and the chrome around it through DesktopHarness: moving notes to the
 * trash and undoing it, the read-only trash view with emptying, pinning, text and tag filters, and
 * sort order. The last test is a plain unit test of TrashPresentation's wording with a fixed
 * clock. UI waits poll with DesktopHarness.Until rather than a fixed settle loop. Named finds a
 * control by name in the logical tree, Click raises ClickEvent on a button, and Titles snapshots
 * the model's note titles in list order.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Xunit;

namespace Notas.Tests;

public class NoteListTests
{
    /// <summary>
    /// Single throws when no control or more than one control under root has that name and type.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control => root.GetLogicalDescendants().OfType<T>().Single(x => x.Name == name);

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static string[] Titles(MainViewModel model) => model.Notes.Select(x => x.Title).ToArray();

    [AvaloniaFact]
    public async Task DeleteTrashesTheSelectedNotesAndUndoBringsThemBack()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var list = app.Window.NoteBrowser.NoteList;
        var count = app.Model.Notes.Count;
        // Rows 0 and 3 are the "Fixadas" and "Notas" headings.
        var picked = new[] { 4, 5 }.Select(i => ((NoteListRow)list.Items[i]!).Note.Id).ToArray();
        // Clearing first leaves exactly rows 4 and 5 selected.
        list.Selection.Clear();
        list.Selection.Select(4);
        list.Selection.Select(5);
        // F6 goes from the editor to the library, then to the list's selected row.
        app.Window.Editor.TextArea.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.F6, RawInputModifiers.None);
        app.Window.KeyPressQwerty(PhysicalKey.F6, RawInputModifiers.None);
        // Focus lands on the container of the first selected row.
        Assert.True(list.ContainerFromIndex(4)!.IsFocused);
        app.Window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        // Delete removes both selected notes. GetNotesAsync(true) then returns exactly those two,
        // compared after sorting so order doesn't matter.
        await DesktopHarness.Until(() => app.Model.Notes.Count == count - 2);
        Assert.Equal(picked.Order(), (await app.Model.Store.GetNotesAsync(true)).Select(x => x.Id).Order());
        Assert.True(app.Window.ToastUndo.IsVisible);
        Click(app.Window.ToastUndo);
        await DesktopHarness.Until(() => app.Model.Notes.Count == count);
        // After undo, GetNotesAsync(true) is empty again, and the toast with its undo button is
        // hidden.
        Assert.Empty(await app.Model.Store.GetNotesAsync(true));
        Assert.False(app.Window.ToastUndo.IsVisible);
    }

    [AvaloniaFact]
    public async Task TrashListsOnlyTrashedNotesReadOnlyAndEmptyingDeletesThem()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var trashed = app.Model.Notes[2];
        // The note is trashed through the store, not the UI. Opening the trash has to read it back
        // and make it Current.
        await app.Model.Store.TrashAsync(trashed.Id);
        Click(app.Window.TrashButton);
        await DesktopHarness.Until(() => app.Model.Trash && app.Model.Current?.Id == trashed.Id);
        Assert.Equal([trashed.Id], app.Model.Notes.Select(x => x.Id));
        Assert.Contains("active", app.Window.TrashButton.Classes);
        Assert.DoesNotContain("active", app.Window.AllButton.Classes);
        // In the trash, the editor is read-only and the notice describes the note's deletion age.
        Assert.True(app.Window.Editor.IsReadOnly);
        Assert.True(app.Window.TrashNotice.IsVisible);
        Assert.StartsWith("Excluída hoje", app.Window.TrashDescription.Text);

        Click(Named<Button>(app.Window.NoteBrowser, "EmptyTrashButton"));
        await DesktopHarness.Until(() => app.Window.OwnedWindows.OfType<AppDialogWindow>().Any());
        var dialog = app.Window.OwnedWindows.OfType<AppDialogWindow>().Single();
        // The destructive action runs only after its confirmation button in the dialog is clicked.
        Click(dialog.Actions.Children.OfType<Button>().Single(x => Equals(x.Content, "Esvaziar lixeira")));
        await DesktopHarness.Until(() => app.Model.Notes.Count == 0 && app.Model.Current is null);
        Assert.Empty(await app.Model.Store.GetNotesAsync(true));
        // Emptying removes the note for good, so it is missing from both the trashed and the
        // regular notes.
        Assert.DoesNotContain(await app.Model.Store.GetNotesAsync(), x => x.Id == trashed.Id);
        Assert.True(Named<StackPanel>(app.Window.NoteBrowser, "Empty").IsVisible);
        Assert.Equal("A lixeira está vazia", Named<TextBlock>(app.Window.NoteBrowser, "EmptyHeading").Text);
    }

    [AvaloniaFact]
    public async Task PinningPutsTheOpenNoteUnderFixadasKeepingItsTime()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var list = app.Window.NoteBrowser.NoteList;
        // Uses the last unpinned note so that it starts below the "Notas" heading. Ctrl+Shift+P
        // then pins the open note.
        var note = app.Model.Notes.Last(x => !x.Pinned);
        list.SelectedItem = app.Model.Rows.Single(x => x.Note?.Id == note.Id);
        await DesktopHarness.Until(() => app.Model.Current?.Id == note.Id);
        app.Window.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control | RawInputModifiers.Shift);
        await DesktopHarness.Until(() => app.Model.Current?.Pinned == true);
        var rows = app.Model.Rows.ToList();
        Assert.Equal("Fixadas", rows[0].Heading);
        // A pinned note must sit before the "Notas" heading, inside the "Fixadas" section that
        // leads the rows.
        Assert.True(rows.FindIndex(x => x.Note?.Id == note.Id) < rows.FindIndex(x => x.Heading == "Notas"));
        var saved = (await app.Model.Store.GetNotesAsync()).Single(x => x.Id == note.Id);
        // Pinning leaves UpdatedAt unchanged in the store, so the note keeps its place by time.
        Assert.Equal(note.UpdatedAt, saved.UpdatedAt);
        Assert.Contains("active-icon", app.Window.PinButton.Classes);
    }

    [AvaloniaFact]
    public async Task FilterAndTagFilterNarrowTheListAndTheEmptyStateSaysSo()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var model = app.Model;
        var filter = Named<TextBox>(app.Window.NoteBrowser, "ListFilterInput");
        filter.Text = "horta";
        // The text filter applies asynchronously. The wait only checks that the list shrank below
        // 8 notes.
        await DesktopHarness.Until(() => model.Notes.Count < 8);
        Assert.NotEmpty(model.Notes);
        // Matching ignores case over the title and the Markdown body together.
        Assert.All(model.Notes, x => Assert.Contains("horta", (x.Title + x.Markdown).ToLowerInvariant()));
        Assert.Equal(model.Notes.Count + " notas", model.CountLabel);

        filter.Text = "";
        // The tag filter is set on the model and applied synchronously with ApplyFilter, so no
        // wait is needed.
        model.TagFilter = "compras";
        model.ApplyFilter();
        Assert.Equal(["Lista de compras"], Titles(model));
        filter.Text = "horta";
        // Text filter and tag filter combine. "horta" within tag compras matches nothing, which
        // brings up the filter's empty state.
        await DesktopHarness.Until(() => model.Notes.Count == 0);
        Assert.True(Named<StackPanel>(app.Window.NoteBrowser, "Empty").IsVisible);
        Assert.Equal("Nenhuma nota encontrada", Named<TextBlock>(app.Window.NoteBrowser, "EmptyHeading").Text);
        Assert.Equal("Limpar filtro", Named<Button>(app.Window.NoteBrowser, "EmptyAction").Content);
    }

    [AvaloniaFact]
    public async Task ASortOrderChangesTheListOrderWithinThePinnedAndOtherNotes()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var model = app.Model;
        var byTime = Titles(model);
        model.SortOrder = "title";
        model.ApplyFilter();
        var pinned = model.Notes.Where(x => x.Pinned).Select(x => x.Title);
        var others = model.Notes.Where(x => !x.Pinned).Select(x => x.Title);
        // Sorting by title orders pinned titles first and then the others, each group by current
        // culture ignoring case.
        Assert.Equal(pinned.Order(StringComparer.CurrentCultureIgnoreCase).Concat(others.Order(StringComparer.CurrentCultureIgnoreCase)), Titles(model));
        Assert.NotEqual(byTime, Titles(model));
        model.SortOrder = "updated";
        model.ApplyFilter();
        // Switching back to "updated" restores the original order, so the default list is sorted
        // by time.
        Assert.Equal(byTime, Titles(model));
    }

    [Fact]
    public void TrashPresentationTellsTheAgeAndTheCleanup()
    {
        // A fixed clock makes the day counts deterministic.
        var now = new DateTimeOffset(2026, 5, 20, 12, 0, 0, TimeSpan.Zero);
        // Deleted builds a note whose ninth argument is now minus the given days, in folder "b".
        Note Deleted(double days) => new("n", "T", "", "b", now, now, false, false, now.AddDays(-days), null);
        // Folder b (Horta) has parent a (Trabalho), so the description shows the path "Trabalho ›
        // Horta".
        Folder[] folders = [new("a", "Trabalho", null), new("b", "Horta", "a")];
        Assert.Equal("Excluída hoje", TrashPresentation.Age(Deleted(0), now));
        Assert.Equal("Excluída ontem", TrashPresentation.Age(Deleted(1), now));
        Assert.Equal("Excluída há 12 dias", TrashPresentation.Age(Deleted(12), now));
        // A deletion time in the future (−3 days) is reported the same as today.
        Assert.Equal("Excluída hoje", TrashPresentation.Age(Deleted(-3), now));
        Assert.Equal("Excluída há 12 dias · de Trabalho › Horta. Restaure para editar. Limpeza automática desativada.",
            TrashPresentation.Description(Deleted(12), folders, false, now));
        // With cleanup on, 12 days deleted leaves 30 − 12 = 18 days.
        Assert.EndsWith("Limpeza na inicialização após completar 30 dias (18 dia(s) restantes).", TrashPresentation.Description(Deleted(12), folders, true, now));
        // At 31 days the 30-day limit has passed, so the note goes at the next startup. With no
        // folders, the path reads "Sem pasta".
        Assert.EndsWith("Será excluída definitivamente na próxima inicialização.", TrashPresentation.Description(Deleted(31), [], true, now));
        Assert.Contains("de Sem pasta.", TrashPresentation.Description(Deleted(31), [], true, now));
    }
}
