using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;

namespace Notas.Desktop;

/// <summary>Writing notes: open, edit, autosave, modes and preview, find in note.</summary>
public partial class MainWindow
{
    private IReadOnlyList<TextMatch> editorMatches = [];
    private IReadOnlyList<ReaderMatch> readerMatches = [];

    private void WireEditing()
    {
        // Typing reaches the view model at once; saveTimer saves after a pause, and retryTimer
        // tries again while a save keeps failing.
        Editor.TextChanged += (_, _) => NoteTextChanged();
        TitleInput.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) NoteTextChanged(); };
        saveTimer.Tick += async (_, _) => { saveTimer.Stop(); await SaveLatestAsync(); };
        retryTimer.Tick += async (_, _) => { if (vm.HasPendingChanges) await SaveLatestAsync(); };
        previewTimer.Tick += (_, _) => RenderPreview();
        Editor.TextArea.TextView.LineTransformers.Add(highlighting);
        Editor.TextArea.TextView.LineTransformers.Add(searchHighlighting);
        ActualThemeVariantChanged += (_, _) => Editor.TextArea.TextView.Redraw();
        Editor.TextArea.TextView.Bind(AvaloniaEdit.Rendering.TextView.LinkTextForegroundBrushProperty, Editor.GetResourceObservable("Accent.Text"));
        // Ctrl+F opens the window's own find bar, not the editor's built-in one.
        Editor.TemplateApplied += (_, _) => Editor.SearchPanel?.Uninstall();
        Editor.TextArea.AddHandler(KeyDownEvent, Editor_KeyDown, RoutingStrategies.Tunnel);
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, _) => SyncScroll(true);
        PreviewScroll.ScrollChanged += (_, _) => SyncScroll(false);
        FindInput.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { findPosition = 0; findTerms = false; UpdateEditorSearch(); } };
        FindInput.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; FindNext(this, e); } };
        var templates = new ContextMenu();
        templates.Items.Add(AppMenu.Item("Nota em branco", "\uE0D0", Guarded(() => NewNoteAsync(MainViewModel.BlankTemplate)), "Ctrl+N"));
        foreach (var template in NoteTemplates.All)
            templates.Items.Add(AppMenu.Item(template.Name, "\uE207", Guarded(() => NewNoteAsync(template.Id))));
        templates.Closed += (_, _) => CloseLibraryDrawer();
        TemplatesButton.ContextMenu = templates;
    }

    /// <summary>
    /// Opens the note picked in the list when exactly one is selected. Opening saves the previous
    /// note, which rebuilds the rows, so it runs once the list has finished this selection change.
    /// </summary>
    private void NoteList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (selecting || NoteList.SelectedItems?.Count != 1 || NoteList.SelectedItem is not NoteListRow { Note: { } note } || note.Id == vm.Current?.Id) return;
        Dispatcher.UIThread.Post(async () => await Guard(() => OpenNote(note)));
    }

    private async void NewNote(object? sender, RoutedEventArgs e) => await Guard(() => NewNoteAsync(MainViewModel.BlankTemplate));

    /// <summary>The menu of the button beside "Nova nota": a blank note or one of the templates.</summary>
    private void NewFromTemplate(object? sender, RoutedEventArgs e) => TemplatesButton.ContextMenu?.Open(TemplatesButton);

    /// <summary>The title or the text of the open note changed; programmatic loads are ignored.</summary>
    private void NoteTextChanged()
    {
        if (changingEditor || vm.Current is null) return;
        vm.Edit(TitleInput.Text ?? "", Editor.Text);
        saveTimer.Stop();
        saveTimer.Start();
        if (mode != "Editar")
        {
            previewTimer.Stop();
            previewTimer.Start();
        }
        if (FindPanel.IsVisible) UpdateEditorSearch();
    }

    private async Task SaveLatestAsync()
    {
        if (await vm.FlushLatestAsync() && vm.Current is { } note) Title = note.DisplayTitle + " · Notas";
    }

    private async void SaveStatus_Click(object? sender, RoutedEventArgs e) => await Guard(SaveLatestAsync);

    /// <summary>
    /// Enter continues a list item (or ends the list on an empty item); Tab and Shift+Tab indent
    /// and outdent the selected lines.
    /// </summary>
    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (Editor.IsReadOnly || vm.Current is null) return;
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && Editor.SelectionLength == 0
            && MarkdownOperations.ContinueList(Editor.Text, Editor.CaretOffset) is { } item)
        {
            Editor.Document.Replace(item.Start, item.ReplacedLength, item.Text);
            Editor.CaretOffset = item.Start + item.Text.Length;
        }
        else if (e.Key == Key.Tab && (e.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None)
        {
            var old = Editor.Text;
            var (text, start, length) = MarkdownOperations.IndentLines(old, Editor.SelectionStart, Editor.SelectionLength, e.KeyModifiers == KeyModifiers.Shift);
            // Only the changed part is replaced, so undo and the scroll position stay with it.
            int head = 0, tail = 0;
            while (head < old.Length && head < text.Length && old[head] == text[head]) head++;
            while (tail < old.Length - head && tail < text.Length - head && old[^(tail + 1)] == text[^(tail + 1)]) tail++;
            Editor.Document.Replace(head, old.Length - head - tail, text[head..^tail]);
            Editor.Select(start, length);
        }
        else return;
        e.Handled = true;
        Editor.TextArea.Caret.BringCaretToView();
    }

    private void ModeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string value }) SetMode(value);
    }

    /// <summary>Shows the editor ("Editar"), the preview ("Ler") or both side by side ("Dividir").</summary>
    private void SetMode(string value)
    {
        mode = value;
        bool edit = value != "Ler", read = value != "Editar";
        Editor.IsVisible = Toolbar.IsVisible = edit;
        PreviewScroll.IsVisible = read;
        EditorColumns.ColumnDefinitions[0].Width = edit ? GridLength.Star : new GridLength(0);
        EditorColumns.ColumnDefinitions[1].Width = read ? GridLength.Star : new GridLength(0);
        EditModeButton.Classes.Set("active", value == "Editar");
        SplitModeButton.Classes.Set("active", value == "Dividir");
        ReadModeButton.Classes.Set("active", value == "Ler");
        // Matches are counted in the text shown, so the position starts over in another mode.
        findPosition = 0;
        if (read) RenderPreview();
        else UpdateEditorSearch();
    }

    /// <summary>Shows the open note's title and its favourite and pin state.</summary>
    private void UpdateHeader()
    {
        var note = vm.Current;
        changingEditor = true;
        TitleInput.Text = note?.Title ?? "";
        changingEditor = false;
        Title = note is null ? "Notas" : note.DisplayTitle + " · Notas";
        FavoriteButton.Classes.Set("active-icon", note?.Favorite == true);
        PinButton.Classes.Set("active-icon", note?.Pinned == true);
    }

    /// <summary>
    /// Runs an action from a handler; a failure shows in ErrorText instead of escaping, and a
    /// cancelled action ends quietly.
    /// </summary>
    private async Task Guard(Func<Task> run)
    {
        vm.Error = "";
        try { await run(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { vm.Error = ex.Message; }
    }

    /// <summary>Shows message in the toast for six seconds, unless a newer toast replaces it.</summary>
    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastPanel.IsVisible = true;
        ToastUndo.IsVisible = false;
        var generation = ++toastGeneration;
        DispatcherTimer.RunOnce(() =>
        {
            if (generation != toastGeneration) return;
            ToastPanel.IsVisible = false;
            ToastUndo.IsVisible = false;
            toastUndo = null;
        }, TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// Renders the open note into the preview when it is shown, then marks the find matches in it.
    /// A link opens with the system's handler.
    /// </summary>
    private void RenderPreview()
    {
        previewTimer.Stop();
        if (mode == "Editar") { UpdateEditorSearch(); return; }
        ReaderSearch.Reset(PreviewPanel);
        MarkdownView.Render(PreviewPanel, vm.Body, vm.Store.LibraryPath, preferences.FontSize,
            async target => await Guard(() => Task.Run(() => MarkdownView.Open(target))));
        UpdateEditorSearch();
    }

    /// <summary>
    /// In split mode the pane under the pointer leads and the other follows at the same relative
    /// position.
    /// </summary>
    private void SyncScroll(bool fromEditor)
    {
        if (syncingScroll || mode != "Dividir" || fromEditor == PreviewScroll.IsPointerOver || Editor.TextArea.FindAncestorOfType<ScrollViewer>() is not { } editor) return;
        syncingScroll = true;
        // The editor may scroll below its last line; the text's own height sets the range.
        double editorRange = Editor.TextArea.TextView.DocumentHeight - editor.Viewport.Height, previewRange = PreviewScroll.Extent.Height - PreviewScroll.Viewport.Height;
        if (fromEditor && editorRange > 0) PreviewScroll.Offset = PreviewScroll.Offset.WithY(editor.Offset.Y / editorRange * Math.Max(0, previewRange));
        else if (!fromEditor && previewRange > 0) editor.Offset = editor.Offset.WithY(PreviewScroll.Offset.Y / previewRange * Math.Max(0, editorRange));
        Dispatcher.UIThread.Post(() => syncingScroll = false, DispatcherPriority.Input);
    }

    private void ShowFind()
    {
        FindPanel.IsVisible = true;
        FindInput.Focus();
        FindInput.SelectAll();
        UpdateEditorSearch();
    }

    /// <summary>
    /// Selects the next match (the first one after the query changed), in the editor, or in the
    /// preview in read mode, and wraps around after the last.
    /// </summary>
    private void FindNext(object? sender, RoutedEventArgs e)
    {
        if (!FindPanel.IsVisible) ShowFind();
        else UpdateEditorSearch();
        var count = mode == "Ler" ? readerMatches.Count : editorMatches.Count;
        if (count == 0) return;
        findPosition = findPosition % count + 1;
        UpdateEditorSearch();
        if (mode == "Ler") readerMatches[findPosition - 1].Host.BringIntoView();
        else
        {
            var match = editorMatches[findPosition - 1];
            Editor.Select(match.Start, match.Length);
            Editor.TextArea.Caret.BringCaretToView();
        }
    }

    private void CloseFind(object? sender, RoutedEventArgs e)
    {
        FindPanel.IsVisible = false;
        findPosition = 0;
        UpdateEditorSearch();
        if (mode == "Ler") PreviewScroll.Focus();
        else Editor.TextArea.Focus();
    }

    /// <summary>
    /// Marks the matches of the find text in the editor and in the shown preview, and shows the
    /// count, of the preview's text in read mode and of the editor's otherwise.
    /// </summary>
    private void UpdateEditorSearch()
    {
        var query = FindPanel.IsVisible ? FindInput.Text ?? "" : "";
        editorMatches = query.Length == 0 ? [] : findTerms ? SearchText.FindTerms(Editor.Text, query) : SearchText.Find(Editor.Text, query);
        readerMatches = mode == "Editar" ? [] : ReaderSearch.Highlight(PreviewPanel, query, mode == "Ler" ? findPosition - 1 : -1, findTerms);
        var count = mode == "Ler" ? readerMatches.Count : editorMatches.Count;
        findPosition = Math.Min(findPosition, count);
        searchHighlighting.Background = Brush("Md.Highlight");
        searchHighlighting.CurrentBackground = Brush("Md.Highlight.Current");
        searchHighlighting.Update(editorMatches, mode == "Ler" ? -1 : findPosition - 1);
        Editor.TextArea.TextView.Redraw();
        FindCount.Text = query.Length == 0 ? "" : count == 0 ? "Nenhum resultado"
            : findPosition > 0 ? $"{findPosition} de {count}" : count == 1 ? "1 resultado" : $"{count} resultados";
    }

    /// <summary>
    /// "Salvar cópia do texto…" while saving fails: writes the title and text as typed to a Markdown
    /// file the user picks. The copy holds no attachments.
    /// </summary>
    private async void ExportBuffer(object? sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var title = TitleInput.Text ?? "";
        var owner = TopLevel.GetTopLevel(sender as Visual) ?? this;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Salvar cópia do texto",
            SuggestedFileName = MarkdownFiles.SafeName(title) + ".md",
            DefaultExtension = "md",
            FileTypeChoices = [new FilePickerFileType("Markdown") { Patterns = ["*.md"] }]
        });
        if (file is null) return;
        await using (var stream = await file.OpenWriteAsync())
        {
            stream.SetLength(0);
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync($"# {title}\n\n{Editor.Text}");
        }
        ShowToast("Cópia salva em " + (file.TryGetLocalPath() ?? file.Name) + ". Os anexos não foram copiados.");
    });
}
