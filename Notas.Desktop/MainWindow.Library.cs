using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop;

/// <summary>Library column: the folder tree and the tag list.</summary>
public partial class MainWindow
{
    // The folders and their note counts the tree was last built from.
    private string? folderShape;

    private void WireLibrary()
    {
        vm.Refreshed += UpdateLibrary;
        LibraryFolders.ActionRequested += FolderAction;
        LibraryFolders.RenameRequested += RenameFolderAsync;
        LibraryFolders.CollapsedChanged += SaveCollapsedFolders;
        LibraryFolders.DropRequested += (drag, folderId) => Guard(() => MoveToFolderAsync(drag, folderId));
        // Selected notes are dragged onto a folder once the pointer moves 8 pixels (X plus Y)
        // from where it was pressed on one of them, as the folder tree does for folders.
        NoteListRow? pressed = null;
        NoteList.AddHandler(PointerPressedEvent, (_, e) =>
        {
            pressed = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as NoteListRow;
            noteDragStart = pressed?.Note is not null && e.GetCurrentPoint(NoteList).Properties.IsLeftButtonPressed ? e.GetPosition(NoteList) : null;
        }, RoutingStrategies.Tunnel);
        NoteList.AddHandler(PointerReleasedEvent, (_, _) => noteDragStart = null, RoutingStrategies.Bubble, true);
        NoteList.AddHandler(PointerMovedEvent, async (_, e) =>
        {
            if (noteDragStart is not { } begin || vm.Trash || !e.GetCurrentPoint(NoteList).Properties.IsLeftButtonPressed || Math.Abs((e.GetPosition(NoteList) - begin).X) + Math.Abs((e.GetPosition(NoteList) - begin).Y) < 8) return;
            noteDragStart = null;
            var rows = NoteList.SelectedItems?.OfType<NoteListRow>().Where(x => x.IsNote).ToArray() ?? [];
            if (!rows.Contains(pressed)) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(new LibraryDrag("note", rows.Select(x => x.Note.Id).ToArray()).Serialize()));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        }, RoutingStrategies.Bubble, true);
    }

    /// <summary>
    /// Shows the library's folders (the folder context selected) and tags (the tag context
    /// marked) after each refresh. Neither is rebuilt when unchanged, so keyboard focus stays in
    /// it, nor while one is being renamed inline.
    /// </summary>
    private async Task UpdateLibrary()
    {
        var notes = await vm.Store.GetNotesAsync();
        var selected = vm.Context == "folder" ? vm.ContextId : null;
        var shape = string.Join("\n", vm.Folders.Select(x => $"{x.Id}\t{x.Name}\t{x.ParentId}\t{notes.Count(n => n.FolderId == x.Id)}"));
        if (!LibraryFolders.AllNodes().Any(x => x.IsEditing) && (shape != folderShape || (LibraryFolders.Tree.SelectedItem as FolderNode)?.Folder.Id != selected))
        {
            folderShape = shape;
            LibraryFolders.Update(vm.Folders, notes, selected, preferences.CollapsedFolders);
        }

        if (!TagList.Children.OfType<TextBox>().Any() && !TagList.Children.Select(x => x.Tag as string).SequenceEqual(vm.Tags))
        {
            TagList.Children.Clear();
            foreach (var tag in vm.Tags) TagList.Children.Add(TagButton(tag));
        }
        foreach (var button in TagList.Children.OfType<Button>())
            button.Classes.Set("active", vm.Context == "tag" && string.Equals(vm.ContextId, button.Tag as string, StringComparison.OrdinalIgnoreCase));
    }

    private Button TagButton(string tag)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        label.Children.Add(Glyph("\uE183"));
        label.Children.Add(new TextBlock { Text = tag, TextTrimming = TextTrimming.CharacterEllipsis });
        var button = new Button { Content = label, Tag = tag };
        button.Classes.Add("nav");
        AutomationProperties.SetName(button, "Etiqueta " + tag);
        AttachTagHandlers(button, tag);
        var menu = new ContextMenu();
        menu.Items.Add(AppMenu.Item("Renomear", "\uE1F9", () => { BeginTagRename(button, tag); return Task.CompletedTask; }, "F2"));
        menu.Items.Add(new Separator());
        menu.Items.Add(AppMenu.Item("Excluir etiqueta…", "\uE18E", Guarded(() => DeleteTagAsync(tag)), "", true));
        button.ContextMenu = menu;
        return button;
    }

    /// <summary>
    /// Puts a box in place of the tag's button: Enter renames the tag on every note, Esc puts
    /// the button back. A refused name leaves the box open with the message in ErrorText.
    /// </summary>
    private void BeginTagRename(Button button, string tag)
    {
        var index = TagList.Children.IndexOf(button);
        if (index < 0) return;
        var box = new TextBox { Text = tag, MinHeight = 28, Margin = new Thickness(6, 1) };
        box.Classes.Add("folder-rename");
        AutomationProperties.SetName(box, "Renomear etiqueta");
        var renaming = false;
        box.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                TagList.Children[index] = button;
                button.Focus();
            }
            if (e.Key != Key.Enter || renaming) return;
            e.Handled = true;
            renaming = true;
            try
            {
                await Guard(async () =>
                {
                    var name = box.Text?.Trim() ?? "";
                    if (!await vm.FlushLatestAsync()) return;
                    await vm.Store.RenameTagAsync(tag, name);
                    // The box goes first, so the refresh rebuilds the tags.
                    TagList.Children.Remove(box);
                    if (vm.Context == "tag" && string.Equals(vm.ContextId, tag, StringComparison.OrdinalIgnoreCase))
                    {
                        vm.ContextId = name;
                        vm.ListTitle = "#" + name;
                    }
                    if (string.Equals(vm.TagFilter, tag, StringComparison.OrdinalIgnoreCase)) vm.TagFilter = name;
                    await ReloadLibraryAsync();
                    TagList.Children.OfType<Button>().FirstOrDefault(x => string.Equals(x.Tag as string, name, StringComparison.OrdinalIgnoreCase))?.Focus();
                });
            }
            finally { renaming = false; }
        };
        TagList.Children[index] = box;
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Background);
    }

    private async Task DeleteTagAsync(string tag)
    {
        if (!await Dialog("Excluir etiqueta?", new TextBlock { Text = $"A etiqueta “{tag}” será retirada de todas as notas, inclusive as da lixeira. As notas não são excluídas.", TextWrapping = TextWrapping.Wrap }, "Excluir etiqueta")) return;
        if (!await vm.FlushLatestAsync()) return;
        await vm.Store.DeleteTagAsync(tag);
        if (string.Equals(vm.TagFilter, tag, StringComparison.OrdinalIgnoreCase)) vm.TagFilter = null;
        if (vm.Context == "tag" && string.Equals(vm.ContextId, tag, StringComparison.OrdinalIgnoreCase)) await ChangeContext("all", null, "Todas as notas");
        else await ReloadLibraryAsync();
        ShowToast("Etiqueta excluída.");
    }

    /// <summary>
    /// Reloads the list after notes changed in the store, and opens the open note again so it
    /// carries its new folder and tags.
    /// </summary>
    private async Task ReloadLibraryAsync()
    {
        var id = vm.Current?.Id;
        await vm.RefreshAsync();
        await OpenNote(vm.Notes.FirstOrDefault(x => x.Id == id) ?? vm.Notes.FirstOrDefault());
    }

    private Task FolderAction(Folder folder, string action) => Guard(async () =>
    {
        switch (action)
        {
            case "select":
                await ChangeContext("folder", folder.Id, folder.Name);
                break;
            case "new":
                // New notes are filed in the folder of the current context.
                if (vm.Context != "folder" || vm.ContextId != folder.Id) await ChangeContext("folder", folder.Id, folder.Name);
                await NewNoteAsync(MainViewModel.BlankTemplate);
                NoteBrowser.UpdateEmpty(vm);
                break;
            case "child":
                var child = new Folder(Guid.NewGuid().ToString("N"), "Nova pasta", folder.Id);
                await vm.Store.SaveFolderAsync(child);
                // The parent opens, so the new folder's name box can be shown.
                if (preferences.CollapsedFolders.Contains(folder.Id)) SaveCollapsedFolders(preferences.CollapsedFolders.Where(x => x != folder.Id).ToArray());
                await vm.RefreshAsync();
                LibraryFolders.BeginRename(child.Id);
                break;
            case "export":
                await ExportAsync(folder.Id);
                break;
            case "delete":
                var parent = vm.Folders.FirstOrDefault(x => x.Id == folder.ParentId);
                if (!await Dialog("Excluir pasta?", new TextBlock { Text = $"A pasta “{folder.Name}” será excluída. Suas notas e subpastas passam para {(parent is null ? "a raiz da biblioteca" : $"a pasta “{parent.Name}”")}; nenhuma nota é excluída.", TextWrapping = TextWrapping.Wrap }, "Excluir pasta")) return;
                if (!await vm.FlushLatestAsync()) return;
                await vm.Store.DeleteFolderAsync(folder.Id);
                if (vm.Context == "folder" && vm.ContextId == folder.Id)
                {
                    if (parent is null) await ChangeContext("all", null, "Todas as notas");
                    else await ChangeContext("folder", parent.Id, parent.Name);
                }
                else await ReloadLibraryAsync();
                ShowToast("Pasta excluída.");
                break;
            case "refresh":
                await vm.RefreshAsync();
                break;
        }
    });

    /// <summary>Saves a folder's new name; a refused name throws, and the tree shows the message.</summary>
    private async Task RenameFolderAsync(Folder folder, string name)
    {
        await vm.Store.SaveFolderAsync(folder with { Name = name });
        if (vm.Context == "folder" && vm.ContextId == folder.Id) vm.ListTitle = name.Trim();
    }

    private void SaveCollapsedFolders(string[] ids)
    {
        preferences = preferences with { CollapsedFolders = ids };
        try { settings.Save(preferences); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { vm.Error = ex.Message; }
    }

    /// <summary>
    /// Files dragged notes in the folder, or makes dragged folders its subfolders; the store
    /// refuses a folder inside itself or one of its own subfolders.
    /// </summary>
    private async Task MoveToFolderAsync(LibraryDrag drag, string folderId)
    {
        if (!await vm.FlushLatestAsync()) return;
        if (drag.Kind == "note")
            foreach (var note in (await vm.Store.GetNotesAsync()).Where(x => drag.Ids.Contains(x.Id) && x.FolderId != folderId))
                await vm.Store.SaveAsync(note with { FolderId = folderId });
        else if (drag.Kind == "folder")
            foreach (var folder in vm.Folders.Where(x => drag.Ids.Contains(x.Id) && x.ParentId != folderId))
                await vm.Store.SaveFolderAsync(folder with { ParentId = folderId });
        await ReloadLibraryAsync();
    }
}
