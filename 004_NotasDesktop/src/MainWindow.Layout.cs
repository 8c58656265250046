using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Notas.Desktop;

/// <summary>Note list and window layout: contexts, trash, focus mode, narrow layout (issue #7).</summary>
public partial class MainWindow
{
    private void WireLayout()
    {
        SizeChanged += (_, _) => UpdateLayoutMode();
    }

    /// <summary>
    /// Switches the list to a context ("all", "folder", "tag" or "trash") with its title, clears
    /// the filters and opens the context's first note.
    /// </summary>
    private async Task ChangeContext(string context, string? id, string title)
    {
        vm.Context = context;
        vm.ContextId = id;
        vm.ListTitle = title;
        vm.Filter = "";
        vm.TagFilter = null;
        await vm.RefreshAsync();
        AllButton.Classes.Set("active", context == "all");
        TrashButton.Classes.Set("active", context == "trash");
        NoteBrowser.UpdateEmpty(vm);
        await OpenNote(vm.Notes.FirstOrDefault());
    }

    private async void AllButton_Click(object? sender, RoutedEventArgs e) => await Guard(() => ChangeContext("all", null, "Todas as notas"));
    private async void TrashButton_Click(object? sender, RoutedEventArgs e) => await Guard(() => ChangeContext("trash", null, "Lixeira"));
    private async void RestoreFromTrash_Click(object? sender, RoutedEventArgs e) => await Guard(TrashOrRestore);
    private void DrawerScrim_Click(object? sender, RoutedEventArgs e) => CloseLibraryDrawer();

    /// <summary>Sizes the library and list columns from the preferences, or hides them when collapsed.</summary>
    private void UpdateLayoutMode()
    {
        bool library = !libraryCollapsed && !focusMode, list = !listCollapsed && !focusMode;
        LibraryPane.IsVisible = library;
        ListPane.IsVisible = list;
        Workspace.ColumnDefinitions[0].Width = new GridLength(library ? preferences.LibraryWidth : 0);
        Workspace.ColumnDefinitions[1].Width = new GridLength(list ? cards ? preferences.CardListWidth : preferences.ListWidth : 0);
        ShowListButton.IsVisible = !list && !focusMode;
        ExitFocusButton.IsVisible = focusMode;
    }

    private void ToggleCards(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private void ToggleList(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private void ToggleLibrary(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private void ToggleFavorite(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private void TogglePin(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private Task TrashOrRestore() => Task.CompletedTask; // pending #7

    private Task NoteSearch() => Task.CompletedTask; // pending #7

    private void ToggleFocus()
    {
        // pending #7
    }

    private void ExitFocus(object? sender, RoutedEventArgs e)
    {
        // pending #7
    }

    private void ShowLibraryDrawer()
    {
        // pending #7
    }

    private void CloseLibraryDrawer()
    {
        // pending #7
    }
}
