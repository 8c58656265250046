/*
 * Drives the library column of the main window on the demo library and checks both the view model
 * and the store after each action. Each test opens a DesktopHarness and pumps the UI dispatcher
 * with Settle after every action. Input goes in through context menus (Row and Menu), key presses
 * (Press), simulated drag and drop, tag buttons or tree expansion. The assertions rely on the demo
 * data's fixed folder and note ids, such as casa, horta, trabalho, pessoal and ideias.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Notas.Core;
using Notas.Desktop;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Xunit;

namespace Notas.Tests;

/// <summary>The library column: folders in the tree and the tag list, on the demo library.</summary>
public class LibraryTests
{
    /// <summary>
    /// Runs queued dispatcher jobs four times, with a 10 ms wait after each pass. Work that resumes
    /// on the UI thread after an await, and layout it triggers, gets a later pass before the test
    /// asserts.
    /// </summary>
    static async Task Settle()
    {
        for (var i = 0; i < 4; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Takes the first Border bound to that folder's FolderNode that also carries a ContextMenu.
    /// Other Borders inside the same tree item share the DataContext but have no menu. This throws
    /// if the row isn't realized in the tree.
    /// </summary>
    static Border Row(MainWindow w, string id) =>
        w.LibraryFolders.GetVisualDescendants().OfType<Border>().First(x => x.DataContext is FolderNode n && n.Folder.Id == id && x.ContextMenu is not null);

    static async Task Menu(Control owner, string label)
    {
        // Matches the item by its automation name, not its header, and raises ClickEvent directly
        // without opening the menu. It throws if no item has that label.
        owner.ContextMenu!.Items.OfType<MenuItem>().First(x => AutomationProperties.GetName(x) == label).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Settle();
    }

    /// <summary>
    /// Sends only the logical key, with no modifiers, no physical key and no key symbol.
    /// </summary>
    static void Press(MainWindow w, Key key) => w.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);

    [AvaloniaFact]
    public async Task SubfolderIsCreatedRenamedInlineAndTakesANewNote()
    {
        await using var h = await DesktopHarness.OpenAsync();
        var w = h.Window;
        await Settle();
        await Menu(Row(w, "casa"), "Nova subpasta");
        // The new folder is found in the model by ParentId, so exactly one folder under casa must
        // exist after the menu action.
        var child = h.Model.Folders.Single(x => x.ParentId == "casa");
        // The inline rename box must be the only visible TextBox in the folder tree, already
        // focused and prefilled with the default name.
        var box = w.LibraryFolders.GetVisualDescendants().OfType<TextBox>().Single(x => x.IsEffectivelyVisible);
        Assert.True(box.IsFocused);
        Assert.Equal("Nova pasta", box.Text);
        // A whitespace-only name is rejected. ValidationError shows the message and the same box
        // stays open for a second attempt.
        box.Text = " ";
        Press(w, Key.Enter);
        await Settle();
        Assert.Equal("O nome da pasta não pode ficar vazio.", w.LibraryFolders.ValidationError.Text);
        Assert.True(w.LibraryFolders.ValidationError.IsVisible);
        box.Text = "Contas";
        Press(w, Key.Enter);
        await Settle();
        // Reads the name back from the store rather than the view model, so the rename has to be
        // persisted.
        Assert.Equal("Contas", (await h.Model.Store.GetFoldersAsync()).Single(x => x.Id == child.Id).Name);
        Assert.False(w.LibraryFolders.ValidationError.IsVisible);

        // Selecting the folder opens its (empty) context; its menu files a new note in it.
        w.LibraryFolders.Tree.SelectedItem = w.LibraryFolders.AllNodes().Single(x => x.Folder.Id == child.Id);
        await Settle();
        Assert.Equal(("folder", child.Id, "Contas"), (h.Model.Context, h.Model.ContextId, h.Model.ListTitle));
        Assert.Equal("Esta pasta está vazia", w.NoteBrowser.EmptyHeading.Text);
        await Menu(Row(w, child.Id), "Nova nota nesta pasta");
        var note = Assert.Single(await h.Model.Store.GetNotesAsync(), x => x.FolderId == child.Id);
        Assert.Equal(note.Id, h.Model.Current?.Id);
        Assert.False(w.NoteBrowser.Empty.IsVisible);
        // CountLabel is text: "1" once the note filed by the menu exists.
        Assert.Equal("1", w.LibraryFolders.AllNodes().Single(x => x.Folder.Id == child.Id).CountLabel);
    }

    [AvaloniaFact]
    public async Task DroppedNotesAndFoldersMoveButNoFolderIntoItsOwnSubfolder()
    {
        await using var h = await DesktopHarness.OpenAsync();
        var w = h.Window;
        await Settle();
        async Task Drop(string kind, string id, string target)
        {
            // Translates a point inside the target row into window coordinates. TranslatePoint
            // returns null when the two visuals share no tree, and .Value would then throw.
            var at = Row(w, target).TranslatePoint(new Point(40, 15), w)!.Value;
            var data = new DataTransfer();
            // The payload is a single text item holding the serialized LibraryDrag, made of a kind
            // and a one-element id list. It is sent as DragEnter followed by Drop, both with the
            // Move effect.
            data.Add(DataTransferItem.CreateText(new LibraryDrag(kind, [id]).Serialize()));
            w.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Move, RawInputModifiers.None);
            w.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Move, RawInputModifiers.None);
            await Settle();
        }

        await Drop("note", "compras", "horta");
        Assert.Equal("horta", (await h.Model.Store.GetNotesAsync()).Single(x => x.Id == "compras").FolderId);
        // Moving compras into horta raises horta's count label to "2".
        Assert.Equal("2", w.LibraryFolders.AllNodes().Single(x => x.Folder.Id == "horta").CountLabel);
        // horta sits under trabalho, so dropping trabalho onto horta is refused. The model reports
        // Error, and trabalho keeps a null ParentId.
        await Drop("folder", "trabalho", "horta");
        Assert.Equal("Uma pasta não pode ficar dentro dela mesma.", h.Model.Error);
        Assert.Null((await h.Model.Store.GetFoldersAsync()).Single(x => x.Id == "trabalho").ParentId);
        await Drop("folder", "casa", "pessoal");
        Assert.Equal("pessoal", (await h.Model.Store.GetFoldersAsync()).Single(x => x.Id == "casa").ParentId);
        // The tree is rebuilt from the store, so casa now appears among pessoal's children.
        Assert.Contains(w.LibraryFolders.Roots.Single(x => x.Folder.Id == "pessoal").Children, x => x.Folder.Id == "casa");
    }

    [AvaloniaFact]
    public async Task DeletingTheOpenFolderMovesItsNotesAndTheListToItsParent()
    {
        await using var h = await DesktopHarness.OpenAsync();
        var w = h.Window;
        await Settle();
        // horta is selected first so that the open list belongs to the folder being deleted.
        w.LibraryFolders.Tree.SelectedItem = w.LibraryFolders.AllNodes().Single(x => x.Folder.Id == "horta");
        await Settle();
        await Menu(Row(w, "horta"), "Excluir pasta…");
        var dialog = w.OwnedWindows.OfType<AppDialogWindow>().Single();
        // The confirmation text names the parent folder, Trabalho, which is where horta's notes
        // go.
        Assert.Contains("a pasta “Trabalho”", dialog.Body.Children.OfType<TextBlock>().Single().Text);
        dialog.Actions.Children.OfType<Button>().Single(x => (string?)x.Content == "Excluir pasta").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
        Assert.DoesNotContain(await h.Model.Store.GetFoldersAsync(), x => x.Id == "horta");
        Assert.Equal("trabalho", (await h.Model.Store.GetNotesAsync()).Single(x => x.Id == "ideias").FolderId);
        // After the deletion, the list context moves to the parent folder, and the parent's notes,
        // including ideias, are listed.
        Assert.Equal(("folder", "trabalho", "Trabalho"), (h.Model.Context, h.Model.ContextId, h.Model.ListTitle));
        Assert.Contains(h.Model.Notes, x => x.Id == "ideias");
        Assert.DoesNotContain(w.LibraryFolders.AllNodes(), x => x.Folder.Id == "horta");
    }

    [AvaloniaFact]
    public async Task RenamingATagChangesItOnEveryNoteAndInTheSidebar()
    {
        await using var h = await DesktopHarness.OpenAsync();
        var w = h.Window;
        var store = h.Model.Store;
        var livros = (await store.GetNotesAsync()).Single(x => x.Id == "livros");
        // Saving livros with "Ideias" capitalized sets up a case mismatch. Clicking the "ideias"
        // tag still lists two notes, ideias and livros, so tag matching ignores case.
        await store.SaveAsync(livros with { Tags = ["leitura", "Ideias"] });
        Button Tag(string name) => w.TagList.Children.OfType<Button>().Single(x => (string?)x.Tag == name);
        Tag("ideias").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
        Assert.Equal(("tag", "#ideias", 2), (h.Model.Context, h.Model.ListTitle, h.Model.Notes.Count));
        Assert.True(Tag("ideias").Classes.Contains("active"));

        // F2 on the focused tag button swaps in an inline TextBox, which must take focus.
        Tag("ideias").Focus();
        Press(w, Key.F2);
        await Settle();
        var box = Assert.Single(w.TagList.Children.OfType<TextBox>());
        Assert.True(box.IsFocused);
        box.Text = "projetos";
        Press(w, Key.Enter);
        await Settle();
        Assert.All((await store.GetNotesAsync()).Where(x => x.Id is "ideias" or "livros"), x => Assert.Contains("projetos", x.Tags!));
        // No tag equal to "ideias" in any case survives, so the capitalized copy on livros was
        // renamed too.
        Assert.DoesNotContain(await store.GetTagsAsync(), x => x.Equals("ideias", StringComparison.OrdinalIgnoreCase));
        Assert.Empty(w.TagList.Children.OfType<TextBox>());
        Assert.DoesNotContain(w.TagList.Children.OfType<Button>(), x => (string?)x.Tag == "ideias");
        Assert.True(Tag("projetos").Classes.Contains("active"));
        // The active context follows the rename, keeping the same two notes.
        Assert.Equal(("projetos", "#projetos", 2), (h.Model.ContextId, h.Model.ListTitle, h.Model.Notes.Count));
    }

    [AvaloniaFact]
    public async Task CollapsedFoldersAreSavedInTheSettings()
    {
        // Starts with estudos marked as collapsed in the preferences passed to the harness.
        await using var h = await DesktopHarness.OpenAsync(new Preferences { CollapsedFolders = ["estudos"] });
        var w = h.Window;
        await Settle();
        TreeViewItem Item(string id) => w.LibraryFolders.Tree.GetVisualDescendants().OfType<TreeViewItem>().Single(x => x.DataContext is FolderNode n && n.Folder.Id == id);
        Assert.False(Item("estudos").IsExpanded);
        Item("estudos").IsExpanded = true;
        Item("trabalho").IsExpanded = false;
        await Settle();
        // Settings.Load reads back what was persisted. Expanding estudos removed it from the list,
        // and collapsing trabalho added it, leaving only trabalho.
        Assert.Equal(["trabalho"], h.Settings.Load().CollapsedFolders);
    }
}
