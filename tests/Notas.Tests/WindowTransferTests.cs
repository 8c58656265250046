/*
 * Drives the desktop MainWindow on the Avalonia headless platform through attaching, drag and
 * drop, removing attachments, importing and exporting, and checks both the window and the store
 * behind it. DesktopHarness.OpenAsync supplies the window, its model, a scratch folder and the
 * library folder, and is disposed at the end of each test. Answer acts as the user in dialogs:
 * round after round it clicks a dialog button whose content matches one of the given labels, runs
 * queued UI jobs and waits, until a condition holds or 500 rounds have passed. Click and Tool
 * raise button clicks directly and find buttons by their automation name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop;
using Notas.Desktop.Controls;
using Xunit;

namespace Notas.Tests;

public class WindowTransferTests
{
    /// <summary>Waits until done, clicking any of the given actions in the window's dialogs as a user would.</summary>
    static async Task Answer(Window owner, Func<bool> done, params string[] actions)
    {
        // 500 rounds with a 20 ms delay each give roughly ten seconds before the final assertion
        // fails the test.
        for (var i = 0; i < 500 && !done(); i++)
        {
            // Only the first matching button across all owned AppDialogWindow dialogs is clicked
            // per round, so a chain of dialogs is answered one step at a time.
            owner.OwnedWindows.OfType<AppDialogWindow>().SelectMany(x => x.Actions.Children.OfType<Button>())
                .FirstOrDefault(x => actions.Contains(x.Content))?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // RunJobs processes queued UI work, including whatever the click started, before the
            // condition is checked again.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    static async Task Answer(Window owner, Task task, params string[] actions)
    {
        // Waits for the task while answering its dialogs, then awaits it so that any exception it
        // threw surfaces in the test.
        await Answer(owner, () => task.IsCompleted, actions);
        await task;
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the first button in the logical tree whose AutomationProperties name matches.
    /// </summary>
    static Button Tool(MainWindow window, string name) =>
        window.GetLogicalDescendants().OfType<Button>().First(x => AutomationProperties.GetName(x) == name);

    [AvaloniaFact]
    public async Task AttachingFilesListsThemAndLinksThemAtTheCaret()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var note = app.Model.Current!;
        var picture = Path.Combine(app.Root, "foto.png");
        // Writes bytes decoded from a base64 literal; later, read mode is expected to show one
        // Image.
        File.WriteAllBytes(picture, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        var text = Path.Combine(app.Root, "lista [v2].txt");
        File.WriteAllText(text, "itens");
        // With the caret at offset 0 both links go in at the start, each on its own line: an image
        // link for foto.png and a plain link for the text file, with the square brackets in its
        // name escaped.
        window.Editor.CaretOffset = 0;
        await window.AttachPathsAsync([picture, text]);
        var stored = (await app.Model.Store.GetAttachmentsAsync(note.Id)).ToDictionary(x => x.Name, x => x.StoredName);
        Assert.StartsWith($"![foto.png](anexos/{note.Id}/{stored["foto.png"]})\n[lista \\[v2\\].txt](anexos/{note.Id}/{stored["lista [v2].txt"]})", window.Editor.Text);
        // The linked text is saved at once.
        Assert.Equal(window.Editor.Text, (await app.Model.Store.GetNotesAsync()).Single(x => x.Id == note.Id).Markdown);
        // The note's row in the list counts both attachments.
        Assert.Equal(2, app.Model.Rows.Single(x => x.Note?.Id == note.Id).AttachmentCount);
        Click(Tool(window, "Anexos desta nota"));
        // The attachments panel is filled asynchronously, so Answer waits until it holds two entry
        // rows.
        await Answer(window, () => window.AttachmentsList.Children.OfType<Grid>().Count() == 2);
        Click(window.ReadModeButton);
        Assert.Single(window.PreviewPanel.GetLogicalDescendants().OfType<Image>());
    }

    [AvaloniaFact]
    public async Task DraggingFilesOverTheEditorPreviewsThemAndDroppingAttachesThem()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        // Emptied so that the dropped link can be checked at the start of the text.
        window.Editor.Text = "";
        var file = Path.Combine(app.Root, "orçamento.txt");
        File.WriteAllText(file, "total");
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)))!));
        // A point 40,20 inside the editor, converted to window coordinates, where the raw drag
        // events are injected.
        var point = window.Editor.TranslatePoint(new Point(40, 20), window)!.Value;
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Copy, RawInputModifiers.None);
        // DragEnter and DragOver show a preview naming the file; the Drop hides it at once, and
        // the link appears only once attaching has finished.
        await Answer(window, () => window.DropPreview.IsVisible);
        Assert.StartsWith("Solte para anexar “orçamento.txt”", window.DropPreviewText.Text);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        Assert.False(window.DropPreview.IsVisible);
        await Answer(window, () => window.Editor.Text.StartsWith("[orçamento.txt](anexos/"));
    }

    [AvaloniaFact]
    public async Task RemovingIsRefusedWhileTheTextLinksTheFileAndWorksOnceTheLinkIsGone()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        var note = app.Model.Current!;
        var file = Path.Combine(app.Root, "ata.txt");
        File.WriteAllText(file, "ata");
        await window.AttachPathsAsync([file]);
        Click(Tool(window, "Anexos desta nota"));
        await Answer(window, () => window.AttachmentsList.Children.OfType<Grid>().Any());
        var remove = Tool(window, "Remover anexo ata.txt");
        // Confirming 'Excluir anexo' while the text still links the file keeps the attachment and
        // sets an error containing 'ainda é usado'.
        Click(remove);
        await Answer(window, () => app.Model.Error.Contains("ainda é usado"), "Excluir anexo");
        Assert.Single(await app.Model.Store.GetAttachmentsAsync(note.Id));
        // The first editor line is taken to be the inserted link, and replacing it with nothing
        // removes the reference.
        var link = window.Editor.Text.Split('\n')[0];
        window.Editor.Document.Replace(0, link.Length, "");
        Click(remove);
        // Confirming again now removes the record and the stored file, the list shows its empty
        // message and the error is cleared.
        await Answer(window, () => window.AttachmentsList.Children.OfType<TextBlock>().Any(x => x.Text!.StartsWith("Nenhum anexo")), "Excluir anexo");
        Assert.Empty(await app.Model.Store.GetAttachmentsAsync(note.Id));
        Assert.Empty(Directory.GetFiles(Path.Combine(app.Library, "anexos", note.Id)));
        Assert.Equal("", app.Model.Error);
    }

    [AvaloniaFact]
    public async Task ImportingTwoMarkdownFilesAddsThemAndReports()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var count = app.Model.Notes.Count;
        var alfa = Path.Combine(app.Root, "alfa.md");
        var beta = Path.Combine(app.Root, "beta.markdown");
        File.WriteAllText(alfa, "# Alfa\n\nPrimeiro.");
        File.WriteAllText(beta, "# Beta\n\nSegundo.");
        // Answers the import confirmation and then the report; both the .md and the .markdown file
        // are imported.
        await Answer(app.Window, app.Window.ImportFilesAsync([alfa, beta]), "Importar 2 arquivos", "Concluir");
        Assert.Equal(count + 2, app.Model.Notes.Count);
        Assert.Contains(app.Model.Notes, x => x.Title == "Alfa" && x.Markdown.Contains("Primeiro."));
        Assert.Contains(app.Model.Notes, x => x.Title == "Beta");
        // The workspace is enabled again once the import is done.
        Assert.True(app.Window.Workspace.IsEnabled);
    }

    [AvaloniaFact]
    public async Task ExportingWritesEveryChosenNote()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var destination = Path.Combine(app.Root, "exportado");
        Directory.CreateDirectory(destination);
        var notes = app.Model.Notes.ToArray();
        // Answer clicks Concluir on the report; the file search is recursive because notes may be
        // written into subfolders.
        await Answer(app.Window, app.Window.ExportChosenAsync(new ExportChoice(notes, destination, new ExportOptions(true, false))), "Concluir");
        var files = Directory.GetFiles(destination, "*.md", SearchOption.AllDirectories);
        Assert.Equal(notes.Length, files.Length);
        // At least one file begins with the first note's title as a level-one heading.
        Assert.Contains(files, x => File.ReadAllText(x).StartsWith("# " + notes[0].Title + "\n"));
    }
}
