/*
 * Shows a folder hierarchy as an Avalonia tree and turns user gestures into events for the host.
 * Update rebuilds FolderNode objects from flat folder and note lists, linking each node to its
 * parent by id. CollapsedChanged is raised for expansion changes made by the user, not for those
 * made during a rebuild. Selection, menu commands and the refresh after a rename go out through
 * ActionRequested with a string verb, while renames go through RenameRequested. Rows get their
 * context menu and drag handlers when they attach to the visual tree, and drops arrive as
 * LibraryDrag text through DropRequested.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Notas.Core;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop.Controls;

public partial class FolderTree : UserControl
{
    /// <summary>
    /// Holds only top-level nodes; descendants hang under them and are reached through AllNodes.
    /// </summary>
    public IReadOnlyList<FolderNode> Roots { get; private set; } = Array.Empty<FolderNode>();
    public event Func<Folder, string, Task>? ActionRequested;
    public event Func<Folder, string, Task>? RenameRequested;
    public event Action<string[]>? CollapsedChanged;
    public event Func<Notas.Core.LibraryDrag, string, Task>? DropRequested;
    /// <summary>
    /// Position of the last left-button press on any row, shared by all rows, and cleared on
    /// release or once a drag starts.
    /// </summary>
    Point? dragStart;
    public FolderTree()
    {
        InitializeComponent();
    }

    /// <summary>
    /// True while Update runs, so expansion and selection changes caused by the rebuild are not
    /// reported as user actions.
    /// </summary>
    private bool updating;
    public void Update(IReadOnlyList<Folder> folders, IReadOnlyList<Note> notes, string? selected, string[] collapsed)
    {
        // Don't rebuild while inline renaming — that would destroy the TextBox being edited
        if (AllNodes().Any(x => x.IsEditing)) return;
        updating = true;
        try
        {
            // Each node counts only notes whose FolderId equals its own id, so notes in subfolders
            // are not included. A folder starts expanded unless its id is in collapsed.
            var nodes = folders.ToDictionary(x => x.Id, x => new FolderNode(x, notes.Count(n => n.FolderId == x.Id)) { IsExpanded = !collapsed.Contains(x.Id) });
            foreach (var n in nodes.Values)
            {
                // A folder whose ParentId names an id missing from folders is neither attached to
                // a parent nor taken as a root, so it is not shown.
                if (n.Folder.ParentId is not null && nodes.TryGetValue(n.Folder.ParentId, out var p)) p.Children.Add(n);
                n.ExpansionChanged += _ =>
                {
                    // Sends the full set of collapsed ids each time, not just the node that
                    // changed.
                    if (!updating) CollapsedChanged?.Invoke(AllNodes().Where(x => !x.IsExpanded).Select(x => x.Folder.Id).ToArray());
                };
            }

            Roots = nodes.Values.Where(x => x.Folder.ParentId is null).ToArray();
            Tree.ItemsSource = Roots;
            // A null or unknown selected id clears the selection. Because updating is still true,
            // Selected sends no "select" action for this change.
            Tree.SelectedItem = selected is not null && nodes.TryGetValue(selected, out var node) ? node : null;
        }
        finally { updating = false; }
    }

    public IEnumerable<FolderNode> AllNodes() => Flatten(Roots);
    /// <summary>
    /// Depth-first pre-order, so each node comes before its descendants. The tree is walked again
    /// on every call.
    /// </summary>
    static IEnumerable<FolderNode> Flatten(IEnumerable<FolderNode> nodes) => nodes.SelectMany(x => new[] { x }.Concat(Flatten(x.Children)));

    public void BeginRename(string id)
    {
        // Closes any other open edit so only one node is edited at a time.
        foreach (var n in AllNodes()) n.IsEditing = false;
        var target = AllNodes().FirstOrDefault(x => x.Folder.Id == id);
        if (target is null) return;
        // The edit starts from the current name, so Escape leaves the folder unchanged.
        target.EditingName = target.Name;
        target.IsEditing = true;
        ValidationError.IsVisible = false;
        // After the tree re-renders, focus the inline TextBox and select all
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The TextBox is found by its DataContext because the template creates it only after
            // IsEditing becomes true.
            var box = Tree.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(x => x.DataContext == target);
            box?.Focus();
            box?.SelectAll();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    async void Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (!updating && Tree.SelectedItem is FolderNode node && ActionRequested is { } t) await t(node.Folder, "select");
    }

    void TreeKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2 && Tree.SelectedItem is FolderNode node)
        {
            BeginRename(node.Folder.Id);
            e.Handled = true;
        }
    }

    bool renaming;
    async void RenameKey(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: FolderNode node }) return;
        if (e.Key == Key.Escape) { node.IsEditing = false; ValidationError.IsVisible = false; Tree.Focus(); e.Handled = true; }
        // Blocks a second Enter while an earlier rename is still awaiting its handler.
        if (e.Key != Key.Enter || renaming) return;
        e.Handled = true;
        renaming = true;
        try
        {
            // If the handler throws, the catch below keeps the box open and shows the exception
            // message. With no handler attached, the edit simply closes.
            if (RenameRequested is { } rename) await rename(node.Folder, node.EditingName);
            node.IsEditing = false;
            ValidationError.IsVisible = false;
            if (ActionRequested is { } refresh) await refresh(node.Folder, "refresh");
        }
        catch (Exception ex) { ValidationError.Text = ex.Message; ValidationError.IsVisible = true; }
        finally { renaming = false; }
    }

    void AttachMenu(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // A row attached again (the library moving to the rail or the drawer and back) already has
        // its menu and handlers, so they are not added a second time.
        if (sender is not Border row || row.DataContext is not FolderNode node || row.ContextMenu is not null) return;
        var menu = new ContextMenu();
        foreach (var (label, action, icon) in new[] { ("Nova nota nesta pasta", "new", "\uE176"), ("Nova subpasta", "child", "\uE0DE"), ("Renomear", "rename", "\uE1F9"), ("Exportar pasta como Markdown…", "export", "\uE31B"), ("Excluir pasta…", "delete", "\uE18E") })
        {
            if (action == "delete") menu.Items.Add(new Separator());
            menu.Items.Add(AppMenu.Item(label, icon, async () =>
            {
                // Rename stays inside the control; every other verb goes to the host.
                if (action == "rename") BeginRename(node.Folder.Id);
                else if (ActionRequested is { } t) await t(node.Folder, action);
            }, action == "rename" ? "F2" : "", action == "delete"));
        }

        row.ContextMenu = menu;
        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            // Only text that parses as a LibraryDrag is accepted as a move; anything else shows
            // no-drop.
            args.DragEffects = Notas.Core.LibraryDrag.Parse(args.DataTransfer.TryGetText()) is null ? DragDropEffects.None : DragDropEffects.Move;
            args.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(DragDrop.DropEvent, async (_, args) =>
        {
            if (Notas.Core.LibraryDrag.Parse(args.DataTransfer.TryGetText()) is not { } drag || DropRequested is not { } drop) return;
            args.Handled = true;
            await drop(drag, node.Folder.Id);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.PointerPressed += (_, args) => { if (args.GetCurrentPoint(row).Properties.IsLeftButtonPressed) dragStart = args.GetPosition(row); };
        row.PointerReleased += (_, _) => dragStart = null;
        row.PointerMoved += async (_, args) =>
        {
            // A drag starts only once the left button is still down and the pointer has moved at
            // least 8 in summed X and Y distance, never while renaming. For example, moving 5
            // right and 4 down gives 9, which starts a drag.
            if (dragStart is not { } begin || !args.GetCurrentPoint(row).Properties.IsLeftButtonPressed || node.IsEditing || Math.Abs((args.GetPosition(row) - begin).X) + Math.Abs((args.GetPosition(row) - begin).Y) < 8) return;
            // Cleared first so move events during the drag do not start another one.
            dragStart = null;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(new Notas.Core.LibraryDrag("folder", [node.Folder.Id]).Serialize()));
            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
        };
    }
}
