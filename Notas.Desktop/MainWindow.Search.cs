using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop;

/// <summary>Global search and the command palette.</summary>
public partial class MainWindow
{
    private bool findTerms;

    private void WireSearch()
    {
        SearchPanel.CloseRequested += () => CloseSearch();
        SearchPanel.OpenRequested += async (note, query) => await Guard(async () =>
        {
            CloseSearch(false);
            await ShowNoteAsync(note);
            // The note opens with the query in its find bar, so the matches stay marked: like the
            // search, the bar then matches each term until its text is edited.
            FindInput.Text = query;
            findTerms = true;
            ShowFind();
        });
    }

    /// <summary>
    /// Opens the search over the workspace with the library's folders and the tags of its notes,
    /// and focuses the query box; the focus it took is given back on close.
    /// </summary>
    private async Task ShowSearchAsync()
    {
        if (openingSearch) return;
        openingSearch = true;
        try
        {
            CloseSettings(false);
            CloseLibraryDrawer();
            if (!SearchPanel.IsVisible) searchReturnFocus = FocusManager?.GetFocusedElement() as Control;
            var folders = await vm.Store.GetFoldersAsync();
            var notes = await vm.Store.GetNotesAsync();
            search.Activate(folders, notes);
            SearchPanel.IsVisible = true;
            // The query box takes focus once the panel has been laid out.
            Dispatcher.UIThread.Post(SearchPanel.FocusQuery, DispatcherPriority.Loaded);
        }
        finally { openingSearch = false; }
    }

    /// <summary>Hides the search and stops it; does nothing when it is not open.</summary>
    private void CloseSearch(bool focusEditor = true)
    {
        if (!SearchPanel.IsVisible) return;
        search.Deactivate();
        SearchPanel.IsVisible = false;
        var back = searchReturnFocus;
        searchReturnFocus = null;
        if (!focusEditor) return;
        if (back is { IsEffectivelyVisible: true }) back.Focus();
        else FocusEditor();
    }

    private void FocusEditor() => (mode == "Ler" ? PreviewScroll : (Control)Editor.TextArea).Focus();

    private async void GlobalSearch(object? sender, RoutedEventArgs e) => await Guard(ShowSearchAsync);

    /// <summary>Opens note, switching the list to all notes when the current list doesn't show it.</summary>
    private async Task ShowNoteAsync(Note note)
    {
        if (vm.Notes.All(x => x.Id != note.Id)) await ChangeContext("all", null, "Todas as notas");
        await OpenNote(vm.Notes.FirstOrDefault(x => x.Id == note.Id) ?? note);
        narrowEditor = true;
        UpdateLayoutMode();
    }

    /// <summary>
    /// Lists the window's commands with their shortcuts, the folders and the notes; the chosen
    /// entry runs once the palette has closed.
    /// </summary>
    private async void OpenCommands(object? sender, RoutedEventArgs e)
    {
        PaletteEntry Command(string label, string shortcut, string glyph, Action run) =>
            new(label, "Ação", Guarded(() => { run(); return Task.CompletedTask; }), shortcut, glyph);
        PaletteEntry Context(string context, string title, string glyph) =>
            new(title, "Ação", Guarded(async () => { CloseSearch(); await ChangeContext(context, null, title); }), "", glyph);
        var none = new RoutedEventArgs();
        var entries = new List<PaletteEntry> { new("Nova nota", "Ação", Guarded(() => NewNoteAsync(MainViewModel.BlankTemplate)), "Ctrl+N", "\uE176") };
        entries.AddRange(NoteTemplates.All.Select(template => new PaletteEntry("Nova nota: " + template.Name, "Ação", Guarded(() => NewNoteAsync(template.Id)), "", "\uE0CD")));
        entries.Add(Command("Nota rápida", "", "\uE303", OpenQuickNote));
        entries.AddRange(
        [
            new("Pesquisar em todas as notas", "Ação", Guarded(ShowSearchAsync), "Ctrl+Shift+F", "\uE155"),
            Command("Buscar nesta nota", "Ctrl+F", "\uE5B2", () => { CloseSearch(false); ShowFind(); }),
            Command("Editar", "Ctrl+1", "\uE1F9", () => SetMode("Editar")),
            Command("Dividir", "Ctrl+2", "\uE09C", () => SetMode("Dividir")),
            Command("Ler", "Ctrl+3", "\uE063", () => SetMode("Ler")),
            Command("Favoritar", "Ctrl+D", "\uE17A", () => ToggleFavorite(this, none)),
            Command("Fixar no topo", "Ctrl+Shift+P", "\uE259", () => TogglePin(this, none)),
            Command("Recolher biblioteca", "Ctrl+Shift+B", "\uE21C", () => ToggleLibrary(this, none)),
            Command("Recolher lista", "Ctrl+Shift+L", "\uE5A0", () => ToggleList(this, none)),
            Command("Lista ou cartões", "", "\uE105", () => ToggleCards(this, none)),
            Command("Modo foco", "F11", "\uE29E", ToggleFocus),
            Command("Inserir imagem ou anexar arquivo", "", "\uE0F9", () => AttachFiles(this, none)),
            Command("Anexos desta nota", "", "\uE131", () => ToggleAttachments(this, none)),
            new(vm.Trash ? "Restaurar da lixeira" : "Mover para a lixeira", "Ação", Guarded(TrashOrRestore), "Delete", vm.Trash ? "\uE2CD" : "\uE18E"),
            new("Importar documentos…", "Ação", Guarded(ImportDocumentsAsync), "", "\uE22F"),
            new("Exportar como Markdown…", "Ação", Guarded(() => ExportAsync(null)), "", "\uE31B"),
            Command("Configurações", "Ctrl+,", "\uE158", () => OpenSettings(this, none)),
            Context("all", "Todas as notas", "\uE0D3"),
            Context("trash", "Lixeira", "\uE18E")
        ]);
        if (vm.Trash) entries.Add(new("Esvaziar lixeira", "Ação", Guarded(EmptyTrashAsync), "", "\uE18D"));
        entries.AddRange(vm.Folders.Select(folder => new PaletteEntry(TrashPresentation.FolderPath(folder.Id, vm.Folders), "Pasta",
            Guarded(async () => { CloseSearch(); await ChangeContext("folder", folder.Id, folder.Name); }))));
        IReadOnlyList<Note> notes = [];
        await Guard(async () => notes = await vm.Store.GetNotesAsync());
        entries.AddRange(notes.Select(note => new PaletteEntry(note.DisplayTitle, "Nota",
            Guarded(async () => { CloseSearch(false); await ShowNoteAsync(note); FocusEditor(); }))));
        var palette = new CommandPaletteWindow(entries) { RequestedThemeVariant = ActualThemeVariant };
        if (await palette.ShowDialog<PaletteEntry?>(this) is { } chosen) await chosen.Execute();
    }
}
