using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Infrastructure;

namespace Notas.Desktop;

/// <summary>Attachments, importing and exporting.</summary>
public partial class MainWindow
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg"];

    private void WireTransfers()
    {
        // Files dragged over the editor show what a drop would attach; dropping attaches them.
        DragDrop.SetAllowDrop(Editor, true);
        Editor.AddHandler(DragDrop.DragOverEvent, Editor_DragOver, handledEventsToo: true);
        Editor.AddHandler(DragDrop.DragLeaveEvent, (_, e) =>
        {
            // Moving between the editor's own parts raises a leave too; only leaving the editor counts.
            if (!new Rect(Editor.Bounds.Size).Contains(e.GetPosition(Editor))) ClearDropPreview();
        }, handledEventsToo: true);
        Editor.AddHandler(DragDrop.DropEvent, Editor_Drop, handledEventsToo: true);
    }

    /// <summary>The local files of a drag; folders and other data give none.</summary>
    private static string[] DraggedFiles(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().Select(x => x.TryGetLocalPath()).OfType<string>().ToArray() ?? [];

    private async void Editor_DragOver(object? sender, DragEventArgs e)
    {
        var files = DraggedFiles(e);
        if (files.Length == 0) return;
        bool open = vm.Current is not null && !vm.Trash;
        e.DragEffects = open ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        // The preview is built once per set of files; a newer drag, a leave or another note makes it stale.
        var fingerprint = string.Join("\n", files);
        if (!open || fingerprint == dropFingerprint) return;
        dropFingerprint = fingerprint;
        var generation = ++dropGeneration;
        var sizes = await Task.Run(() => files.Sum(x => File.Exists(x) ? new FileInfo(x).Length : 0));
        if (generation != dropGeneration) return;
        DropPreviewText.Text = (files.Length == 1 ? "Solte para anexar “" + Path.GetFileName(files[0]) + "”" : $"Solte para anexar {files.Length} arquivos")
            + $"\n{sizes / 1024d:0.#} KB · o link entra no texto";
        DropPreview.IsVisible = true;
    }

    private async void Editor_Drop(object? sender, DragEventArgs e)
    {
        var files = DraggedFiles(e);
        ClearDropPreview();
        if (files.Length == 0) return;
        e.Handled = true;
        // The link goes where the files were dropped.
        if (Editor.GetPositionFromPoint(e.GetPosition(Editor)) is { } position) Editor.CaretOffset = Editor.Document.GetOffset(position.Location);
        await Guard(() => AttachPathsAsync(files));
    }

    private void ClearDropPreview()
    {
        dropGeneration++;
        dropFingerprint = null;
        DropPreview.IsVisible = false;
    }

    private async void AttachFiles(object? sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (vm.Current is null || vm.Trash) return;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Inserir imagem ou anexar arquivo", AllowMultiple = true });
        await AttachPathsAsync(picked.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray());
    });

    /// <summary>
    /// Stores the files as attachments of the open note and inserts their links at the caret:
    /// [Name](anexos/noteId/StoredName), with a leading ! for images, which the preview shows.
    /// </summary>
    internal async Task AttachPathsAsync(IReadOnlyList<string> paths)
    {
        if (vm.Current is not { } note || vm.Trash || paths.Count == 0) return;
        // Pending edits are saved first, so the text the links join is the stored one.
        if (!await vm.FlushLatestAsync()) return;
        var links = new List<string>();
        foreach (var path in paths)
        {
            var file = await Task.Run(() => vm.Store.AttachAsync(note.Id, path));
            var name = file.Name.Replace("[", "\\[").Replace("]", "\\]");
            links.Add((ImageExtensions.Contains(Path.GetExtension(file.Name).ToLowerInvariant()) ? "!" : "") + $"[{name}](anexos/{note.Id}/{file.StoredName})");
        }
        if (vm.Current?.Id != note.Id) return;
        // Inserted through the document, so autosave, undo and the preview follow as for typing.
        var text = string.Join("\n", links);
        var caret = Editor.CaretOffset;
        Editor.Document.Insert(caret, text);
        Editor.CaretOffset = caret + text.Length;
        Editor.TextArea.Focus();
        await vm.FlushLatestAsync();
        await vm.RefreshAsync();
        await LoadAttachments();
        ShowToast(links.Count == 1 ? "Anexo adicionado." : $"{links.Count} anexos adicionados.");
    }

    private async void ToggleAttachments(object? sender, RoutedEventArgs e) => await Guard(async () =>
    {
        AttachmentsPanel.IsVisible = !AttachmentsPanel.IsVisible;
        if (AttachmentsPanel.IsVisible) await LoadAttachments();
    });

    private async Task ImportFilesAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar arquivos Markdown",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Markdown ou texto") { Patterns = ["*.md", "*.markdown", "*.txt"] }]
        });
        var files = picked.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
        if (files.Length > 0) await ImportFilesAsync(files);
    }

    /// <summary>Previews the files, asks where and how to import them, imports them with progress and reports.</summary>
    internal async Task ImportFilesAsync(string[] files)
    {
        var previews = await ImportPreview.ReadAsync(files);
        var dialog = new ImportOptionsWindow(previews, vm.Folders, await vm.Store.GetNotesAsync(), vm.Context == "folder" ? vm.ContextId : null) { RequestedThemeVariant = ActualThemeVariant };
        if (await dialog.ShowDialog<ImportOptions?>(this) is not { } options) return;
        await RunCancelableTransfer((token, _) => vm.Store.ImportAsync(files, options, token), "Importar arquivos Markdown");
    }

    private async Task ImportExportedFolderAsync()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Escolher pasta exportada" });
        if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } root) return;
        var scan = await Task.Run(() => ImportFolderScan.Scan(root));
        var dialog = new ImportFolderWindow(scan, vm.Folders, vm.Context == "folder" ? vm.ContextId : null) { RequestedThemeVariant = ActualThemeVariant };
        if (await dialog.ShowDialog<ImportFolderChoice?>(this) is not { } choice) return;
        await RunCancelableTransfer((token, _) => vm.Store.ImportFolderAsync(scan.Root, choice.ParentId, choice.CopyAttachments, token), "Importar pasta de documentos");
    }

    private async void ExportNotes_Click(object? sender, RoutedEventArgs e) => await Guard(() => ExportAsync(null));

    /// <summary>
    /// The export dialog, scoped to folderId when given (the folder tree's export): the open note,
    /// a folder with its subfolders, or all notes outside the trash.
    /// </summary>
    private async Task ExportAsync(string? folderId)
    {
        if (!await vm.FlushLatestAsync()) return;
        var notes = await vm.Store.GetNotesAsync();
        var folder = vm.Folders.FirstOrDefault(x => x.Id == (folderId ?? (vm.Context == "folder" ? vm.ContextId : vm.Current?.FolderId)));
        HashSet<string> inside = folder is null ? [] : [folder.Id];
        while (vm.Folders.Count(x => x.ParentId is { } parent && inside.Contains(parent) && inside.Add(x.Id)) > 0) { }
        ExportScope[] scopes =
        [
            new("Esta nota", notes.Where(x => x.Id == vm.Current?.Id).ToArray()),
            new(folder is null ? "Esta pasta" : $"Pasta “{folder.Name}”", notes.Where(x => x.FolderId is { } id && inside.Contains(id)).ToArray()),
            new("Todas as notas", notes.ToArray())
        ];
        ExportOptionsWindow? dialog = null;
        // A folder receives several notes; a single note is saved as the file chosen. A picker
        // failure shows like any other and leaves the destination unchanged.
        async Task<string?> Choose()
        {
            var scope = scopes[dialog!.Scope.SelectedIndex];
            string? chosen = null;
            await Guard(async () => chosen = scope.Notes.Length != 1
                ? (await dialog.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Exportar para a pasta" })).FirstOrDefault()?.TryGetLocalPath()
                : (await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Exportar nota",
                    SuggestedFileName = MarkdownFiles.SafeName(scope.Notes[0].Title) + ".md",
                    DefaultExtension = "md",
                    FileTypeChoices = [new FilePickerFileType("Markdown") { Patterns = ["*.md"] }]
                }))?.TryGetLocalPath());
            return chosen;
        }
        dialog = new ExportOptionsWindow(scopes, Choose) { RequestedThemeVariant = ActualThemeVariant };
        if (folderId is not null) dialog.Scope.Select(1);
        if (await dialog.ShowDialog<ExportChoice?>(this) is not { } choice) return;
        // A folder chosen for several notes keeps a single note as a file inside it, and a file
        // chosen for one note gives its folder to several.
        if (choice.Notes.Length == 1 && Directory.Exists(choice.Destination))
            choice = choice with { Destination = Path.Combine(choice.Destination, MarkdownFiles.SafeName(choice.Notes[0].Title) + ".md") };
        else if (choice.Notes.Length > 1 && !Directory.Exists(choice.Destination))
            choice = choice with { Destination = Path.GetDirectoryName(choice.Destination)! };
        await ExportChosenAsync(choice);
    }

    /// <summary>Writes the chosen notes with progress and Cancelar, then shows the report.</summary>
    internal Task ExportChosenAsync(ExportChoice choice) =>
        RunCancelableTransfer((token, _) => vm.Store.ExportWithOptionsAsync(choice.Notes, choice.Destination, choice.Options, token), "Exportar como Markdown");
}
