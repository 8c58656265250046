using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Notas.Core;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop;

/// <summary>Note list and window layout: contexts, trash, focus mode, narrow layout.</summary>
public partial class MainWindow
{
    private const double RailWidth = 52;
    // Below the width that holds the library column, the list and MinimumEditorWidth, the list or
    // the editor shows alone and the library opens as a drawer.
    private bool narrow;

    private void WireLayout()
    {
        SizeChanged += (_, _) => UpdateLayoutMode();
        // The shell keeps clear of the border a maximized window hides off the screen.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty || e.Property == OffScreenMarginProperty)
                WindowShell.Margin = WindowState == WindowState.Maximized ? OffScreenMargin : default;
        };
        NoteBrowser.SortRequested += ShowSortMenu;
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Filter)) OnSearchChanged(); };
        // Every list rebuild (filter, refresh, trash, undo) refreshes the empty state and the
        // narrow buttons, which UpdateEmpty resets.
        vm.Notes.CollectionChanged += (_, _) => { NoteBrowser.UpdateEmpty(vm); NoteBrowser.SetNarrow(narrow); };
        // In a narrow window a note picked in the list replaces the list with the editor.
        NoteList.Tapped += (_, e) => { if (e.Source is Visual source && source.FindAncestorOfType<ListBoxItem>(true) is not null) ShowNarrowEditor(); };
        NoteList.KeyDown += (_, e) => { if (e.Key == Key.Enter) ShowNarrowEditor(); };
        // OpenNote disables the list while a note loads, which drops the keyboard focus; the
        // selected row takes it back, so Delete and the arrows go on working in the list.
        NoteList.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty && NoteList.IsEnabled && FocusManager?.GetFocusedElement() is null or Window && NoteList.SelectedItem is { } row)
                NoteList.ContainerFromItem(row)?.Focus();
        };
        ToastUndo.Click += (_, _) => ToastUndo.IsVisible = false;
        // The templates button keeps the drawer open for its menu, which closes the drawer itself.
        DrawerHost.AddHandler(Button.ClickEvent, (_, e) => { if (e.Source != TemplatesButton) CloseLibraryDrawer(); });
        libraryRail = new StackPanel { Spacing = 4, Margin = new Thickness(0, 10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        libraryRail.Children.Add(Tool("\uE21D", "Expandir biblioteca (Ctrl+Shift+B)", () => ToggleLibrary(this, new RoutedEventArgs())));
        libraryRail.Children.Add(Tool("\uE176", "Nova nota (Ctrl+N)", () => NewNote(this, new RoutedEventArgs())));
        libraryRail.Children.Add(Tool("\uE155", "Pesquisar em todas as notas (Ctrl+Shift+F)", () => GlobalSearch(this, new RoutedEventArgs())));
        libraryRail.Children.Add(Tool("\uE0D3", "Todas as notas", () => AllButton_Click(this, new RoutedEventArgs())));
        libraryRail.Children.Add(Tool("\uE18E", "Lixeira", () => TrashButton_Click(this, new RoutedEventArgs())));
        libraryRail.Children.Add(Tool("\uE158", "Configurações (Ctrl+,)", () => OpenSettings(this, new RoutedEventArgs())));
        WireSplitter(LibrarySplitter, true);
        WireSplitter(ListSplitter, false);
    }

    /// <summary>
    /// Switches the list to a context ("all", "folder", "tag" or "trash") with its title, clears
    /// the filters and opens the context's first note.
    /// </summary>
    private async Task ChangeContext(string context, string? id, string title)
    {
        var leavingTrash = vm.Trash && context != "trash";
        vm.Context = context;
        vm.ContextId = id;
        vm.ListTitle = title;
        vm.Filter = "";
        vm.TagFilter = null;
        await vm.RefreshAsync();
        AllButton.Classes.Set("active", context == "all");
        TrashButton.Classes.Set("active", context == "trash");
        NoteBrowser.SetTrashPolicy(preferences.AutomaticTrashCleanup);
        CloseLibraryDrawer();
        narrowEditor = false;
        UpdateLayoutMode();
        // Trashed notes open in "Ler"; the preferred mode comes back with the notes outside.
        if (leavingTrash) SetMode(preferences.EditorMode);
        await OpenNote(vm.Notes.FirstOrDefault());
    }

    private async void AllButton_Click(object? sender, RoutedEventArgs e) => await Guard(() => ChangeContext("all", null, "Todas as notas"));
    private async void TrashButton_Click(object? sender, RoutedEventArgs e) => await Guard(() => ChangeContext("trash", null, "Lixeira"));
    private async void RestoreFromTrash_Click(object? sender, RoutedEventArgs e) => await Guard(TrashOrRestore);
    private void DrawerScrim_Click(object? sender, RoutedEventArgs e) => CloseLibraryDrawer();

    /// <summary>
    /// Shows the panes the width and the toggles allow: the library column (or its rail), the list
    /// and the editor; in a narrow window the list or the editor; in focus mode the editor alone,
    /// at most TextWidth wide.
    /// </summary>
    private void UpdateLayoutMode()
    {
        var libraryWidth = libraryCollapsed ? RailWidth : preferences.LibraryWidth;
        var listWidth = cards ? preferences.CardListWidth : preferences.ListWidth;
        narrow = !focusMode && Bounds.Width > 0 && Bounds.Width < libraryWidth + (listCollapsed ? 0 : listWidth) + MinimumEditorWidth;
        if (!narrow) CloseLibraryDrawer();
        bool library = !narrow && !focusMode, list = !focusMode && (narrow ? !narrowEditor : !listCollapsed), editor = !narrow || narrowEditor;
        // A collapsed library's content is hidden too, so F6 skips it for the rail.
        if (!LibraryDrawer.IsVisible) (LibraryPane.Child, LibraryContent.IsVisible) = (libraryCollapsed ? libraryRail : LibraryContent, !libraryCollapsed);
        LibraryPane.IsVisible = library;
        ListPane.IsVisible = list;
        EditorPane.IsVisible = editor;
        Workspace.ColumnDefinitions[0].Width = new GridLength(library ? libraryWidth : 0);
        Workspace.ColumnDefinitions[1].Width = !list ? new GridLength(0) : narrow ? GridLength.Star : new GridLength(listWidth);
        Workspace.ColumnDefinitions[2].Width = editor ? GridLength.Star : new GridLength(0);
        LibrarySplitter.IsVisible = library && !libraryCollapsed;
        ListSplitter.IsVisible = list && !narrow;
        EditorColumns.MaxWidth = focusMode ? preferences.TextWidth : double.PositiveInfinity;
        ShowListButton.IsVisible = !list && !focusMode;
        ExitFocusButton.IsVisible = focusMode;
        NoteBrowser.SetNarrow(narrow);
    }

    private void ShowNarrowEditor()
    {
        if (!narrow || NoteList.SelectedItems?.Count != 1) return;
        narrowEditor = true;
        UpdateLayoutMode();
    }

    /// <summary>
    /// Drags a pane's right edge: the library column, or the list (its card width while cards
    /// show), keeping MinimumEditorWidth for the editor; the width is saved when the drag ends.
    /// </summary>
    private void WireSplitter(Border handle, bool library)
    {
        double origin = 0, start = 0;
        void End()
        {
            if (!resizingPanels) return;
            resizingPanels = false;
            try { settings.Save(preferences); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { vm.Error = ex.Message; }
        }
        handle.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            resizingPanels = true;
            origin = e.GetPosition(this).X;
            start = Workspace.ColumnDefinitions[library ? 0 : 1].ActualWidth;
            e.Pointer.Capture(handle);
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (!resizingPanels) return;
            var (minimum, maximum) = library ? (160d, 500d) : (234d, 650d);
            var room = Bounds.Width - Workspace.ColumnDefinitions[library ? 1 : 0].ActualWidth - MinimumEditorWidth;
            var width = Math.Clamp(Math.Round(start + e.GetPosition(this).X - origin), minimum, Math.Max(minimum, Math.Min(maximum, room)));
            preferences = library ? preferences with { LibraryWidth = width } : cards ? preferences with { CardListWidth = width } : preferences with { ListWidth = width };
            UpdateLayoutMode();
        };
        handle.PointerReleased += (_, e) => { e.Pointer.Capture(null); End(); };
        handle.PointerCaptureLost += (_, _) => End();
    }

    /// <summary>The list's sort menu; the checked order is the view model's SortOrder.</summary>
    private void ShowSortMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var (order, label) in new[] { ("updated", "Data de modificação"), ("created", "Data de criação"), ("title", "Título") })
        {
            var item = new MenuItem { Header = label, ToggleType = MenuItemToggleType.Radio, IsChecked = vm.SortOrder == order };
            item.Click += (_, _) => { vm.SortOrder = order; vm.ApplyFilter(); };
            menu.Items.Add(item);
        }
        menu.Open(sender as Control ?? NoteBrowser);
    }

    private void ToggleCards(object? sender, RoutedEventArgs e)
    {
        cards = !cards;
        NoteBrowser.SetCards(cards);
        UpdateLayoutMode();
    }

    /// <summary>Collapses or shows the list; in a narrow window it goes back to the list from the editor.</summary>
    private void ToggleList(object? sender, RoutedEventArgs e)
    {
        if (narrow) narrowEditor = !narrowEditor;
        else listCollapsed = !listCollapsed;
        UpdateLayoutMode();
    }

    /// <summary>Collapses the library column to its rail or expands it; in a narrow window it opens or closes the drawer.</summary>
    private void ToggleLibrary(object? sender, RoutedEventArgs e)
    {
        if (narrow)
        {
            if (LibraryDrawer.IsVisible) CloseLibraryDrawer();
            else ShowLibraryDrawer();
            return;
        }
        libraryCollapsed = !libraryCollapsed;
        UpdateLayoutMode();
    }

    private async void ToggleFavorite(object? sender, RoutedEventArgs e) => await Guard(() => ChangeCurrent(note => note with { Favorite = !note.Favorite }));

    private async void TogglePin(object? sender, RoutedEventArgs e) => await Guard(() => ChangeCurrent(note => note with { Pinned = !note.Pinned }));

    /// <summary>
    /// Saves a flag change of the open note (outside the trash) on its latest saved text, keeping
    /// its modification time, then refreshes the list and the header.
    /// </summary>
    private async Task ChangeCurrent(Func<Note, Note> change)
    {
        if (vm.Current is not { } current || vm.Trash || !await vm.FlushLatestAsync()) return;
        var saved = (await vm.Store.GetNotesAsync()).FirstOrDefault(note => note.Id == current.Id);
        if (saved is null) return;
        var changed = change(saved);
        await vm.Store.SaveAsync(changed);
        vm.Current = changed;
        await vm.RefreshAsync();
        UpdateHeader();
    }

    /// <summary>
    /// Moves the selected notes (or the open one) to the trash, or restores them in the trash view,
    /// then opens the note that took their place and offers to undo in the toast.
    /// </summary>
    private async Task TrashOrRestore()
    {
        var notes = NoteList.SelectedItems?.OfType<NoteListRow>().Where(row => row.IsNote).Select(row => row.Note).ToArray() ?? [];
        if (notes.Length == 0 && vm.Current is { } current) notes = [current];
        if (notes.Length == 0 || !await vm.FlushLatestAsync()) return;
        var restoring = vm.Trash;
        var index = vm.Notes.Select(note => note.Id).ToList().IndexOf(notes[0].Id);
        foreach (var note in notes)
            if (restoring) await vm.Store.RestoreAsync(note.Id);
            else await vm.Store.TrashAsync(note.Id);
        vm.LastRemovedNotes = notes;
        vm.UndoRestores = restoring;
        await vm.OpenAsync(null);
        await vm.RefreshAsync();
        await OpenNote(vm.Notes.ElementAtOrDefault(Math.Clamp(index, 0, Math.Max(0, vm.Notes.Count - 1))));
        ShowToast(notes.Length == 1
            ? restoring ? "Nota restaurada." : "Nota movida para a lixeira."
            : restoring ? $"{notes.Length} notas restauradas." : $"{notes.Length} notas movidas para a lixeira.");
        ToastUndo.IsVisible = true;
    }

    /// <summary>Filters the list by the filter box's text.</summary>
    private Task NoteSearch()
    {
        vm.ApplyFilter();
        return Task.CompletedTask;
    }

    /// <summary>Hides the library and the list, or brings them back.</summary>
    private void ToggleFocus()
    {
        focusMode = !focusMode;
        if (focusMode) CloseLibraryDrawer();
        UpdateLayoutMode();
    }

    private void ExitFocus(object? sender, RoutedEventArgs e)
    {
        if (focusMode) ToggleFocus();
    }

    /// <summary>Opens the library column over the window as a drawer; focus goes to "Todas as notas".</summary>
    private void ShowLibraryDrawer()
    {
        if (LibraryDrawer.IsVisible) return;
        drawerReturnFocus = FocusManager?.GetFocusedElement() as Control;
        LibraryPane.Child = null;
        DrawerHost.Child = LibraryContent;
        LibraryContent.IsVisible = true;
        LibraryDrawer.IsVisible = true;
        AllButton.Focus();
    }

    /// <summary>Closes the drawer and gives focus back to where it was.</summary>
    private void CloseLibraryDrawer()
    {
        if (!LibraryDrawer.IsVisible) return;
        LibraryDrawer.IsVisible = false;
        DrawerHost.Child = null;
        UpdateLayoutMode();
        drawerReturnFocus?.Focus();
        drawerReturnFocus = null;
    }
}
