/*
 * Drives a headless MainWindow with real key presses, clicks and text input, and checks the
 * results in the editor, the view model and the saved store. The cases cover creating from a
 * template, delayed saving, drafts kept after a failed save and recovered at start, list and
 * indent keys, find in edit and read modes, and saving on close. Each test opens its own
 * DesktopHarness, and await using closes and deletes it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public class EditingTests
{
    /// <summary>
    /// Reads the note back from the store rather than from the view model, so assertions see what
    /// was actually persisted.
    /// </summary>
    static async Task<Note> Saved(DesktopHarness app, string id) => (await app.Model.Store.GetNotesAsync()).Single(x => x.Id == id);

    static void TypeAtEnd(MainWindow window, string text)
    {
        window.Editor.TextArea.Focus();
        // Focus sends the key input to the text area, and the caret at the end makes the typed
        // text append.
        window.Editor.CaretOffset = window.Editor.Document.TextLength;
        window.KeyTextInput(text);
    }

    [AvaloniaFact]
    public async Task NoteFromTemplateIsSavedListedAndOpenForEditing()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        // Clicking the button opens its context menu; the template item is found by its automation
        // name.
        window.TemplatesButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.TemplatesButton.ContextMenu!.Items.OfType<MenuItem>().Single(x => AutomationProperties.GetName(x) == "Reunião")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Creation is asynchronous, so the test waits until the new note is current before reading
        // it back.
        await DesktopHarness.Until(() => app.Model.Current?.Title.StartsWith("Reunião · ") == true);
        var saved = await Saved(app, app.Model.Current!.Id);
        Assert.Contains("## Pauta", saved.Markdown);
        Assert.Equal(saved.Markdown, window.Editor.Text);
        Assert.Equal(saved.Title, window.TitleInput.Text);
        Assert.Contains(app.Model.Rows, row => row.Note?.Id == saved.Id);
        // A note made from a template opens in edit mode, with the editor shown and the preview
        // hidden.
        Assert.True(window.Editor.IsVisible && !window.PreviewScroll.IsVisible);
    }

    [AvaloniaFact]
    public async Task TypedTextAndTitleAreSavedAfterThePause()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var note = app.Model.Current!;
        TypeAtEnd(window, " mais texto");
        window.TitleInput.Text = "Título novo";
        // Saving waits for a pause: the status changes at once, but the store still holds the old
        // text.
        Assert.Equal("Salvando…", app.Model.SaveStatus);
        window.UpdateLayout();
        var status = (TextBlock)window.SaveStatusButton.Presenter!.Child!;
        // The "Salvando…" text must fit inside its button without being cut.
        Assert.True(status.TextLayout.Width <= status.Bounds.Width);
        Assert.Equal(note.Markdown, (await Saved(app, note.Id)).Markdown);
        await DesktopHarness.Until(() => app.Model.SaveStatus == "Salvo");
        var saved = await Saved(app, note.Id);
        Assert.Equal((note.Markdown + " mais texto", "Título novo"), (saved.Markdown, saved.Title));
        // Saving also moves UpdatedAt forward and updates the title in the list's copy of the
        // note.
        Assert.True(saved.UpdatedAt > note.UpdatedAt);
        Assert.Equal("Título novo", app.Model.Notes.Single(x => x.Id == note.Id).Title);
    }

    [AvaloniaFact]
    public async Task FailedSaveKeepsADraftUntilTheTextIsSaved()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var id = app.Model.Current!.Id;
        var draft = new RecoveryJournal(app.Library).PathFor(id);
        var database = Path.Combine(app.Library, "notas.db");
        // A directory put in place of the database file makes the next save fail.
        File.Move(database, database + ".fora");
        Directory.CreateDirectory(database);
        TypeAtEnd(app.Window, " rascunho");
        // A failed flush returns false, shows the retry status and leaves the typed text in the
        // note's draft file.
        Assert.False(await app.Model.FlushLatestAsync());
        Assert.Equal("Não salvo — tentando novamente", app.Model.SaveStatus);
        Assert.EndsWith(" rascunho", System.Text.Json.JsonSerializer.Deserialize<Note>(await File.ReadAllTextAsync(draft))!.Markdown);
        Directory.Delete(database);
        File.Move(database + ".fora", database);
        // Once the database is back, the flush succeeds, the draft is deleted and the store has
        // the text.
        Assert.True(await app.Model.FlushLatestAsync());
        Assert.False(File.Exists(draft));
        Assert.EndsWith(" rascunho", (await Saved(app, id)).Markdown);
    }

    [AvaloniaFact]
    public async Task DraftsLeftByACrashAreRecoveredAtStartUnlessOlderThanTheNote()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var notes = await app.Model.Store.GetNotesAsync();
        // The first window is closed before drafts are written, as if the app had crashed with
        // them on disk.
        await DesktopHarness.CloseAsync(app.Window);
        var journal = new RecoveryJournal(app.Library);
        // The first draft is one minute newer than the saved note; the second is one minute older.
        await journal.WriteAsync(notes[0] with { Markdown = "texto do rascunho", UpdatedAt = notes[0].UpdatedAt.AddMinutes(1) });
        await journal.WriteAsync(notes[1] with { Markdown = "rascunho antigo", UpdatedAt = notes[1].UpdatedAt.AddMinutes(-1) });
        var window = await App.OpenAsync(app.Library, app.Settings);
        window.Show();
        await window.Starting;
        var recovered = await ((MainViewModel)window.DataContext!).Store.GetNotesAsync();
        await DesktopHarness.CloseAsync(window);
        // Only the newer draft is applied and deleted; the older one is ignored and stays on disk.
        Assert.Equal("texto do rascunho", recovered.Single(x => x.Id == notes[0].Id).Markdown);
        Assert.Equal(notes[1].Markdown, recovered.Single(x => x.Id == notes[1].Id).Markdown);
        Assert.False(File.Exists(journal.PathFor(notes[0].Id)));
        Assert.True(File.Exists(journal.PathFor(notes[1].Id)));
    }

    [AvaloniaFact]
    public async Task EnterContinuesAListTabIndentsItAndCtrlShortcutsReachTheWindow()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        window.Editor.Text = "";
        TypeAtEnd(window, "- um");
        // Enter after "- um" continues the list, Tab indents the new item by four spaces, and
        // Shift+Tab undoes that.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("- um\n- ", window.Editor.Text);
        window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.None);
        Assert.Equal("- um\n    - ", window.Editor.Text);
        window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.Shift);
        window.KeyTextInput("dois");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The second Enter lands on the empty "- " item, which ends the list and leaves only a
        // newline.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // An empty item ends the list.
        Assert.Equal("- um\n- dois\n", window.Editor.Text);
        // Ctrl+I and Ctrl+D are the window's, not the editor's own bindings.
        window.KeyPressQwerty(PhysicalKey.I, RawInputModifiers.Control);
        Assert.Equal("- um\n- dois\n*texto*", window.Editor.Text);
        var favorite = app.Model.Current!.Favorite;
        // Ctrl+D toggles the note's favourite flag and leaves the text untouched.
        window.KeyPressQwerty(PhysicalKey.D, RawInputModifiers.Control);
        await DesktopHarness.Until(() => app.Model.Current!.Favorite != favorite);
        Assert.Equal("- um\n- dois\n*texto*", window.Editor.Text);
    }

    [AvaloniaFact]
    public async Task FindCountsMatchesInTheEditorAndInTheReader()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        // "caminhar" appears four times in the raw text: plain, bold, as link text and as inline
        // code.
        window.Editor.Text = "caminhar **caminhar**\n\n[caminhar](https://exemplo.org) e `caminhar`";
        window.Editor.TextArea.Focus();
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Assert.True(window.FindPanel.IsVisible);
        window.FindInput.Text = "caminhar";
        Assert.Equal("4 resultados", window.FindCount.Text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Two Enters move to the second match, which starts after "caminhar **", at 8 + 1 + 2 =
        // 11, with length 8.
        Assert.Equal("2 de 4", window.FindCount.Text);
        Assert.Equal((11, 8), (window.Editor.SelectionStart, window.Editor.SelectionLength));
        window.FindInput.Text = "caminhar caminhar";
        // In the raw text the "**" marks sit between the two words, so the phrase finds nothing in
        // the editor.
        Assert.Equal("Nenhum resultado", window.FindCount.Text);
        // The reader searches the rendered text, where the bold marks are gone.
        window.KeyPressQwerty(PhysicalKey.Digit3, RawInputModifiers.Control);
        Assert.Equal("1 resultado", window.FindCount.Text);
        window.FindInput.Text = "caminhar";
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // In the reader, Enter on the single word selects the first of its four matches.
        Assert.Equal("1 de 4", window.FindCount.Text);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(window.FindPanel.IsVisible);
        // Escape hides the find bar and clears its count.
        Assert.Equal("", window.FindCount.Text);
        // With the bar open in edit mode, another note brings its own matches.
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Assert.Equal("4 resultados", window.FindCount.Text);
        window.NoteBrowser.NoteList.SelectedItem = app.Model.Rows.Single(x => x.Note?.Id == "compras");
        await DesktopHarness.Until(() => app.Model.Current?.Id == "compras");
        // Switching notes with the bar open recounts the matches against the new note's text.
        Assert.Equal("Nenhum resultado", window.FindCount.Text);
        // Enter with no matches has no assertion; the test fails only if it throws.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
    }

    [AvaloniaFact]
    public async Task ClosingSavesTheTextTypedJustBefore()
    {
        // Closing must save text typed just before, even though the save pause has not yet run
        // out.
        await using var app = await DesktopHarness.OpenAsync();
        var note = app.Model.Current!;
        TypeAtEnd(app.Window, " antes de fechar");
        await DesktopHarness.CloseAsync(app.Window);
        Assert.Equal(note.Markdown + " antes de fechar", (await Saved(app, note.Id)).Markdown);
    }
}
