using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop;

/// <summary>Writing notes: open, edit, autosave, modes and preview, find in note (issue #6).</summary>
public partial class MainWindow
{
    private void WireEditing()
    {
        // pending #6: Editor.TextChanged, title changes, saveTimer, previewTimer, retryTimer, highlighting
    }

    /// <summary>Opens the note picked in the list when exactly one is selected.</summary>
    private async void NoteList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (selecting || NoteList.SelectedItems?.Count != 1 || NoteList.SelectedItem is not NoteListRow { Note: { } note } || note.Id == vm.Current?.Id) return;
        await Guard(() => OpenNote(note));
    }

    private async void NewNote(object? sender, RoutedEventArgs e) => await Guard(() => NewNoteAsync(MainViewModel.BlankTemplate));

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
        if (read) RenderPreview();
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
        var generation = ++toastGeneration;
        DispatcherTimer.RunOnce(() =>
        {
            if (generation != toastGeneration) return;
            ToastPanel.IsVisible = false;
            ToastUndo.IsVisible = false;
            toastUndo = null;
        }, TimeSpan.FromSeconds(6));
    }

    private void RenderPreview()
    {
        // pending #6
    }

    private void ShowFind()
    {
        // pending #6
    }

    private void FindNext(object? sender, RoutedEventArgs e)
    {
        // pending #6
    }

    private void CloseFind(object? sender, RoutedEventArgs e)
    {
        // pending #6
    }

    private void UpdateEditorSearch()
    {
        // pending #6
    }

    private void ExportBuffer(object? sender, RoutedEventArgs e)
    {
        // pending #6
    }

    private void SaveStatus_Click(object? sender, RoutedEventArgs e)
    {
        // pending #6
    }
}
